using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using Rhino.UI.Controls;
using System;

namespace Pseudorandom.UI.Util;

/// <summary>
/// Static helpers for opening Rhino panels, laying out labelled controls, styling buttons and
/// building save-path rows.
/// </summary>
internal class ControlUtil
{
    /// <summary>
    /// Opens the panel if it is hidden; if it is docked but not the active tab, reopens it in its
    /// own dock bar so that tab comes to the front.
    /// </summary>
    public static void OpenPanel(Type panelType)
    {
        if (!Panels.IsPanelVisible(panelType))
        {
            Panels.OpenPanel(panelType);
        }
        else
        {
            // Already visible and the active tab in its container, so there is nothing to do.
            if (Panels.IsPanelVisible(panelType, true))
            {
                return;
            }

            // Reopening in the panel's current dock bar keeps it where the user docked it rather
            // than moving it to a default location.
            Guid ownerPanelId = Panels.PanelDockBar(panelType);
            Panels.OpenPanel(ownerPanelId, panelType);
        }
    }

    /// <summary>
    /// Generate a label paired with the specified control, either inline or stacked above it.
    /// Returns a stacklayout in either case
    /// </summary>
    /// <param name="labelString"></param>
    /// <param name="control"></param>
    /// <param name="inline"></param>
    /// <returns></returns>
    public static StackLayout StandardLabeledControl(string labelString, Control control, bool inline = false)
    {
        // Applies only to the inline case so labels in a column line up at 60 pixels.
        int labelWidth = 60;

        // Create a label for the control
        var label = new Label
        {
            Text = labelString,
            VerticalAlignment = VerticalAlignment.Center, // Center alignment
            TextAlignment = TextAlignment.Left // Text starts from left
        };

        if (inline)
        {
            label.Width = labelWidth;
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch, // Ensure horizontal stretch
                Items = {
                    label,  // Add the label
                    new StackLayoutItem(control, HorizontalAlignment.Stretch, false)  // Add the control
                }
            };
        }

        // If not inline, wrap the control with its label in a vertical layout
        control.Height = 60;
        // The null middle item acts as an empty spacer between label and control; only the control
        // expands to take up spare height.
        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, // Ensure horizontal stretch
            Items = {
                new StackLayoutItem(label, HorizontalAlignment.Stretch, false),
                new StackLayoutItem(null, HorizontalAlignment.Stretch, false),
                new StackLayoutItem(control, HorizontalAlignment.Stretch, true)
            }
        };
    }


    /// <summary>
    /// Null, empty or a non-positive limit returns the text unchanged. The result can be up to
    /// three characters longer than maxLength, e.g. "abcdef" with 4 gives "abcd...".
    /// </summary>
    public static string CropString(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || maxLength <= 0)
            return text;

        return (text.Length > maxLength) ? text.Substring(0, maxLength) + "..." : text;
    }


    /// <summary>
    /// Selected buttons get a font one size larger and bold, with a 36x36 image; deselected buttons
    /// go back to the default font and a 32x32 image.
    /// </summary>
    public static void UpdateButtonStyle(Button button, bool isSelected)
    {
        if (isSelected)
        {
            // Increase the font size by 1 and make it bold
            button.Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size + 1, FontStyle.Bold);

            // Resize the image for the selected button
            if (button.Image != null)
            {
                // The image is redrawn from the current one, so toggling back and forth rescales
                // the last scaled copy each time rather than an untouched original.
                var originalImage = button.Image as Eto.Drawing.Bitmap;
                var newSize = new Size(36, 36);
                // A 32bppRgb format has no alpha channel, so transparent icon areas lose their
                // transparency.
                var resizedImage = new Bitmap(newSize, PixelFormat.Format32bppRgb);

                using (var gfx = new Graphics(resizedImage))
                {
                    gfx.DrawImage(originalImage, 0, 0, newSize.Width, newSize.Height);
                }

                button.Image = resizedImage;
            }
        }
        else
        {
            // Restore the default font size and style
            button.Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size, FontStyle.None);

            // Restore the original image
            if (button.Image != null)
            {
                var scaledImage = button.Image as Eto.Drawing.Bitmap;
                var originalSize = new Size(32, 32);
                var resizedImage = new Bitmap(originalSize, PixelFormat.Format32bppRgb);

                using (var gfx = new Graphics(resizedImage))
                {
                    gfx.DrawImage(scaledImage, 0, 0, originalSize.Width, originalSize.Height);
                }
                button.Image = resizedImage;
            }
        }
    }

    public static Label LabelModuleInstruction(string instruction) => new Label
    {
        Text = instruction,
        Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size - 2, FontStyle.Italic),
        VerticalAlignment = VerticalAlignment.Center, // Center alignment
        TextAlignment = TextAlignment.Left // Text starts from left
    };

    /// <summary>
    /// Builds a row with a text box that stretches and a fixed-width browse button showing a 16x16
    /// folder icon.
    /// </summary>
    public static TableRow SavePathLayout(TextBox directoryTextBox, Button browseButton) 
    {
        // Configure the directory path textbox
        directoryTextBox.PlaceholderText = "Enter directory location";
        directoryTextBox.Width = 120;

        // Configure the browse button
        browseButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.Folder, 16, 16); // Resize the icon to 16x16
        browseButton.Width = 20;

        // Create the row containing the path input and the browse button
        var row = new TableRow
        {
            Cells =
            {
                new TableCell(directoryTextBox, scaleWidth: true),
                new TableCell(browseButton, scaleWidth: false)
            }
        };

        // The path can then only be set from code, such as the browse handler, and not typed in.
        directoryTextBox.Enabled = false;

        return row;
    }

}
