using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.UI.RenderUI;
using Pseudorandom.UI.ResultUI;
using Rhino.UI.Controls;
using System.Runtime.InteropServices;

namespace Pseudorandom.UI.PseudorandomPanel
{
    /// <summary>
    /// The GUID identifies the panel to the host and must stay stable and unique among panels.
    /// </summary>
    [System.Runtime.InteropServices.Guid("9E6C9B4D-0ADE-4CC7-B513-6532160DF2A1")] // unique identifier for the panel: https://www.guidgenerator.com/
    public class StatusPanel : BasePanel
    {
        public static string PanelName = "Pseudo Status";
        public StatusPanel()
        {
            Title = PanelName;

            var mainDiv = BasePanel.TypicalToplevelPanelLayout(); // Define a toplevel Div

            // -- Add controls and list to main layout --
            mainDiv.Items.Add(new StackLayoutItem(new StatusDiv(), expand: false));

            Content = mainDiv; // Set the controls as the content of the dialog
        }
    }
}
