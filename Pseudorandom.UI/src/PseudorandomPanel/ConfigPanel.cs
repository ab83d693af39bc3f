using System;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.UI.EndpointUI;
using Pseudorandom.UI.PromptUI;
using Pseudorandom.UI.WorkflowUI;
using Rhino.UI;
using Rhino.UI.Controls;
using IPanel = Rhino.UI.IPanel;

namespace Pseudorandom.UI.PseudorandomPanel
{
    // The base panel, not to be confused with EndpointSelectionPanel
    [System.Runtime.InteropServices.Guid("0E7780CA-F004-4AE7-B918-19E68BF7C7B1")] // GUID for the panel
    public class ConfigPanel : BasePanel
    {
        public static string PanelName = "Pseudo Configuration";

        public ConfigPanel()
        {
            Title = PanelName;

            // The order added here is the top-to-bottom order shown: endpoint, seed, then
            // workflow.
            var mainDiv = BasePanel.TypicalToplevelPanelLayout();
            mainDiv.Items.Add(new EndpointSelectionDiv());
            mainDiv.Items.Add(new SeedDiv());
            mainDiv.Items.Add(new WorkflowConfigurationDiv());

            // Wrap "content" in a scrollable panel and set the required border and styling properties
            var scrollable = new Scrollable();
            scrollable.Content = mainDiv;
            scrollable.Border = BorderType.None;
            scrollable.Padding = new Padding(0);  // Optional: Sets padding inside the scrollable area to zero
            scrollable.UseRhinoStyle();

            Content = scrollable;

        }
    }
}
