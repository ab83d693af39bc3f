/*
 * Lists every material prompt the PromptManager holds, one item row per entry, under a "+" button
 * that opens a blank details dialog. It keeps no selection state and does not subscribe to
 * changes; the parent div builds a fresh instance whenever it rebuilds with nothing selected.
 */
using Rhino;
using Eto.Forms;
using Eto.Drawing;
using Pseudorandom.UI.Util;
using Pseudorandom.Common.PromptManagement;

namespace Pseudorandom.UI.PromptUI
{
    internal class MaterialPromptAssignmentSubDivA : UnmanagedSubDiv
    {
        private readonly PromptManager _promptManager;

        /// <summary>
        /// Loaded once per instance and shared by every item row built in ObjectPromptPanel.
        /// </summary>
        private Image selIcon = ImageUtil.LoadAndResizeIcon(ImageResources.SelAll, 16, 16);
        private Image removeIcon = ImageUtil.LoadAndResizeIcon(ImageResources.remove, 16, 16);

        public MaterialPromptAssignmentSubDivA()
        {
            divTitle = "Available Materials";
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();
            this.Content = WrapLayout(MainLayout());
        }

        internal override Panel MainLayout()
        {
            Button addPromptButton = new Button { Text = "+" };
            addPromptButton.Click += (sender, e) => OnAddPromptButtonClick();

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(0)
            };

            layout.AddRow(null);
            layout.AddRow(addPromptButton);
            layout.AddRow(ObjectPromptPanel());
            layout.AddRow(null);


            return layout;
        }

        private Panel ObjectPromptPanel()
        {
            // Size(-1, -1) leaves both dimensions automatic. The Width set after it then fixes the
            // width to the item minimum, while the height stays automatic.
            var allPromptLayout = new StackLayout
            {
                Size = new Size(-1, -1),
                Width = MaterialPromptItemSubDiv.MinimumWidth,
                Spacing = 0,
                Padding = new Padding(0)
            };

            // Each prompt yields one row, built from its key/value pair. An empty collection
            // leaves only the "+" button.
            foreach (var prompt in _promptManager.MaterialPrompts)
            {
                // The value is passed before the key, matching the order the item constructor
                // takes.
                var promptLayout = new MaterialPromptItemSubDiv(prompt.Value, prompt.Key, selIcon, removeIcon);
                allPromptLayout.Items.Add(new StackLayoutItem(promptLayout, HorizontalAlignment.Stretch, true));
            }

            return allPromptLayout;
        }

        private void OnAddPromptButtonClick()
        {
            // Both arguments are null, so no existing prompt is handed in. ShowModal blocks until
            // the dialog closes.
            var dialog = new MaterialPromptDetailsDialog(null, null);
            dialog.ShowModal();
        }
    }
}
