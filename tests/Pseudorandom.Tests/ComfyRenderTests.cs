using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.EndpointManagement.Comfy;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class ComfyRenderTests
    {
        private readonly HostFixture _host;
        public ComfyRenderTests(HostFixture host) { _host = host; }

        internal static string LibraryFile(string fileId) => Path.Combine(AppContext.BaseDirectory, "library", "Pridefen", "pt-library-essential", fileId + ".json");

        internal static Workflow LibraryWorkflow(string fileId) =>
            WorkflowSerializer.Deserialize(File.ReadAllText(LibraryFile(fileId)), null, "pt-library-essential", fileId);

        /// <summary>A loopback port nothing listens on.</summary>
        internal static int ClosedPort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>The steps EndpointManager.RenderToActiveEndpoint takes after its readiness check.</summary>
        internal static async Task<(Job job, Snapshot snapshot, List<JobStatus> statuses)> RunJob(EndpointBase endpoint, Workflow workflow, int seed)
        {
            var snapshot = SnapshotManager.Instance.GetPackageForRender().Snapshot;
            var job = new Job(endpoint, workflow, snapshot, seed);
            var statuses = new List<JobStatus>();
            job.OnStatusChanged += j => statuses.Add(j.Status);
            job.Timings.RecordSnapshotCreated(DateTime.Now, snapshot.Metadata?.Timings);
            EndpointManager.Instance.AddJob(job);
            try
            {
                var (prepared, payload) = await endpoint.PrepareEndpointPayload(snapshot, workflow, seed);
                if (!prepared.Success) { job.SetStatus(JobStatus.Failed, prepared.ErrorMessage); return (job, snapshot, statuses); }
                job.SetStatus(JobStatus.Sent, "Payload prepared");
                job.Timings.RecordPayloadPrepared(DateTime.Now);
                var (initialized, taskId) = await endpoint.InitializeEndpointTask(payload);
                if (!initialized.Success) { job.SetStatus(JobStatus.Failed, initialized.ErrorMessage); return (job, snapshot, statuses); }
                job.SetStatus(JobStatus.Sent, "Sent to endpoint and assigned id: '" + taskId + "'");
                job.Timings.RecordTaskInitialized(DateTime.Now);
                var (completed, retrieveId) = await endpoint.AwaitEndpointTaskCompletion(taskId, job);
                if (!completed.Success) { job.SetStatus(JobStatus.Failed, completed.ErrorMessage); return (job, snapshot, statuses); }
                job.SetStatus(JobStatus.Complete, "Completed on endpoint");
                job.Timings.RecordCompleted(DateTime.Now);
                var fetched = await endpoint.RetrieveEndpointTaskResult(retrieveId);
                if (!fetched.Success) { job.SetStatus(JobStatus.Failed, fetched.ErrorMessage); return (job, snapshot, statuses); }
                job.SetStatus(JobStatus.Resolved, "Fetched results");
                job.Timings.RecordResultsRetrieved(DateTime.Now);
                foreach (SKBitmap img in fetched.Images)
                    EndpointManager.Instance.ReportRenderResult(img, snapshot, workflow, seed, job.Timings, job.Environmental);
                job.Timings.RecordResultsSaved(DateTime.Now);
                return (job, snapshot, statuses);
            }
            finally
            {
                EndpointManager.Instance.RemoveJob(job);
            }
        }

        [Fact]
        public async Task RenderOnTheLocalServerSavesThePngWithItsMetadata()
        {
            var previous = WorkflowManager.Instance.CurrentWorkflow?.UniqueId;
            try
            {
                Assert.True(WorkflowManager.Instance.LoadWorkflowSchemeFromJSONFile(LibraryFile("sdxl_depth_render")).Success);
                var endpoint = new EndpointComfyLocal { UrlPort = _host.Services.Port };
                Assert.True(await endpoint.Ping());
                Assert.True(endpoint.IsConnectionHealthy);
                var workflow = WorkflowManager.Instance.CurrentWorkflow;
                int seed = PromptManager.Instance.Seed;

                var (job, snapshot, statuses) = await RunJob(endpoint, workflow, seed);

                Assert.Equal(JobStatus.Resolved, job.Status);
                Assert.Contains(JobStatus.Running, statuses);
                Assert.All(new[] { job.Timings.PayloadPreparedAt, job.Timings.TaskInitializedAt, job.Timings.RunningAt,
                    job.Timings.CompletedAt, job.Timings.ResultsRetrievedAt, job.Timings.ResultsSavedAt }, t => Assert.NotNull(t));
                // The server got the workflow with the seed and the folder of the exported snapshot.
                var posted = _host.Services.State.Received("/prompt").Last(r => r.Method == "POST").Body["prompt"];
                Assert.Equal(seed.ToString(), posted["9"]["inputs"]["seed"].ToString());
                Assert.True(File.Exists(Path.Combine(posted["1"]["inputs"]["snapshot_path"].ToString(), "snapshot.json")));

                var file = ResultManager.Instance.FileRegistry[0];
                Assert.Equal(ResultManager.Instance.ResultPath, Path.GetDirectoryName(file));
                var result = RenderResult.FromFilePath(file);
                Assert.True(await result.LoadMetadataFromPath());
                Assert.Equal(workflow.UniqueId, result.Workflow.UniqueId);
                Assert.Equal(seed, result.Seed);
                Assert.Equal(snapshot.GetRegionalGuidanceTextPrompts(), result.Snapshot.GetRegionalGuidanceTextPrompts());
                Assert.Equal(snapshot.ScenePrompt, result.Snapshot.ScenePrompt);
                Assert.Equal(1024, result.Img.Width);
            }
            finally
            {
                WorkflowManager.Instance.SetCurrentWorkflow(previous);
            }
        }

        [Fact]
        public async Task ServerDownAndARejectedPromptFailTheJobWithTheirMessage()
        {
            int closed = ClosedPort();
            var down = new EndpointComfyLocal { UrlPort = closed };
            Assert.False(await down.Ping());
            Assert.False(down.IsConnectionHealthy);
            var (job, _, _) = await RunJob(down, LibraryWorkflow("sdxl_depth_render"), 7);
            Assert.Equal(JobStatus.Failed, job.Status);
            Assert.Equal("Server is not running at the specified address and port: http://127.0.0.1:" + closed, job.StatusMessage);

            // The stand-in has none of the Flux models this workflow loads.
            (job, _, _) = await RunJob(new EndpointComfyLocal { UrlPort = _host.Services.Port }, LibraryWorkflow("flux_depth_render"), 7);
            Assert.Equal(JobStatus.Failed, job.Status);
            Assert.StartsWith("Comfy refused this workflow with the message 'Prompt outputs failed validation: UNETLoader #2: Value not in list", job.StatusMessage);
        }

        [Fact]
        public async Task WorkflowCompatibilityFollowsTheServersAffordances()
        {
            var endpoint = new EndpointComfyLocal { UrlPort = _host.Services.Port };
            Assert.True(await endpoint.FetchAffordances());
            Assert.True((await endpoint.ProvidesRequiredAffordances(LibraryWorkflow("sdxl_depth_render"))).present);
            Assert.True((await endpoint.ProvidesRequiredAffordances(LibraryWorkflow("sd15_edge_sketch"))).present);
            var (present, message) = await endpoint.ProvidesRequiredAffordances(LibraryWorkflow("flux_depth_render"));
            Assert.False(present);
            Assert.Equal("The Workflow requirement 'diffusion_models' is not supported by this server.", message);
        }
    }
}
