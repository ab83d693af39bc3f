/*
 * Opens the main panel and checks that it is the toolbar. Each button without text must open its
 * own panel type, in the order config, material, render, snapshot and status.
 */
using System;
using System.Linq;
using Eto.Forms;
using Pseudorandom.UI;
using Pseudorandom.UI.PseudorandomPanel;
using Rhino.UI;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    [Collection("host")]
    public class ToolbarPanelTests
    {
        public ToolbarPanelTests(HostFixture fixture) { }

        [Fact]
        public void MainPanelIsTheToolbarWhoseButtonsOpenTheOtherPanels()
        {
            PanelManager.OpenMainPanel();
            var toolbar = (ToolbarPanel)Panels.GetPanel(typeof(ToolbarPanel));
            Assert.True(Panels.IsPanelVisible(typeof(ToolbarPanel)));

            // The five icon buttons, left to right; the render button is the only one with text.
            var panelButtons = toolbar.Children.OfType<Button>().Where(b => string.IsNullOrEmpty(b.Text)).ToList();
            var panelTypes = new[] { typeof(ConfigPanel), typeof(MaterialPanel), typeof(RenderPanel), typeof(SnapshotPanel), typeof(StatusPanel) };
            // The counts must match so that the button at position i lines up with the panel type
            // at position i in the loop.
            Assert.Equal(panelTypes.Length, panelButtons.Count);
            for (int i = 0; i < panelTypes.Length; i++)
            {
                // The panel is closed before the click, so the visibility check that follows can
                // only pass if the click opened it.
                Panels.ClosePanel(panelTypes[i]);
                panelButtons[i].PerformClick();
                // The panel type's name is the failure message, so a failing run shows which
                // button went wrong.
                Assert.True(Panels.IsPanelVisible(panelTypes[i], true), panelTypes[i].Name);
                Assert.IsType(panelTypes[i], Panels.GetPanel(panelTypes[i]));
            }
        }
    }
}
