using Pseudorandom.Common.CentralManagement;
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
            var (result, output) = HostFixture.Run("PseudorandomRender");
            Assert.Equal(Result.Success, result);
            Assert.Contains("💀 [pseudorandom] Cannot render because the Pseudorandom plugin is not ready", output);
            Assert.Contains("Status: UNHEALTHY", output);
            Assert.Contains("Configuration: Plugin could not be configured. (Failed)", output);

            CentralManager.Instance.UnSetLicense();
            try
            {
                Assert.Contains("Licensing: Plugin is not licensed. (Failed)", HostFixture.Run("PseudorandomRender").output);
            }
            finally
            {
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("ENTERPRISE"));
            }
        }

        [Fact]
        public void EndpointCommandsFindNoEndpointWhileThePluginIsUnhealthy()
        {
            var (result, output) = HostFixture.Run("PseudorandomSetEndpoint");
            Assert.Equal(Result.Failure, result);
            Assert.Contains("No endpoints available.", output);

            (result, output) = HostFixture.Run("PseudorandomSetLocalServerPort", "70000");
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Invalid port number. Please enter a number between 1 and 65535.", output);
            (result, output) = HostFixture.Run("PseudorandomSetLocalServerPort", _host.Services.Port.ToString());
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Target endpoint not found.", output);
        }
    }
}
