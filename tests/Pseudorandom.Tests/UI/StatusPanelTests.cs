/*
 * Opens the status panel and checks that its single text area is visible and contains both the
 * server health message and the workflow health message from the endpoint manager.
 */
using System;
using System.Linq;
using Eto.Forms;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.UI.PseudorandomPanel;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    [Collection("host")]
    public class StatusPanelTests
    {
        public StatusPanelTests(HostFixture fixture) { }

        [Fact]
        public void StatusPanelShowsTheServerAndWorkflowHealth()
        {
            ComfyRenderTests.Settled();
            var messages = UiFixture.Open<StatusPanel>().Children.OfType<TextArea>().Single();
            var endpoints = EndpointManager.Instance;
            Assert.True(messages.Visible);
            // Both messages are checked as substrings, so the text area can hold other text around
            // them.
            Assert.Contains(endpoints.HealthOfServer.Message, messages.Text);
            Assert.Contains(endpoints.HealthOfWorkflow.Message, messages.Text);
        }
    }
}
