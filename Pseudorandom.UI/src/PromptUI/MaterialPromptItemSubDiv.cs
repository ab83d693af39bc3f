namespace Pseudorandom.UI.PromptUI
{
    using Eto.Drawing;
    using Eto.Forms;
    using Pseudorandom.Common.PromptManagement;
    using Pseudorandom.UI.Util;
    using System;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Represents a single item in the material prompt list, displaying the prompt text and an image.
    /// </summary>
    internal class MaterialPromptItemSubDiv : ManagedSubDiv
    {
        /// <summary>
        /// The minimum width of the material prompt item display.
        /// </summary>
        public static int MinimumWidth = 150;

        /// <summary>
        /// The minimum height of the material prompt item display.
        /// </summary>
        public static int MinimumHeight = 32;

        /// <summary>
        /// The material prompt displayed by this item.
        /// </summary>
        private readonly MaterialPrompt _prompt;

        /// <summary>
        /// The unique identifier for the prompt.
        /// </summary>
        private readonly Guid _id;

        /// <summary>
        /// Icon displayed for the select button.
        /// </summary>
        private Image _selIcon;

        /// <summary>
        /// Icon displayed for the remove button.
        /// </summary>
        private Image _removeIcon;

        /// <summary>
        /// Initializes a new instance of the <see cref="MaterialPromptItemSubDiv"/> class.
        /// </summary>
        public MaterialPromptItemSubDiv(
            MaterialPrompt pmt,
            Guid id,
            Image selIcon,
            Image removeIcon)
        {
            this._id = id;
            this._prompt = pmt;
            this._selIcon = selIcon;
            this._removeIcon = removeIcon;
            // Subscribing before the first layout build means later prompt changes rebuild this
            // item. The subscription is never removed, so the prompt keeps this item alive for as
            // long as the prompt lives.
            this._prompt.PropertyChanged += this.OnPseudorandomModelPropertyChanged;
            this.Content = this.MainLayout();
            this.DataContext = this._prompt;
        }

        /// <summary>
        /// Reloads its layout on PropertyChanged
        /// </summary>
        internal override void OnPseudorandomModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The whole layout is rebuilt rather than patched, so any hover state is discarded and
            // the buttons are hidden again after every change to the prompt.
            this.DataContext = this._prompt;
            this.Content = this.MainLayout();
        }

        /// <summary>
        /// Sets the main layout of the material prompt item's display.
        /// </summary>
        internal override Panel MainLayout()
        {
            // font and prompt
            var promptText = this._prompt.TextPrompt;
            // A null or empty prompt shows a placeholder, so the row never renders with a blank
            // label.
            if (promptText == null || promptText == string.Empty)
            {
                promptText = "-no prompt-";
            }

            // crop string to length
            promptText = ControlUtil.CropString(promptText, 20);

            Label promptLabel = new Label
            {
                Text = promptText,
                Font = SystemFonts.Default(8),
                Wrap = WrapMode.None,
            };

            Panel promptLabelPanel = new Panel
            {
                Content = promptLabel,
                Size = new Size(-1, -1),
            };

            // images
            Image promptImage;
            if (this._prompt.ImagePrompt == null)
            {
                // With no image prompt, a bundled placeholder bitmap fills the 32 by 32 slot so
                // rows keep the same height.
                promptImage = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.EmptyImagePrompt);
            }
            else
            {
                promptImage = ImageUtil.SkBitmapToEtoImage(this._prompt.ImagePrompt);
            }

            ImageView imageView = new ImageView
            {
                Image = promptImage,
                Size = new Size(32, 32),
            };

            Panel imagePanel = new Panel
            {
                Content = imageView,
                Padding = new Padding(5, 0),
            };

            // * Buttons for menu
            Button selectButton = new Button();
            selectButton.Image = this._selIcon;
            selectButton.Width = 24;
            selectButton.Height = 24;
            // The buttons start hidden and appear only while the pointer is over the row (see the
            // MouseEnter handler below).
            selectButton.Visible = false;
            selectButton.Click += (sender, e) => this.OnSelectButtonClick();
            Panel selectButtonPanel = new Panel
            {
                Content = selectButton,
                Size = new Size(24, -1),
            };

            Button deleteButton = new Button();
            deleteButton.Image = this._removeIcon;
            deleteButton.Width = 24;
            deleteButton.Height = 24;
            deleteButton.Visible = false;
            deleteButton.Click += (sender, e) => this.OnDeleteButtonClick();
            // Each button sits in a fixed 24-wide panel, so the label column keeps its width
            // whether the buttons are visible or not.
            Panel deleteButtonPanel = new Panel
            {
                Content = deleteButton,
                Size = new Size(24, -1),
            };

            // combine the layout contents
            StackLayout promptSl = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(imagePanel, HorizontalAlignment.Right),
                    new StackLayoutItem(promptLabelPanel, HorizontalAlignment.Stretch, expand: true) { VerticalAlignment = VerticalAlignment.Top },
                    new StackLayoutItem(selectButtonPanel, HorizontalAlignment.Center) { VerticalAlignment = VerticalAlignment.Top },
                    new StackLayoutItem(deleteButtonPanel, HorizontalAlignment.Center) { VerticalAlignment = VerticalAlignment.Top },
                },
            };

            // mouse hover function to highlight the panel and show some buttons
            promptSl.MouseEnter += (sender, e) => {
                promptLabel.Font = SystemFonts.Bold(8);
                // The hover highlight is white at alpha 64, roughly a quarter opacity, so the row
                // tint stays faint.
                promptSl.BackgroundColor = Color.FromArgb(255, 255, 255, 64);
                selectButton.Visible = true;
                deleteButton.Visible = true;
            };

            promptSl.MouseLeave += (sender, e) =>
            {
                promptLabel.Font = SystemFonts.Default(8);
                promptSl.BackgroundColor = Colors.Transparent;
                selectButton.Visible = false;
                deleteButton.Visible = false;
            };

            // double-clicking will pop-open a details window to edit everything about the prompt
            promptSl.MouseDoubleClick += (sender, e) => this.OnDetailsDialogClick();
            // Setting the minimum size on every rebuild keeps each row at least 150 by 32, even if
            // these static fields change at runtime.
            this.MinimumSize = new Size(MinimumWidth, MinimumHeight);
            return promptSl;
        }

        // BUTTON CLICK Actions:
        // remove button
        private void OnDeleteButtonClick()
        {
            // Deletion happens only after the user confirms. The item is removed by its id, not by
            // the prompt object.
            if (MessageBox.Show("Are you sure you want to delete this prompt?", MessageBoxButtons.YesNo, MessageBoxType.Question) == DialogResult.Yes)
            {
                ServiceLocatorProvider.ServiceLocator.GetPromptManager().RemoveMaterialPrompt(this._id);
            }
        }

        // select button
        private void OnSelectButtonClick()
        {
            ServiceLocatorProvider.ServiceLocator.GetPromptManager().SelectThisPromptObjs(this._id);
        }

        private void OnDetailsDialogClick()
        {
            // The dialog looks the prompt up by id and is shown modally, so the panel waits until
            // it closes.
            MaterialPromptDetailsDialog pmtDialog = new MaterialPromptDetailsDialog(this._id, null);
            pmtDialog.ShowModal();
        }
    }
}
