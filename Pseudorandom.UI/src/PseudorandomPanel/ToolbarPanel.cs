/*
 * Builds a fixed-height Rhino panel strip. A render button sits on the left, a middle column holds
 * five panel-opening icon buttons above a render status control, and a render spinner sits on the
 * right. All layout is done once in the constructor. Each icon button only calls
 * ControlUtil.OpenPanel with a panel type, so the toolbar holds no state of its own after
 * construction.
 */
using Pseudorandom.UI.Util;
using Rhino;
using System;
using System.Runtime.InteropServices;
using Eto.Forms;
using Eto.Drawing;
using Rhino.UI;
using Pseudorandom.UI.RenderUI;

namespace Pseudorandom.UI.PseudorandomPanel
{
    /// <summary>
    /// Rhino identifies panel classes by this GUID, so changing it makes Rhino treat the toolbar as
    /// a different panel.
    /// </summary>
    [Guid("7B3AA986-6F72-4011-BE0E-2E90C91497D2")]
    public class ToolbarPanel : BasePanel
    {
        /// <summary>
        /// Used as the panel title.
        /// </summary>
        public static string PanelName = "Pseudo Toolbar";
        /// <summary>
        /// Pixel height shared by the outer strip, the middle column and the render button.
        /// </summary>
        private int height = 36;
        /// <summary>
        /// Edge length of each icon button and the height of the button row.
        /// </summary>
        private int buttonSize = 20;

        public ToolbarPanel()
        {
            Padding = 0;
            Title = PanelName;
            // The 64 px resource bitmaps are converted to Eto images and shown in 20 px buttons.
            Button configButton = new Button
            {
                Image = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.Panels_Configuration_64),
                Width = buttonSize,
                Height = buttonSize,
            };
            configButton.Click += (sender, e) => ControlUtil.OpenPanel(typeof(ConfigPanel));

            Button materialButton = new Button
            {
                Image = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.Panels_Materials_64),
                Width = buttonSize,
                Height = buttonSize,
            };
            materialButton.Click += (sender, e) => ControlUtil.OpenPanel(typeof(MaterialPanel));

            Button renderButton = new Button
            {
                Image = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.Panels_Render_64),
                Width = buttonSize,
                Height = buttonSize,
            };
            renderButton.Click += (sender, e) => ControlUtil.OpenPanel(typeof(RenderPanel));

            Button snapshotButton = new Button
            {
                Image = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.Panels_Snapshot_64),
                Width = buttonSize,
                Height = buttonSize,
            };
            snapshotButton.Click += (sender, e) => ControlUtil.OpenPanel(typeof(SnapshotPanel));

            Button statusButton = new Button
            {
                Image = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.Panels_Status_64),
                Width = buttonSize,
                Height = buttonSize,
            };
            statusButton.Click += (sender, e) => ControlUtil.OpenPanel(typeof(StatusPanel));

            // A horizontal row of the five buttons, 2 px apart. The stretched empty item at the
            // end takes the spare width, so the buttons stay packed to the left.
            StackLayout row1Layout = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                Height = buttonSize,
                Padding = new Padding(0),
                Spacing = 2,
                Items =
                {
                    new StackLayoutItem(configButton, HorizontalAlignment.Left),
                    new StackLayoutItem(materialButton, HorizontalAlignment.Left),
                    new StackLayoutItem(renderButton, HorizontalAlignment.Left),
                    new StackLayoutItem(snapshotButton, HorizontalAlignment.Left),
                    new StackLayoutItem(statusButton, HorizontalAlignment.Left),
                    new StackLayoutItem(null, HorizontalAlignment.Stretch, true)
                }
            };

            // Worked sizes: the column is 36 px high and the button row takes 20 with no spacing
            // or padding, so the expanding status control gets the remaining 16 px.
            StackLayout topLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
                Height = height,
                Padding = new Padding(0),
                Spacing = 0,
                Items =
                {
                    new StackLayoutItem(row1Layout, VerticalAlignment.Top),
                    new StackLayoutItem(new RenderStatusControl(), VerticalAlignment.Stretch, true)
                }
            };

            // Four items 4 px apart. The middle column is the only expanding item, so it absorbs
            // whatever width the render button and spinner leave.
            Content = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
                Height = height,
                Padding = new Padding(0),
                Spacing = 4,
                Items =
                {
                    new StackLayoutItem(null, HorizontalAlignment.Right),
                    new StackLayoutItem(new RenderButtonControl(height), HorizontalAlignment.Left),
                    new StackLayoutItem(topLayout, HorizontalAlignment.Stretch, true),
                    new StackLayoutItem(new RenderSpinnerControl(), HorizontalAlignment.Right)
                }
            };
        }
    }
}
