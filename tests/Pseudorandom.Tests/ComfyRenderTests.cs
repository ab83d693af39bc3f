/*
 * Provides helpers that other test classes share: choosing a library workflow, choosing an
 * endpoint through its command, finding a free loopback port and running a render until it ends.
 * Each helper polls until the background connection check or job is done. The helpers that switch
 * endpoints wait before and after each switch, so checks never overlap. The two tests render on
 * the local endpoint against the fixture's loopback server. One checks the posted prompt and the
 * saved PNG's metadata. The other checks the failure messages when the server is down and when the
 * workflow needs models the server lacks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Rhino.Commands;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class ComfyRenderTests
    {
        private readonly HostFixture _host;
        public ComfyRenderTests(HostFixture host) { _host = host; }

        /// <summary>
        /// The path is built under the test binaries' folder. For example, "sdxl_depth_render"
        /// gives &lt;base&gt;/library/Pridefen/pt-library-essential/sdxl_depth_render.json.
        /// </summary>
        internal static string LibraryFile(string fileId) => Path.Combine(AppContext.BaseDirectory, "library", "Pridefen", "pt-library-essential", fileId + ".json");

        /// <summary>Makes the downloaded library's workflow current; returns it.</summary>
        internal static Workflow UseWorkflow(string fileId)
        {
            // A workflow id is the library id, a dot and the file id, for example
            // "pt-library-essential.sdxl_depth_render".
            WorkflowManager.Instance.SetCurrentWorkflow("pt-library-essential." + fileId);
            return WorkflowManager.Instance.CurrentWorkflow;
        }

        /// <summary>A loopback port nothing listens on.</summary>
        internal static int ClosedPort()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener releases it, so nothing
            // listens there unless another process binds it in the meantime.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Waits until the connection check of the active endpoint (one at a time) is done.</summary>
        internal static void Settled() =>
            Assert.True(HostFixture.Until(() => EndpointManager.Instance.HealthOfServer.Status != ServerHealth.HealthStatus.LOADING));

        /// <summary>Chooses the endpoint with PseudorandomSetEndpoint and waits for its connection check.</summary>
        internal static void UseEndpoint(string option)
        {
            // This first wait lets any check from an earlier switch finish, so the status read
            // after the command belongs to the new endpoint.
            Settled();
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomSetEndpoint", option).result);
            Settled();
        }

        /// <summary>The local endpoint, at this port through PseudorandomSetLocalServerPort.</summary>
        internal static void UseLocalServer(int port)
        {
            UseEndpoint("Local_GPU");
            // The port is applied after the local endpoint is active, and its connection check is
            // then waited for.
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomSetLocalServerPort", port.ToString()).result);
            Settled();
        }

        /// <summary>Runs PseudorandomRender as a user does; waits for its job to fail or save its results.</summary>
        internal static Job Render()
        {
            // The list of jobs taken before the command marks the new job as the only one not in
            // it. Single fails if the command started no job or more than one.
            var before = EndpointManager.Instance.ActiveJobs.ToList();
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomRender").result);
            var job = EndpointManager.Instance.ActiveJobs.ToList().Single(j => !before.Contains(j));
            // The render gets a longer bound (60 seconds) than the default 30. A non-null
            // ResultsSavedAt marks the end of the success path.
            Assert.True(HostFixture.Until(() => job.Status == JobStatus.Failed || job.Timings.ResultsSavedAt != null, 60));
            return job;
        }

        [Fact]
        public async Task RenderOnTheLocalServerSavesThePngWithItsMetadata()
        {
            UseLocalServer(_host.Services.Port);
            var workflow = UseWorkflow("sdxl_depth_render");
            int seed = PromptManager.Instance.Seed;
            // The backslash in the extra text checks that the value reaches the posted JSON
            // unaltered. It is cleared right after the render so other tests see empty text.
            workflow.SetVariableValue("__PR_EXTRA_TEXT__", @"ink\wash");

            var job = Render();
            workflow.SetVariableValue("__PR_EXTRA_TEXT__", "");

            Assert.Equal(JobStatus.Resolved, job.Status);
            Assert.Equal("Local GPU", job.Endpoint.Name);
            Assert.All(new[] { job.Timings.PayloadPreparedAt, job.Timings.TaskInitializedAt, job.Timings.RunningAt,
                job.Timings.CompletedAt, job.Timings.ResultsRetrievedAt }, t => Assert.NotNull(t));
            // The server got the workflow with the seed and the folder of the exported snapshot.
            var posted = _host.Services.State.Received("/prompt").Last(r => r.Method == "POST").Body["prompt"];
            // "9", "3" and "1" are node ids in the posted prompt. The seed is compared as text
            // because the JSON node's value is printed.
            Assert.Equal(seed.ToString(), posted["9"]["inputs"]["seed"].ToString());
            Assert.Equal(@"ink\wash", posted["3"]["inputs"]["extra_text"].ToString());
            // On the local endpoint, snapshot_path is a folder on this machine that holds the
            // exported snapshot.json.
            Assert.True(File.Exists(Path.Combine(posted["1"]["inputs"]["snapshot_path"].ToString(), "snapshot.json")));

            var file = ResultManager.Instance.FileRegistry[0];
            Assert.Equal(ResultManager.Instance.ResultPath, Path.GetDirectoryName(file));
            // The saved PNG is read back from its path, and its metadata must give back the
            // workflow, seed and snapshot prompts used.
            var result = RenderResult.FromFilePath(file);
            Assert.True(await result.LoadMetadataFromPath());
            var snapshot = SnapshotManager.Instance.CurrentSnapshot;
            Assert.Equal(workflow.UniqueId, result.Workflow.UniqueId);
            Assert.Equal(seed, result.Seed);
            Assert.Equal(snapshot.GetRegionalGuidanceTextPrompts(), result.Snapshot.GetRegionalGuidanceTextPrompts());
            Assert.Equal(snapshot.ScenePrompt, result.Snapshot.ScenePrompt);
            Assert.Equal(1024, result.Img.Width);
        }

        [Fact]
        public void ServerDownFailsTheRenderAndAWorkflowBeyondTheServersAffordancesIsIncompatible()
        {
            var manager = EndpointManager.Instance;
            // The previous workflow id, which may be null, is kept so that finally can make it
            // current again.
            var previous = WorkflowManager.Instance.CurrentWorkflow?.UniqueId;
            try
            {
                int closed = ClosedPort();
                UseLocalServer(closed);
                Assert.Equal(ServerHealth.HealthStatus.OFFLINE, manager.HealthOfServer.Status);
                UseWorkflow("sdxl_depth_render");
                var job = Render();
                Assert.Equal(JobStatus.Failed, job.Status);
                Assert.Equal("Server is not running at the specified address and port: http://127.0.0.1:" + closed, job.StatusMessage);

                UseLocalServer(_host.Services.Port);
                // Waiting for COMPATIBLE on the working server first ensures that the INCOMPATIBLE
                // status below comes from the workflow change and not from a status left over from
                // the closed port.
                Assert.True(HostFixture.Until(() => manager.HealthOfWorkflow.Status == WorkflowHealth.HealthStatus.COMPATIBLE));
                // The stand-in has none of the Flux models this workflow loads.
                UseWorkflow("flux_depth_render");
                Assert.True(HostFixture.Until(() => manager.HealthOfWorkflow.Status == WorkflowHealth.HealthStatus.INCOMPATIBLE));
                Assert.Equal("The Workflow requirement 'diffusion_models' is not supported by this server.", manager.HealthOfWorkflow.Message);
                // A render is still submitted while the workflow is incompatible. The failure then
                // carries the server's validation message.
                job = Render();
                Assert.Equal(JobStatus.Failed, job.Status);
                Assert.StartsWith("Comfy refused this workflow with the message 'Prompt outputs failed validation: UNETLoader #2: Value not in list", job.StatusMessage);
            }
            finally
            {
                WorkflowManager.Instance.SetCurrentWorkflow(previous);
            }
        }
    }
}
