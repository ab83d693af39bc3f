using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.UI.RenderUI;
using Pseudorandom.UI.ResultUI;
using Pseudorandom.UI.SpatialPackageUI;
using Rhino.UI.Controls;
using System.Runtime.InteropServices;
using IPanel = Rhino.UI.IPanel;

namespace Pseudorandom.UI.PseudorandomPanel
{
    /// <summary>
    /// The GUID identifies the panel to the host and must stay stable and unique among panels.
    /// </summary>
    [System.Runtime.InteropServices.Guid("146D8389-8E93-483E-8F6D-969EAF2D1EE1")] // unique identifier for the panel: https://www.guidgenerator.com/
    public class SnapshotPanel : BasePanel
    {
        public static string PanelName = "Pseudo Snapshot";
        public SnapshotPanel()
        {
            Title = PanelName;

            var mainDiv = BasePanel.TypicalToplevelPanelLayout(); // Define a toplevel Div

            // -- Add controls and list to main layout --
            mainDiv.Items.Add(new SpatialPackageDiv());

            // No scrollable wrapper is used, so content taller than the panel is clipped.
            Content = mainDiv; // Set the controls as the content of the dialog


        }

    }
}
