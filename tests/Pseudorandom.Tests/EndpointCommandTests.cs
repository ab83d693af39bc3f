/*
 * Drives the endpoint commands as typed commands, checking their printed output, their result
 * codes and the active endpoint that results. Rendering is refused with a health report while
 * configuration or licensing has failed. Choosing "Cancel" keeps the active endpoint. An
 * out-of-range port is refused, and a valid one makes the local endpoint healthy.
 */
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.EndpointManagement.Comfy;
using Rhino.Commands;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class EndpointCommandTests
    {
        private readonly HostFixture _host;
        public EndpointCommandTests(HostFixture host) { _host = host; }

        [Fact]
        public void RenderIsRefusedWithThePluginsMessageWhileItIsNotReady()
        {
            // Logging a failed Configuration result makes the plug-in unhealthy. The command still
            // returns Success while it prints the refusal.
            HostFixture.LogConfiguration(false);
            try
            {
                var (result, output) = HostFixture.Run("PseudorandomRender");
                Assert.Equal(Result.Success, result);
                Assert.Contains("💀 [pseudorandom] Cannot render because the Pseudorandom plugin is not ready", output);
                Assert.Contains("Status: UNHEALTHY", output);
                Assert.Contains("Configuration: Plugin could not be configured. (Failed)", output);

                // Removing the licence adds a failed Licensing line to the same health report.
                CentralManager.Instance.UnSetLicense();
                Assert.Contains("Licensing: Plugin is not licensed. (Failed)", HostFixture.Run("PseudorandomRender").output);
            }
            finally
            {
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("ENTERPRISE"));
                HostFixture.LogConfiguration(true);
            }
        }

        [Fact]
        public void SetEndpointMakesTheChosenEndpointActiveAndCancelKeepsIt()
        {
            // Command options use underscores where the endpoint names have spaces.
            ComfyRenderTests.UseEndpoint("Export_to_ComfyUI");
            Assert.Equal("Export to ComfyUI", EndpointManager.Instance.ActiveEndpoint.Name);

            var (result, output) = HostFixture.Run("PseudorandomSetEndpoint", "Cancel");
            // The printed prompt lists the options in this order. Cancel leaves the endpoint that
            // was active.
            Assert.Equal(Result.Cancel, result);
            Assert.Contains("( Pseudorandom_Cloud Local_GPU Export_to_ComfyUI Cancel=Cancel )", output);
            Assert.Equal("Export to ComfyUI", EndpointManager.Instance.ActiveEndpoint.Name);
        }

        [Fact]
        public void SetLocalServerPortAppliesThePortToTheListedLocalEndpoint()
        {
            // 70000 is outside 1 to 65535, so the command fails before any endpoint changes.
            var (result, output) = HostFixture.Run("PseudorandomSetLocalServerPort", "70000");
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Invalid port number. Please enter a number between 1 and 65535.", output);

            ComfyRenderTests.UseLocalServer(_host.Services.Port);
            // IsType requires the exact local endpoint type and returns it cast, so its port can
            // be read.
            var local = Assert.IsType<EndpointComfyLocal>(EndpointManager.Instance.ActiveEndpoint);
            Assert.Equal(_host.Services.Port, local.UrlPort);
            Assert.True(local.IsConnectionHealthy);
            Assert.Equal(ServerHealth.HealthStatus.ONLINE, EndpointManager.Instance.HealthOfServer.Status);
        }
    }
}
