/*
 * Exports a snapshot as a JSON file while following the same call sequence as the other endpoints.
 * PrepareEndpointPayload serializes the snapshot into a StringContent, and InitializeEndpointTask
 * writes that text to pseudorandom_snapshot.json under PackageExportPath. The later steps only
 * move the job through Queued and Running and then report success. Every export uses the same file
 * name, so each one overwrites the previous file, and no task id or images are produced.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using System.Net.Http;

namespace Pseudorandom.Common.EndpointManagement.PackageExport
{
    public class EndpointComfyPackageExporter : EndpointBasePackageExporter
    {
        public override Guid ID { get; } = new Guid("E8C6169B-F6F0-431D-AB13-17109F3D53B4");
        public override string Name { get; } = "Export to ComfyUI";
        public override string Description { get; } = "Exports a snapshot to a given directory.";

        /// <summary>
        /// ".json" is appended separately in InitializeEndpointTask and
        /// AwaitEndpointTaskCompletion, which must build the same path.
        /// </summary>
        private string packageFilename = "pseudorandom_snapshot";

        public EndpointComfyPackageExporter()
        {
            _log = CentralManagement.CentralManager.Instance.loggerFactory.CreateLogger<EndpointComfyPackageExporter>();
        }

        public override async Task<(EndpointResponse response, StringContent content)> PrepareEndpointPayload(Snapshot snapshot, Workflow? workflow, int seed)
        {
            _log.LogTrace("PrepareEndpointPayload initiated.");
            string snapshotJson = SnapshotSerializer.Serialize(snapshot);
            // The workflow and seed are ignored, so the package holds only the serialized
            // snapshot.
            return (EndpointResponse.SuccessResponse("Payload prepared"), new StringContent(snapshotJson));
        }

        public override async Task<(EndpointResponse response, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload)
        {
            _log.LogTrace("InitializeEndpointTask initiated.");

            string savePathJson = Path.Combine(PackageExportPath, packageFilename + ".json");

            try
            {
                string snapshotJson = await endpointPayload.ReadAsStringAsync();
                // Overwrites any existing file; I/O failures such as a missing directory or denied
                // access are returned as a failure response instead of being thrown.
                File.WriteAllText(savePathJson, snapshotJson);
                return (EndpointResponse.SuccessResponse("Package saved to " + savePathJson), "");
            }
            catch (Exception ex)
            {
                return (EndpointResponse.FailureResponse("Failed to save package: " + ex.Message), "");
            }
        }

        public override async Task<(EndpointResponse response, string endpointTaskId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
        {
            // The file was already written during InitializeEndpointTask, so these fixed delays
            // (500 ms, then 1000 ms) only step the job's status.
            job.SetStatus(JobStatus.Queued, "Package is in the queue");

            await Task.Delay(500);

            string savePath = Path.Combine(PackageExportPath, packageFilename + ".json");
            job.SetStatus(JobStatus.Running, "Package is being saved to " + savePath);

            await Task.Delay(1000);

            return (EndpointResponse.SuccessResponse("Package has been saved."), endpointTaskId);
        }

        public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
        {
            await Task.Delay(1);
            // The result carries a message only; no images are attached.
            return EndpointResponse.SuccessResponse("Rendering to package complete.");
        }

        public override async Task<bool> Ping()
        {
            // Ping to local filesystem always succeeds.
            lastSuccessfulPingTime = DateTime.Now;
            // Records a successful ping without touching the filesystem.
            await Task.Delay(1);
            return true;
        }
    }
}
