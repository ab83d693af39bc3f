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
            var messages = UiFixture.Open<StatusPanel>().Children.OfType<TextArea>().Single();
            var endpoints = EndpointManager.Instance;
            Assert.False(endpoints.HealthOfServer.IsHealthy); // no endpoint can be reached here
            Assert.True(messages.Visible);
            Assert.Contains(endpoints.HealthOfServer.Message, messages.Text);
            Assert.Contains(endpoints.HealthOfWorkflow.Message, messages.Text);
        }
    }
}
