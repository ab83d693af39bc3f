/*
 * Shows a modal dialog that creates a new material prompt, or edits an existing one, and attaches
 * it to a set of objects. The constructor looks the prompt up by id and hands it to
 * MaterialPromptDetailsDialogSubDiv. That panel keeps text and image edits in its own cache
 * instead of writing them into the prompt. On Save, the dialog asks the panel for a freshly built
 * prompt and either adds it (no id) or updates the stored one. It then attaches the result to each
 * selected object and closes with true. Cancel or Escape closes with false and discards the cached
 * edits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.UI.Util;
using Rhino;
using Rhino.UI;
using SkiaSharp;

namespace Pseudorandom.UI.PromptUI
{
    public class MaterialPromptDetailsDialog : Dialog<bool>
    {
        private PromptManager _promptManager;
        private MaterialPrompt _prompt;
        /// <summary>
        /// A null id means a new prompt is to be created; otherwise it is the key of the prompt to
        /// update.
        /// </summary>
        private Guid? _id;
        private List<Guid> _selectedObjsID;
        private MaterialPromptDetailsDialogSubDiv _layout;
        /// <summary>
        /// Used both as the dialog height and as the height handed to the panel.
        /// </summary>
        private int DialogHeight = 480;

        public MaterialPromptDetailsDialog(Guid? id, List<Guid> selectedObjsID)
        {
            this.UseRhinoStyle();
            ShowInTaskbar = true;
            Title = "Material Details";
            WindowStyle = WindowStyle;
            Width = 300;
            Height = DialogHeight;
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();

            // look for the prompt
            if (id != null)
            {
                // If the id is not found, _prompt stays null and the panel starts blank. _id stays
                // set, so Save calls UpdateMaterialPrompt with it rather than adding.
                _promptManager.MaterialPrompts.TryGetValue(id.Value, out _prompt);
            }
            _selectedObjsID = selectedObjsID;
            _id = id;

            // Width and Height are set before this call, because LoadContent and CenterDialog both
            // read them.
            LoadContent();
            CenterDialog();
            Shown += (sender, e) => OnShown();
            AddStandardButtons();
        }

        #region methods

        private void LoadContent()
        {
            // The 35 pixel margin sets the square image area: a 300 pixel wide dialog gives a 265
            // by 265 drawable.
            int drawableWidth = Width - 35;
            _layout = new MaterialPromptDetailsDialogSubDiv(_prompt, drawableWidth, DialogHeight);

            Content = _layout;
        }

        private void OnShown()
        {
            // Attached only once the dialog is shown; Escape closes it through the same path as
            // Cancel and marks the key handled.
            KeyDown += (sender, e) =>
            {
                // esc cancels the editing without changes
                if (e.Key == Keys.Escape)
                {
                    OnCancelButtonClick();
                    e.Handled = true;
                }
            };
        }

        /// <summary>
        /// Centers on the primary screen only. For example, a 1920 by 1080 screen and a 300 by 480
        /// dialog put the top-left corner at (810, 300).
        /// </summary>
        private void CenterDialog()
        {
            RectangleF screenBounds = Screen.PrimaryScreen.Bounds;

            // Calculate dialog position to center it
            Rectangle dialogBounds = new Eto.Drawing.Rectangle(
                (int)(screenBounds.Width - Width) / 2,
                (int)(screenBounds.Height - Height) / 2,
                Width, Height);

            // Set the dialog's position
            Location = new Point(dialogBounds.X, dialogBounds.Y);
        }

        private void AddStandardButtons()
        {
            // add other buttons
            Button CancelButton = new Button { Text = "Cancel" };
            CancelButton.Click += (sender, e) => OnCancelButtonClick();
            NegativeButtons.Add(CancelButton);

            Button SaveButton = new Button { Text = "Save", Font = SystemFonts.Bold() };
            SaveButton.Click += (sender, e) => OnSaveButtonClick();
            PositiveButtons.Add(SaveButton);

            // Making Save the default button lets Enter trigger it.
            DefaultButton = SaveButton;
        }

        #endregion

        #region events

        private void OnSaveButtonClick()
        {
            // Takes a copy of the selection as it is at click time; a null selection leaves an
            // empty list, so nothing is attached.
            List<Guid> objectsToAssignIDs = new List<Guid>();
            if (_selectedObjsID != null)
            {
                objectsToAssignIDs = _selectedObjsID.ToList();
            }

            // create new prompt
            if (_id == null)
            {
                // The id returned by AddMaterialPrompt is kept, so the attach loop below uses the
                // newly created prompt.
                _id = _promptManager.AddMaterialPrompt(_layout.GetNewMaterialPrompt());
            }
            // edit existing prompt
            else
            {
                // The panel builds a new prompt object from its cache, and that object replaces
                // the stored one under the same id.
                _promptManager.UpdateMaterialPrompt(_id.Value, _layout.GetNewMaterialPrompt());
            }
            if (objectsToAssignIDs != null)
            {
                foreach (Guid o in objectsToAssignIDs)
                { _promptManager.AttachMaterialPromptToObject(o, _id.Value); }
            }
            // Closing with true reports a save to whoever shows the dialog; Cancel reports false.
            Close(true);
        }

        private void OnCancelButtonClick() { Close(false); }

        #endregion
    }


    /// <summary>
    /// Keeps edits in _textPrompt and _imagePrompt and rebuilds its controls from them; nothing
    /// reaches the prompt manager until GetNewMaterialPrompt is called.
    /// </summary>
    internal class MaterialPromptDetailsDialogSubDiv : ManagedSubDiv
    {
        private MaterialPrompt _prompt;
        private bool _doCreateNewPrompt;
        private int _drawableWidth;
        private int _dialogHeight;

        // content cache
        private string _textPrompt;
        /// <summary>
        /// Working copies of the prompt's text and image, changed by typing and by the image
        /// buttons.
        /// </summary>
        private SKBitmap _imagePrompt;
        private TextArea textField;
        private Drawable drawable;

        public MaterialPromptDetailsDialogSubDiv(MaterialPrompt prompt, int drawableWidth, int dialogHeight)
        {
            divTitle = "Material Details";
            _prompt = prompt;
            _doCreateNewPrompt = false;

            if (_prompt == null)
            {
                _doCreateNewPrompt = true;
                // A missing prompt is replaced by an empty tentative one with index 0, so the code
                // below never sees null.
                _prompt = MaterialPrompt.CreateTentative(String.Empty, 0);
            }
            // Subscribes to the prompt's change notifications so a change named "MaterialPrompt"
            // rebuilds the layout.
            _prompt.PropertyChanged += OnPseudorandomModelPropertyChanged;
            _drawableWidth = drawableWidth;
            drawable = new Drawable { Size = new Size(_drawableWidth, _drawableWidth), Padding = 0 };
            _dialogHeight = dialogHeight;

            _textPrompt = _prompt.TextPrompt;
            _imagePrompt = _prompt.ImagePrompt;

            Content = MainLayout();
            DataContext = _prompt;
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            DataContext = _prompt;
            // DataContext is reassigned for every property change, but the controls are rebuilt
            // only for the "MaterialPrompt" name.
            if (e.PropertyName == "MaterialPrompt") { Content = WrapLayout(MainLayout()); }
        }

        internal override Panel MainLayout()
        {
            // image prompt
            StackLayout contentLayout = UpdateContent();

            // force focus on textField
            textField.Focus();
            return contentLayout;
        }

        private StackLayout UpdateContent()
        {
            // text prompt
            textField = new TextArea { Text = _textPrompt, Width = -1, Wrap = true, AcceptsReturn = false };
            // Typed text goes straight into the cache, so it survives later rebuilds from the
            // image buttons.
            textField.TextChanged += (sender, e) => { _textPrompt = textField.Text; };

            // The image area keeps its own size, while the text area is set to expand and take the
            // remaining space.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Padding = 10,
                Spacing = 10,
                Items = {
                new StackLayoutItem(ImagePromptControl(), HorizontalAlignment.Center,false),
                new StackLayoutItem(textField, HorizontalAlignment.Center, true)
                }
            };
        }

        private StackLayout ImagePromptControl()
        {
            // load image button
            Button loadImageButton = new Button { Text = "Upload Image" };
            // Upload and generate sit side by side; removing an image is offered on the image
            // itself.
            loadImageButton.Click += (sender, e) => OnLoadImageButtonClick();
            loadImageButton.UseRhinoStyle();

            // generate image button
            Button generateImageButton = new Button { Text = "Generate Image" };
            generateImageButton.Click += (sender, e) => OnGenerateImageButtonClick();
            generateImageButton.UseRhinoStyle();

            // remove image button
            Button removeImageButton = new Button { Text = "Remove Image" };
            removeImageButton.Click += (sender, e) => OnRemoveImageButtonClick();
            removeImageButton.UseRhinoStyle();

            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10,
                Items = {
                    new StackLayoutItem(new StackLayout{
                        Orientation = Orientation.Horizontal,
                        Items = {
                            new StackLayoutItem(loadImageButton, HorizontalAlignment.Center,true),
                            new StackLayoutItem(generateImageButton, HorizontalAlignment.Center,true),
                        }
                    }, HorizontalAlignment.Center,true),
                    new StackLayoutItem(CreateImageDrawable(), HorizontalAlignment.Center,false),
                }
            };
        }

        private Panel CreateImageDrawable()
        {
            // if no prompt exists, show a label w/ 'no image'
            if (_imagePrompt == null)
            {
                // once the the label is defined, parent to drawable
                return new Panel
                {
                    Width = _drawableWidth,
                    Content = new Label
                    {
                        Text = "This prompt has no image.",
                        TextAlignment = TextAlignment.Center,
                    }
                };
            }

            // define the drawable
            Drawable drawable = new Drawable { Size = new Size(_drawableWidth, _drawableWidth), Padding = 0 };
            // The image is converted once per rebuild and drawn at the top-left corner on each
            // paint.
            Image paintImg = ImageUtil.SkBitmapToEtoImage(ImageUtil.ResizeToMinimumDimension(_imagePrompt, _drawableWidth));
            drawable.Paint += (sender, e) => { e.Graphics.DrawImage(paintImg, 0, 0); };

            // display remove image button when mouse hovers over image
            Button removeImageButton = new Button { Text = "Remove Image", Width = 100 };
            removeImageButton.Click += (sender, e) => OnRemoveImageButtonClick();
            removeImageButton.UseRhinoStyle();
            removeImageButton.Visible = false;

            // Scaling empty rows above and below, and scaling empty cells on both sides, keep the
            // button centered over the image.
            drawable.Content = new TableLayout //control only visible on hover
            {
                Rows =
                    {
                            // padding
                            new TableRow { Cells = { null }, ScaleHeight = true },
                            // control
                        new TableRow { Cells = { new TableCell { ScaleWidth = true }, removeImageButton, new TableCell { ScaleWidth = true } } },
                            // padding
                            new TableRow { Cells = { null }, ScaleHeight = true }
                    },
                Padding = 0,
                Spacing = new Size(0, 0),
                Width = _drawableWidth,
                Height = _drawableWidth,
            };

            // A semi-transparent white overlay and the remove button appear only while the mouse
            // is over the image.
            drawable.MouseEnter += (sender, e) =>
            {
                removeImageButton.Visible = true;
                drawable.Content.BackgroundColor = Color.FromArgb(255, 255, 255, 128); // whitish

            };

            drawable.MouseLeave += (sender, e) =>
            {
                removeImageButton.Visible = false;
                drawable.Content.BackgroundColor = Colors.Transparent;
            };

            return drawable;
        }

        private void OnLoadImageButtonClick()
        {
            var openFileDialog = new Eto.Forms.OpenFileDialog();
            openFileDialog.Filters.Add(new FileFilter("Image Files", ".png", ".jpg", ".jpeg", ".bmp"));
            openFileDialog.MultiSelect = false;
            openFileDialog.CheckFileExists = true;
            openFileDialog.Title = "Select Image File";

            // show the dialog
            openFileDialog.ShowDialog(this);
            // Any returned file name is decoded; SKBitmap.Decode returns null for data it cannot
            // read, which leaves the current image unchanged.
            if (openFileDialog.FileName != null)
            {
                SKBitmap img = SKBitmap.Decode(openFileDialog.FileName);
                if (img != null)
                {
                    // The decoded image goes through ResizeToMinimumDimension with 256 and then
                    // CropToSquare before it replaces the cached image.
                    img = ImageUtil.ResizeToMinimumDimension(img, 256);
                    img = ImageUtil.CropToSquare(img);
                    _imagePrompt = img;
                    // Rebuilds the controls from the cache so the new image shows; the typed text
                    // is kept because TextChanged already cached it.
                    Content = UpdateContent();
                }
            }
        }

        private void OnRemoveImageButtonClick()
        {
            // Clears only the cached image; the stored prompt keeps its image until Save applies
            // the change.
            _imagePrompt = null;
            Content = UpdateContent();
        }

        private async void OnGenerateImageButtonClick()
        {
            RhinoApp.WriteLine("Image generation is not yet implemented");
        }

        public MaterialPrompt GetNewMaterialPrompt()
        {
            // Builds a new tentative prompt on each call, keeping the current PromptIndex (0 for a
            // new prompt) and applying the cached text and image. _prompt is then replaced, so the
            // earlier prompt object is not modified here.
            _prompt = MaterialPrompt.CreateTentative(string.Empty, _prompt.PromptIndex);
            _prompt.TextPrompt = _textPrompt;
            _prompt.ImagePrompt = _imagePrompt;
            return _prompt;
        }
    }
}
