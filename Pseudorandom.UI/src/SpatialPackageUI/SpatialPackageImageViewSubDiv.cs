using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.Util;
using System.ComponentModel;

namespace Pseudorandom.UI.SpatialPackageUI
{
    /// <summary>
    /// UI subdivision that displays spatial package images with navigation between depth and semantic maps.
    /// </summary>
    internal class SpatialPackageImageViewSubDiv : ManagedSubDiv
    {
        /// <summary>
        /// The spatial package containing depth and semantic map images to display.
        /// </summary>
        private Snapshot _spatialPackage;

        /// <summary>
        /// Fixed width constraint for the display area, -1 for unconstrained.
        /// </summary>
        private int fixedWidth = -1;

        /// <summary>
        /// Current index for navigation between depth and semantic channels (-1 = depth map, 0+ = semantic channels).
        /// </summary>
        private int channelIndex = -1;

        /// <summary>
        /// Initializes a new instance of the SpatialPackageImageViewSubDiv class.
        /// </summary>
        /// <param name="spatialPackage">The spatial package to display</param>
        /// <param name="width">Optional fixed width for the display area</param>
        public SpatialPackageImageViewSubDiv(Snapshot spatialPackage, int width = -1)
        {
            divTitle = "Current depth map and masks";
            // Zero or negative widths leave the layout unconstrained at -1.
            if (width > 0)
            {
                fixedWidth = width;
            }
            _spatialPackage = spatialPackage;
            // The handler stays attached to the package for as long as the package lives; nothing
            // shown here detaches it.
            _spatialPackage.PropertyChanged += OnPseudorandomModelPropertyChanged;

            this.Content = WrapLayout(MainLayout());
        }

        /// <summary>
        /// Handles property change events from the underlying SpatialPackage.
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">The event arguments</param>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.DataContext = _spatialPackage;
            // Only a change named "SpatialPackage" rebuilds the view; that resets the view to the
            // depth map.
            if (e.PropertyName == "SpatialPackage")
            {
                this.Content = WrapLayout(MainLayout());
            }
        }

        /// <summary>
        /// Creates the main layout containing image display and navigation controls.
        /// </summary>
        /// <returns>Panel containing the main layout</returns>
        internal override Panel MainLayout()
        {

            // Every rebuild starts again at the depth map, so a stale index beyond a smaller new
            // map count is never used.
            channelIndex = -1;

            var dynLayout = new DynamicLayout { DefaultSpacing = new Size(5, 5), Padding = new Padding(5) };

            if(fixedWidth > 0)
            {
                dynLayout.Width = fixedWidth;
            }


            dynLayout.AddRow(SpatialPackageImageView());

            return dynLayout;
        }

        /// <summary>
        /// Creates the spatial package image view with navigation controls between depth map and semantic channels.
        /// </summary>
        /// <returns>StackLayout containing image display and navigation controls</returns>
        private StackLayout SpatialPackageImageView()
        {
            var channelImageView = new ImageView() { ID = "semanticImageView", Width = -1, Height = -1 };
            var channelLabel = new Label() { ID = "Object Prompt Label", VerticalAlignment = VerticalAlignment.Center };
            var channelMaterialImage = new ImageView { Width = 32, Height = 32 };
            
            // Navigation buttons for switching between channels
            var leftButton = new Button()
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkLeft, 20, 20),
                Width = 24
            };
            var rightButton = new Button()
            {
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.WalkRight, 20, 20),
                Width = 24
            };


            // These handlers are local functions that capture this build's controls, so each
            // rebuild gets its own set.
            leftButton.Click += LeftButton_Click;
            rightButton.Click += RightButton_Click;

            var channelNavigationTableLayout = new TableLayout()
            {
                Rows =
                {
                    new TableRow(
                        new TableCell(leftButton, false){ScaleWidth = false},
                        new TableCell(channelImageView, true),
                        new TableCell(rightButton, false){ScaleWidth = false}
                    )
                }
            };

            var channelOverViewTableLayout = new TableLayout
            {
                Rows =
                {
                    new TableRow(
                        new TableCell(channelMaterialImage, false),
                        new TableCell(new Label { Text = " "}, false),
                        new TableCell(channelLabel, false)
                    )
                }
            };

            var infoLabel = new Label
            {
                Text = $"This package has {_spatialPackage.RegionalGuidanceCount} prompts",
                VerticalAlignment = VerticalAlignment.Center
            };

            // --- Channel Logic ---
            // Initial Setup
            UpdateChannelView();

            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(channelNavigationTableLayout, HorizontalAlignment.Stretch),
                    new StackLayoutItem(channelOverViewTableLayout, HorizontalAlignment.Stretch),
                    new StackLayoutItem(infoLabel, HorizontalAlignment.Stretch)
                }
            };
            #region Internal Methods
            void LeftButton_Click(object sender, System.EventArgs e)
            {
                channelIndex -= 1;
                // Stepping left from the depth map (-1) wraps to the last mask; with zero maps it
                // stays at -1.
                if (channelIndex < -1)
                {
                    channelIndex = _spatialPackage.RegionalGuidanceCount - 1;
                }
                UpdateChannelView();
            }
            void RightButton_Click(object sender, System.EventArgs e)
            {
                channelIndex += 1;
                if (channelIndex >= _spatialPackage.RegionalGuidanceCount)
                {
                    channelIndex = -1;
                }
                UpdateChannelView();
            }
            void UpdateChannelView()
            {
                // Wraps an out-of-range index back into -1 to SemanticMapCount-1 before any bitmap
                // is read.
                if (channelIndex >= _spatialPackage.RegionalGuidanceCount)
                {
                    channelIndex = -1;
                }
                if (channelIndex < -1)
                {
                    channelIndex = _spatialPackage.RegionalGuidanceCount - 1;
                }
                if (channelIndex == -1)
                {
                    // Depth Map
                    channelImageView.Image = ImageUtil.SkBitmapToEtoImage(_spatialPackage.DepthMap);
                    channelLabel.Text = "Depth Map";
                    channelLabel.TextAlignment = TextAlignment.Center;
                    channelMaterialImage.Image = null;
                    // A width of 0 collapses the material thumbnail, since the depth map has no
                    // material.
                    channelMaterialImage.Width = 0;
                }

                if (channelIndex >= 0 && channelIndex < _spatialPackage.RegionalGuidanceCount)
                {
                    // Show the mask bitmap
                    channelImageView.Image = ImageUtil.SkBitmapToEtoImage(_spatialPackage.GetRegionalGuidanceMaskBitmap(channelIndex));
                    // Show its text prompt
                    channelLabel.Text = ControlUtil.CropString(_spatialPackage.GetRegionalGuidanceEntry(channelIndex).TextPrompt, 40);
                    channelLabel.TextAlignment = TextAlignment.Left;
                    // Restores the thumbnail width that the depth branch set to 0.
                    channelMaterialImage.Width = 32;

                    // A missing image prompt shows a built-in placeholder instead of an empty
                    // view.
                    channelMaterialImage.Image = _spatialPackage.GetRegionalGuidanceEntry(channelIndex).ImagePrompt == null ? ImageUtil.SysdrawBitmapToEtoImage(ImageResources.EmptyImagePrompt) : ImageUtil.SkBitmapToEtoImage(_spatialPackage.GetRegionalGuidanceEntry(channelIndex).ImagePrompt);
                }
            }

            #endregion
        }
    }
}
