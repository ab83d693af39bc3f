using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Services.Stub;
using Xunit;

namespace Pseudorandom.Tests
{
    /// <summary>
    /// Behind the configuration file: the plug-in signs with the given secret and its cloud,
    /// bucket and analytics addresses point at the stand-in; both are put back on dispose.
    /// </summary>
    internal sealed class StandInScope : IDisposable
    {
        private static readonly PropertyInfo Secret = typeof(CentralManager).GetProperty(nameof(CentralManager.IntraAPISecretKey));
        private static readonly string[] Names = { "CloudEngineApiUrl", "CloudSnapshotBucketUrl", "AnalyticsApiUrl", "UploadBucketUrl" };
        private readonly object[] _saved = Names.Select(n => Settings.Default[n]).ToArray();

        public StandInScope(HostFixture host, string secret = StubServer.DefaultSecret, string analytics = null)
        {
            Secret.SetValue(CentralManager.Instance, secret);
            var url = host.Services.BaseUrl;
            Settings.Default.CloudEngineApiUrl = url;
            Settings.Default.CloudSnapshotBucketUrl = url + "/snapshot-bucket/";
            Settings.Default.AnalyticsApiUrl = analytics ?? url;
            Settings.Default.UploadBucketUrl = url + "/upload-bucket/";
        }

        public void Dispose()
        {
            Secret.SetValue(CentralManager.Instance, null);
            for (int i = 0; i < Names.Length; i++) Settings.Default[Names[i]] = _saved[i];
        }

        /// <summary>A captured snapshot and a library workflow, as a render takes them.</summary>
        public static (Snapshot, Workflow) RenderInputs()
        {
            SnapshotManager.Instance.CapturePackageFrom3dModel();
            var file = Path.Combine(AppContext.BaseDirectory, "library", "Pridefen", "pt-library-essential", "sdxl_depth_render.json");
            return (SnapshotManager.Instance.CurrentSnapshot, WorkflowSerializer.Deserialize(File.ReadAllText(file)));
        }

        /// <summary>Waits for a background request's outcome.</summary>
        public static async Task<T> Until<T>(Func<T> probe) where T : class
        {
            for (int i = 0; i < 100; i++)
            {
                if (probe() is T found) return found;
                await Task.Delay(100);
            }
            throw new TimeoutException();
        }
    }

    [Collection("host")]
    public class CloudEngineTests
    {
        private readonly HostFixture _host;
        public CloudEngineTests(HostFixture host) { _host = host; }

        [Fact]
        public async Task CloudRenderRunsFromPingToResultAndKeepsTheConsumerUsage()
        {
            CentralManager.Instance.SetLicenseFromLease(HostFixture.TestLease("CONSUMER"));
            try
            {
                using var scope = new StandInScope(_host);
                var cloud = new EndpointPseudorandomCloud();
                Assert.True(await cloud.Ping());
                Assert.True(cloud.MayAccessCloudEngine);
                int used = cloud.UsageTokensUsed.Value;

                var (snapshot, workflow) = StandInScope.RenderInputs();
                var job = new Job(cloud, workflow, snapshot, 7);
                var (prepared, payload) = await cloud.PrepareEndpointPayload(snapshot, workflow, 7);
                Assert.True(prepared.Success);
                var snapshotUrl = new Uri((string)JObject.Parse(await payload.ReadAsStringAsync())["snapshot_url"]);
                Assert.Equal(SnapshotManager.Instance.SerializeCurrentSnapshot(), Encoding.UTF8.GetString(_host.Services.State.Bucket[snapshotUrl.AbsolutePath].Data));

                var (initialized, taskId) = await cloud.InitializeEndpointTask(payload);
                Assert.True(initialized.Success, initialized.ErrorMessage);
                var (completed, resultUrl) = await cloud.AwaitEndpointTaskCompletion(taskId, job);
                Assert.True(completed.Success, completed.ErrorMessage);
                Assert.Equal(JobStatus.Complete, job.Status);
                Assert.NotNull(job.Timings.QueuedAt);
                Assert.NotNull(job.Timings.RunningAt);
                Assert.True(job.Environmental.HasEnvironmentalData());
                var result = await cloud.RetrieveEndpointTaskResult(resultUrl);
                Assert.True(result.Success, result.ErrorMessage);
                Assert.Single(result.Images);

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
        public async Task CloudRefusesABadSignatureAndARenderWithNoTokensLeft()
        {
            using (new StandInScope(_host, "not-the-secret"))
            {
                Assert.False(await new EndpointPseudorandomCloud().Ping());
                Assert.Equal(401, _host.Services.State.Received("/ping").Last().StatusCode);
            }

            var state = _host.Services.State;
            int used = state.TokensUsed("user-1");
            state.SetTokensUsed("user-1", state.TokensAllotted);
            try
            {
                using var scope = new StandInScope(_host);
                var cloud = new EndpointPseudorandomCloud();
                var (snapshot, workflow) = StandInScope.RenderInputs();
                var (_, payload) = await cloud.PrepareEndpointPayload(snapshot, workflow, 7);
                var (initialized, taskId) = await cloud.InitializeEndpointTask(payload);
                Assert.False(initialized.Success);
                Assert.Contains("No usage tokens left", initialized.ErrorMessage);
                Assert.Equal(string.Empty, taskId);
            }
            finally
            {
                state.SetTokensUsed("user-1", used);
            }
        }
    }
}
