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
    [System.Runtime.InteropServices.Guid("29DE59AB-9ABF-4238-842B-E2D81ACF7BC8")] // unique identifier for the panel: https://www.guidgenerator.com/
    public class RenderPanel : BasePanel
    {
        public static string PanelName = "Pseudo Render";
        public RenderPanel()
        {
            Title = PanelName;

            var mainDiv = BasePanel.TypicalToplevelPanelLayout(); // Define a toplevel Div

            // -- Add controls and list to main layout --
            mainDiv.Items.Add(new RenderButtonControl());
            mainDiv.Items.Add(new Divider());
            // Only the result browser expands, so it takes the remaining height while the button
            // and divider stay at their natural size.
            mainDiv.Items.Add(new StackLayoutItem(new ResultBrowserDiv(), expand: true));

            Content = mainDiv; // Set the controls as the content of the dialog
        }
    }
}
