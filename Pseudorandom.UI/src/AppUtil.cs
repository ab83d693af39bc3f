/*
 * Registers six panels with Rhino's panel system when the plug-in loads: render, configuration,
 * materials, toolbar, snapshots and status. Each call pairs a panel class with its static
 * PanelName and an icon from ImageResources.
 */
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Rhino.DocObjects;
using Eto.Drawing;
using Pseudorandom.UI.PseudorandomPanel;

namespace Pseudorandom.UI
{
    public static class AppUtil
    {
        /// <summary>
        /// Takes the plug-in that will own the panels. Adding a panel means adding one more
        /// RegisterPanel call with its type, name and icon.
        /// </summary>
        public static void OnLoad(PlugIn plugin)
        {
            // Register a panel for rendering
                    Rhino.UI.Panels.RegisterPanel(
                        plugin,
                        typeof(RenderPanel),
                        RenderPanel.PanelName,
                        ImageResources.Panels_Render);
            
                    // Register a panel for Pseudorandom
                    Rhino.UI.Panels.RegisterPanel(
                        plugin,
                        typeof(ConfigPanel),
                        ConfigPanel.PanelName,
                        ImageResources.Panels_Configuration);

                    // Register a panel for the Material library
                    Rhino.UI.Panels.RegisterPanel(
                        plugin,
                        typeof(MaterialPanel),
                        MaterialPanel.PanelName,
                        ImageResources.Panels_Materials);

                    // Register a panel for the Toolbar panel
                    Rhino.UI.Panels.RegisterPanel(
                        plugin,
                        typeof(ToolbarPanel),
                        ToolbarPanel.PanelName,
                        ImageResources.Pseudorandom);

                    // Register a panel for Snapshots
                    Rhino.UI.Panels.RegisterPanel(
                        plugin,
                        typeof(SnapshotPanel),
                        SnapshotPanel.PanelName,
                        ImageResources.Panels_Snapshot);

                    // Register a panel for the status panel
                    Rhino.UI.Panels.RegisterPanel(
                        plugin,
                        typeof(StatusPanel),
                        StatusPanel.PanelName,
                        ImageResources.Panels_Status);
            
        }

    }
}
