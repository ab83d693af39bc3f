using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.PromptUI;
using Pseudorandom.UI.Util;
using Rhino.UI;
using SkiaSharp;
using System.Collections.Generic;
using System.Linq;
using KeyEventArgs = Eto.Forms.KeyEventArgs;

namespace Pseudorandom.UI.SpatialPackageUI
{
    /// <summary>
    /// Dialog for editing spatial package properties and individual material prompts.
    /// </summary>
    public class SpatialPackageEditDialog : Dialog<bool>
    {
        /// <summary>
        /// Resolved once in the constructor; the package edited is whichever one is current when
        /// the dialog opens, and saving replaces it in the manager with an edited copy.
        /// </summary>
        private readonly SnapshotManager _spatialPackageManager;
        private Snapshot _spatialPackage;

        /// <summary>
        /// Rebuilt every time a material channel is shown, so it only holds the channel at
        /// channelIndexInWindow; it is stale or null while the depth view (-1) is showing.
        /// </summary>
        private MaterialPromptDetailsDialogSubDiv subdiv;

        /// <summary>
        /// -1 means the depth map and environmental prompts view; 0 to SemanticMapCount-1 selects a
        /// material mask. Navigation wraps through the whole range.
        /// </summary>
        private int channelIndexInWindow = -1;
        /// <summary>
        /// One image view is reused by every layout; each layout swaps its Image and Width before
        /// placing it again.
        /// </summary>
        private ImageView _channelImageView = new ImageView { Width = -1, Height = -1 };

        private int dialogHeight = 700;

        /// <summary>
        /// Edits are held in these copies until Save, so Cancel leaves the package untouched. The
        /// list index matches the semantic map index.
        /// </summary>
        private List<MaterialPrompt> _tempMaterialPromptList = new List<MaterialPrompt>();
        private List<string> _tempSpatialTextPromptList = new List<string>();
        private List<SKBitmap> _tempSpatialImagePromptList = new List<SKBitmap>();
        private string _tempNegativePrompt = string.Empty;
        private string _tempStylePrompt = string.Empty;
        private string _tempScenePrompt = string.Empty;

        /// <summary>
        /// Initializes a new instance of the SpatialPackageEditDialog class.
        /// </summary>
        public SpatialPackageEditDialog()
        {
            /////////////////////////////////////////////////////////////////////
            // Basic Setup for the Dialog
            /////////////////////////////////////////////////////////////////////

            this.UseRhinoStyle();
            this.ShowInTaskbar = true;
            this.Title = "Spatial Package Editor";
            this.WindowStyle = WindowStyle.Default;

            this.Width = 300;
            this.Height = dialogHeight;

            #region Data Setup
            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _spatialPackage = _spatialPackageManager.CurrentSnapshot;

            // A new MaterialPrompt is built per map so edits in the dialog never touch the
            // package's own prompt objects before Save. With zero maps the list stays empty and
            // only the depth view can be reached.
            for (int i = 0; i < _spatialPackage.RegionalGuidanceCount; i++)
            {
                _tempMaterialPromptList.Add(MaterialPrompt.CreateTentative(
                    _spatialPackage.GetRegionalGuidanceEntry(i).TextPrompt, 0,
                    _spatialPackage.GetRegionalGuidanceEntry(i).ImagePrompt));
            }
            // Environmental prompts are copied too, so the text areas edit the copies rather than
            // the package.
            _tempNegativePrompt = _spatialPackage.NegativePrompt;
            _tempScenePrompt = _spatialPackage.ScenePrompt;
            _tempStylePrompt = _spatialPackage.StylePrompt;
            #endregion

            /////////////////////////////////////////////////////////////////////
            // Create the main content (StackLayout)
            /////////////////////////////////////////////////////////////////////
            UpdateChannelElements();

            // Runs after Width and Height are set, because the centring maths reads them.
            CenterDialog();

            /////////////////////////////////////////////////////////////////////
            // Handle Shown event -> add Keyboard handlers, etc.
            /////////////////////////////////////////////////////////////////////
            this.Shown += (sender, e) =>
            {
                // Key handlers are attached only once the dialog is shown.
                OnShown();
            };

            /////////////////////////////////////////////////////////////////////
            // Standard OK/Cancel buttons at the bottom
            /////////////////////////////////////////////////////////////////////
            AddStandardButtons();
        }

