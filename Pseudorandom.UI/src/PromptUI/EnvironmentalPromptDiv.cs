/*
 * Edits the scene, style and negative prompts held by the shared PromptManager through a buffered
 * form. Each text area writes only to a private string, and the manager changes only when Apply
 * Changes is pressed, which copies all three strings at once. Change events from the manager only
 * reassign the DataContext.
 */
using System.ComponentModel;
using Rhino;
using Eto.Forms;
using Eto.Drawing;
using Pseudorandom.UI.Util;
using Rhino.DocObjects.Custom;
using Pseudorandom.Common.PromptManagement;

namespace Pseudorandom.UI.PromptUI
{
    internal class EnvironmentalPromptDiv : Div
    {
        private readonly PromptManager _promptManager;

        /// <summary>
        /// Pending text for each prompt. It can differ from the manager while the user types and
        /// goes back only through the apply button. The empty starting values are replaced in the
        /// constructor.
        /// </summary>
        private string _tempScenePrompt = "";
        private string _tempStylePrompt = "";
        private string _tempNegativePrompt = "";

        public EnvironmentalPromptDiv()
        {
            divTitle = "Environmental Prompts";
            _promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();
            _promptManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            // The buffers are copied before MainLayout runs, because each text area takes its
            // starting text from its buffer; building the layout first would open every area
            // empty.
            _tempScenePrompt = _promptManager.ScenePrompt;
            _tempStylePrompt = _promptManager.StylePrompt;
            _tempNegativePrompt = _promptManager.NegativePrompt;

            this.Content = WrapLayout(MainLayout());
            this.DataContext = _promptManager;
        }

        /// <summary>
        /// Only the DataContext is reassigned here. The buffers and text areas keep what they hold,
        /// so a prompt changed elsewhere does not appear in this form.
        /// </summary>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.DataContext = _promptManager;
        }

        internal override Panel MainLayout()
        {
            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };

            var applyButton = new Button { Text = "Apply Changes" };
            // All three prompts are written on every click, including any the user left unchanged.
            // An emptied text area writes an empty string.
            applyButton.Click += (s, e) =>
            {
                _promptManager.ScenePrompt = _tempScenePrompt;
                _promptManager.StylePrompt = _tempStylePrompt;
                _promptManager.NegativePrompt = _tempNegativePrompt;
            };

            layout.AddRow(ScenePromptControl());
            layout.AddRow(StylePromptControl());
            layout.AddRow(NegativePromptControl());
            layout.AddRow(null);
            layout.AddRow(applyButton);
            layout.AddRow(null);

            return layout;
        }

        private StackLayout ScenePromptControl()
        {
            var scenePromptTextArea = new TextArea { Text = _tempScenePrompt };
            // Each edit replaces the buffer with the area's whole text; nothing reaches the
            // manager until Apply Changes is clicked.
            scenePromptTextArea.TextChanged += (sender, e) => _tempScenePrompt = scenePromptTextArea.Text;

            return ControlUtil.StandardLabeledControl("Scene", scenePromptTextArea);
        }

        private StackLayout StylePromptControl()
        {
            var stylePromptTextArea = new TextArea { Text = _tempStylePrompt };
            stylePromptTextArea.TextChanged += (sender, e) => _tempStylePrompt = stylePromptTextArea.Text;

            return ControlUtil.StandardLabeledControl("Style", stylePromptTextArea);
        }

        private StackLayout NegativePromptControl()
        {
            var negativePromptTextArea = new TextArea { Text = _tempNegativePrompt };
            negativePromptTextArea.TextChanged += (sender, e) => _tempNegativePrompt = negativePromptTextArea.Text;

            return ControlUtil.StandardLabeledControl("Negative", negativePromptTextArea);
        }
    }
}
