/*
 * Runs renders and connection checks against the cloud endpoint under a consumer lease, with the
 * fixture's loopback services answering the cloud calls. The first test checks that a successful
 * render uploads the current snapshot to the bucket, adds one result file and adds one token to
 * the user's usage. The second test checks that a wrong secret leaves the cloud endpoint offline
 * and that a render with no tokens left fails. Both tests change the shared CentralManager, and
 * each restores it in finally so that later tests in the "host" collection start from the
 * enterprise lease.
 */
using System.Linq;
using System.Text;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class CloudEngineTests
    {
        private readonly HostFixture _host;
        public CloudEngineTests(HostFixture host) { _host = host; }

        [Fact]
        public void CloudRenderResolvesAndKeepsTheConsumersUsage()
        {
            CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("CONSUMER"));
            try
            {
                ComfyRenderTests.UseEndpoint("Pseudorandom_Cloud");
                ComfyRenderTests.UseWorkflow("sdxl_depth_render");
                // These baselines are read before the render, so the assertions check a change and
                // not an absolute count that other tests in the collection also move. For example,
                // 4 tokens used before means 5 are expected after.
                int used = _host.Services.State.TokensUsed("user-1");
                int results = ResultManager.Instance.FileRegistry.Count;

                var job = ComfyRenderTests.Render();

                Assert.Equal(JobStatus.Resolved, job.Status);
                Assert.NotNull(job.Timings.QueuedAt);
                Assert.True(job.Environmental.HasEnvironmentalData());
                // The last PUT under the bucket path is this render's snapshot upload. The bytes
                // stored under its path, read as UTF-8, must equal the current snapshot's
                // serialization.
                var uploaded = _host.Services.State.Received("/snapshot-bucket/").Last(r => r.Method == "PUT");
                Assert.Equal(SnapshotManager.Instance.SerializeCurrentSnapshot(), Encoding.UTF8.GetString(_host.Services.State.Bucket[uploaded.Path].Data));
                Assert.Equal(results + 1, ResultManager.Instance.FileRegistry.Count);

                var manager = EndpointManager.Instance;
                Assert.True(manager.MonitorsCloudUsageData());
                Assert.True(manager.HasCloudUsageData());
                var cloud = manager.GetCloudEndpoint();
                Assert.True(cloud.MayAccessCloudEngine);
                // One render costs exactly one usage token on the cloud endpoint's own count.
                Assert.Equal(used + 1, cloud.UsageTokensUsed);
                Assert.Equal(_host.Services.State.TokensAllotted, cloud.UsageTokensAllotted);
                Assert.NotNull(cloud.UsagePeriodEnd);
            }
            finally
            {
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("ENTERPRISE"));
            }
        }

        [Fact]
        public void CloudRefusesABadSignatureAndARenderWithNoTokensLeft()
        {
            var state = _host.Services.State;
            int used = state.TokensUsed("user-1");
            // Reflection writes a wrong value straight into the secret property, so the next
            // connection check is made with it.
            HostFixture.Secret.SetValue(CentralManager.Instance, "not-the-secret");
            CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("CONSUMER"));
            try
            {
                // Switching to Local_GPU first means the cloud endpoint is then chosen anew, so
                // its connection check runs with the wrong secret.
                ComfyRenderTests.UseEndpoint("Local_GPU");
                ComfyRenderTests.UseEndpoint("Pseudorandom_Cloud");
                Assert.Equal(ServerHealth.HealthStatus.OFFLINE, EndpointManager.Instance.HealthOfServer.Status);
                Assert.Equal(401, state.Received("/ping").Last().StatusCode);

                // LogConfiguration(true) puts the fixture's secret back, so the render below can
                // fail only on the token count.
                HostFixture.LogConfiguration(true);
                // Setting used equal to allotted leaves the user zero tokens.
                state.SetTokensUsed("user-1", state.TokensAllotted);
                // The cloud endpoint is chosen again so that its check now passes with the
                // restored secret before the render.
                ComfyRenderTests.UseEndpoint("Pseudorandom_Cloud");
                var job = ComfyRenderTests.Render();
                Assert.Equal(JobStatus.Failed, job.Status);
                // SetStatus writes the message after the status handlers have run.
                Assert.True(HostFixture.Until(() => job.StatusMessage.Contains("No usage tokens left")), job.StatusMessage);
            }
            finally
            {
                // The user's token count goes back to its baseline so other tests still have
                // tokens to spend.
                state.SetTokensUsed("user-1", used);
                CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("ENTERPRISE"));
                HostFixture.LogConfiguration(true);
            }
        }
    }
}