        /// <summary>
        /// Creates the layout for depth map and environmental prompts.
        /// </summary>
        /// <returns>A StackLayout containing the depth map and prompt fields.</returns>
        private StackLayout DepthAndEnvironmentalLayout()
        {
            // Shows the depth bitmap in the shared view; the Width is reset because a material
            // layout may have set it earlier.
            _channelImageView.Image = ImageUtil.SkBitmapToEtoImage(_spatialPackage.DepthMap);
            _channelImageView.Width = this.Width;

            var channelNameTextBox = new TextBox()
            {
                Text = "depth map",
                Enabled = false,
                BackgroundColor = Colors.LightGrey
            };

            var negativePromptTextArea = new TextArea
            {
                ID = "negativePromptTextArea",
                Text = _tempNegativePrompt 
            };
            // Each keystroke updates only the copy; the package changes on Save.
            negativePromptTextArea.TextChanged += (sender, e) =>
            {
                _tempNegativePrompt = negativePromptTextArea.Text;
            };

            var scenePromptTextArea = new TextArea
            {
                ID = "scenePromptTextArea",
                Text = _tempScenePrompt
            };
            scenePromptTextArea.TextChanged += (sender, e) =>
            {
                _tempScenePrompt = scenePromptTextArea.Text;
            };

            var stylePromptTextArea = new TextArea
            {
                ID = "stylePromptTextArea",
                Text = _tempStylePrompt
            };
            stylePromptTextArea.TextChanged += (sender, e) =>
            {
                _tempStylePrompt = stylePromptTextArea.Text;
            };

            // Create a StackLayout to display the elements vertically
            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Padding = 10,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(ChannelImageView(), HorizontalAlignment.Stretch),
                    new StackLayoutItem(channelNameTextBox, HorizontalAlignment.Stretch)
                }
            };
            // An empty label acts as a vertical spacer.
            layout.Items.Add(new StackLayoutItem(new Label { Text = ""}, HorizontalAlignment.Stretch));
            layout.Items.Add(new StackLayoutItem(ControlUtil.StandardLabeledControl("Scene Prompt", scenePromptTextArea), HorizontalAlignment.Stretch));
            layout.Items.Add(new StackLayoutItem(ControlUtil.StandardLabeledControl("Style Prompt", stylePromptTextArea), HorizontalAlignment.Stretch));
            layout.Items.Add(new StackLayoutItem(ControlUtil.StandardLabeledControl("Negative Prompt", negativePromptTextArea), HorizontalAlignment.Stretch));


