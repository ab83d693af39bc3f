using Pseudorandom.UI.PseudorandomPanel;
using Pseudorandom.UI.Util;

namespace Pseudorandom.UI
{
    /// <summary>
    /// Opens the plug-in's panels for callers outside the UI, such as its commands.
    /// </summary>
    public static class PanelManager
    {
        /// <summary>
        /// Opens the toolbar panel, from which the other panels are opened, the same way its buttons
        /// open them. The panels must be registered first (AppUtil.OnLoad).
        /// </summary>
        public static void OpenMainPanel()
        {
            ControlUtil.OpenPanel(typeof(ToolbarPanel));
        }
    }
}
