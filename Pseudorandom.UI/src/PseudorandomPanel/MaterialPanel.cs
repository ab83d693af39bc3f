/*
 * Builds the materials panel: a padded, scrollable DynamicLayout that stacks the material prompt
 * assignment section above the environmental prompt section, with its title taken from the shared
 * static PanelName.
 */
using Eto.Drawing;
using Pseudorandom.UI.PromptUI;
using Eto.Forms;
using System;

namespace Pseudorandom.UI.PseudorandomPanel
{
    [System.Runtime.InteropServices.Guid("29ab563c-481a-4957-b5eb-1cfa0434cb25")]
    public class MaterialPanel : BasePanel
    {
        public static string PanelName = "Pseudo Materials";

        bool _isObjSelected;

        public MaterialPanel()
        {
            Title = PanelName;

            var content = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };

            content.Add(new MaterialPromptAssignmentDiv());

            content.Add(new EnvironmentalPromptDiv());

            var scrollable = new Scrollable();
            scrollable.Content = content;

            Content = scrollable;
        }
    }
}