            return layout;
        }

        /// <summary>
        /// Creates the layout for material prompt details.
        /// </summary>
        /// <returns>A StackLayout containing the material prompt details dialog.</returns>
        private StackLayout MaterialPromptDetailsLayout()
        {
            // The subdiv is 35 pixels narrower than the dialog; for example, the default 300 gives
            // 265.
            int drawableWidth = this.Width-35;
            // Only valid for indices 0 to SemanticMapCount-1; UpdateChannelElements checks this
            // before calling.
            _channelImageView.Image = ImageUtil.SkBitmapToEtoImage(_spatialPackage.GetRegionalGuidanceMaskBitmap(channelIndexInWindow));
            _channelImageView.Width = this.Width;

            // Starts from the copy, not from the package, so edits made earlier in this session
            // are shown again when the user comes back to this channel.
            subdiv = new MaterialPromptDetailsDialogSubDiv(_tempMaterialPromptList[channelIndexInWindow], drawableWidth, dialogHeight);


            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Padding = 10,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(ChannelImageView(), HorizontalAlignment.Stretch),
                }
            };
            layout.Items.Add(new StackLayoutItem(new Label { Text = "Material Prompt" }, HorizontalAlignment.Stretch));
            // The subdiv is the only item set to expand, so it takes the leftover height.
            layout.Items.Add(new StackLayoutItem(subdiv, HorizontalAlignment.Stretch, true));
            return layout;

        }

        /// <summary>
        /// Creates the layout containing the channel image view and navigation controls.
        /// </summary>
        /// <returns>A StackLayout containing the channel view controls.</returns>
        private StackLayout ChannelImageView()
        {
            /////////////////////////////////////////////////////////////////////
            // Navigation Buttons (Left / Right)
            /////////////////////////////////////////////////////////////////////
            var btnLeft = new Button { Text = "<" };
            var btnRight = new Button { Text = ">" };

            btnLeft.Click += (sender, e) =>
            {
                // The subdiv's edits must be saved into the copy before the index changes and the
                // subdiv is rebuilt, or they are lost. At -1 no subdiv is active, so nothing is
                // saved.
                if (channelIndexInWindow != -1)
                {
                    _tempMaterialPromptList[channelIndexInWindow] = subdiv.GetNewMaterialPrompt();
                }
                channelIndexInWindow--;
                // Stepping left from the depth view (-1) wraps to the last mask; with zero maps it
                // ends at -1 again.
                if (channelIndexInWindow < -1)
                {
                    channelIndexInWindow = _spatialPackage.RegionalGuidanceCount-1;
                }
                UpdateChannelElements();
            };
            btnRight.Click += (sender, e) =>
            {
                if (channelIndexInWindow != -1)
                {
                    _tempMaterialPromptList[channelIndexInWindow] = subdiv.GetNewMaterialPrompt();
                }
                channelIndexInWindow++;
                // Stepping right past the last mask wraps back to the depth view at -1.
                if (channelIndexInWindow >= _spatialPackage.RegionalGuidanceCount)
                {
                    channelIndexInWindow =-1;
                }
                UpdateChannelElements();
            };

            // Put the left and right buttons into a horizontal row
            TableLayout buttonRow = new TableLayout();
            buttonRow.Rows.Add(new TableRow(
                new TableCell(btnLeft, true),
                new TableCell(btnRight, true)
                ));
            buttonRow.Spacing = new Size(5, 0);


            var layout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Items =
                {
                    new StackLayoutItem(new Label { Text = "Spatial Package Content" }, HorizontalAlignment.Stretch),

                }
            };
            layout.Items.Add(new StackLayoutItem(new Label { Text = "" }, HorizontalAlignment.Stretch));

            layout.Items.Add(new StackLayoutItem(_channelImageView, HorizontalAlignment.Stretch));
            layout.Items.Add(new StackLayoutItem(buttonRow, HorizontalAlignment.Stretch));

            return layout;
        }

        /// <summary>
        /// Updates the visible elements based on current channel index.
        /// Handles wraparound from depth map (-1) to last material prompt and vice versa.
        /// </summary>
        private void UpdateChannelElements()
        {
            // A second wrap check on the index, so any index out of range ends up between -1 and
            // SemanticMapCount-1.
            if (channelIndexInWindow >= _spatialPackage.RegionalGuidanceCount)
            {
                channelIndexInWindow = -1;
            }
            if (channelIndexInWindow < -1)
            {
                channelIndexInWindow = _spatialPackage.RegionalGuidanceCount - 1;
            }
            
            if (channelIndexInWindow == -1)
            {
                this.Content = DepthAndEnvironmentalLayout();
            }

            // Exactly one of these branches runs once the index has been wrapped into range; the
            // Content is replaced each time, so the earlier layout and its subdiv are dropped.
            if(channelIndexInWindow >= 0 && channelIndexInWindow < _spatialPackage.RegionalGuidanceCount)
            {
                this.Content = MaterialPromptDetailsLayout();
            }
        }

        /// <summary>
        /// Handles setup operations when the dialog is shown, including keyboard shortcuts.
        /// </summary>
        private void OnShown()
        {
            // Keyboard shortcut to close the dialog
            this.KeyDown += (sender, e) =>
            {
                // The H key closes the dialog as Cancel, so unsaved edits are dropped; it is ignored
                // while a text field has focus so typing is not interrupted.
                if (e.Key == Keys.H && !this.Children.OfType<TextControl>().Any(c => c.HasFocus)) // 'H' key to close the dialog
                {
                    OnCancelButtonClick();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Adds Cancel and Save buttons to the dialog's negative and positive button collections.
        /// </summary>
        private void AddStandardButtons()
        {
            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.Click += (sender, e) => OnCancelButtonClick();
            NegativeButtons.Add(cancelButton);

            var saveButton = new Button
            {
                Text = "Save",
                Font = Eto.Drawing.SystemFonts.Bold()
            };
            saveButton.Click += (sender, e) => OnSaveButtonClick();
            PositiveButtons.Add(saveButton);

            // Enter triggers Save.
            this.DefaultButton = saveButton;
        }

        /// <summary>
        /// Saves all material prompt changes and closes the dialog with a positive result.
        /// </summary>
        private void OnSaveButtonClick()
        {
            // The channel on screen may have edits not yet saved into the copies; they are
            // collected here the same way navigation does.
            if(channelIndexInWindow != -1)
            {
                _tempMaterialPromptList[channelIndexInWindow] = subdiv.GetNewMaterialPrompt();
            }

            // Writes every map back in order, even ones never visited; those get their unchanged
            // copies.
            _spatialPackageManager.EditCurrentSnapshotPrompts(_tempMaterialPromptList, _tempScenePrompt, _tempStylePrompt, _tempNegativePrompt);
            // Result true tells the caller the package was changed.
            Close(true);
        }

        /// <summary>
        /// Closes the dialog with a negative result.
        /// </summary>
        private void OnCancelButtonClick()
        {
            Close(false);
        }

        /// <summary>
        /// Centers the dialog on the primary screen.
        /// </summary>
        private void CenterDialog()
        {
            // Get the primary screen bounds and center the dialog.
            var screen = Screen.PrimaryScreen.Bounds;
            // Casting after the subtraction gives the top-left corner; for example, a 1920-wide
            // screen and a 300-wide dialog give X = 810.
            var centerBounds = new Rectangle((int)(screen.Width - this.Width) / 2, (int)(screen.Height - this.Height) / 2, this.Width, this.Height);
            this.Location = new Point(centerBounds.X, centerBounds.Y);
        }
    }
}
