/*
 * Serializes a spatial package to JSON and saves it to a file, following the call order of the
 * base endpoint exporter. PrepareEndpointPayload wraps the JSON in a StringContent, and
 * InitializeEndpointTask writes that text to PackageExportPath. AwaitEndpointTaskCompletion then
 * moves the job through Queued and Running with fixed delays. RetrieveEndpointTaskResult and Ping
 * report success without further work.
 */
using Microsoft.Extensions.Logging;
using Pseudorandom.Common;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.SpatialPackageManagement;
using Pseudorandom.Common.WorkflowManagement;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
    public class EndpointComfyPackageExporter : EndpointBasePackageExporter
    {
        public override Guid ID { get; } = new Guid("E8C6169B-F6F0-431D-AB13-17109F3D53B4");
        public override string Name { get; } = "Package Export";
        public override string Description { get; } = "Exports a spatial package to a given directory.";

        /// <summary>
        /// Every export is written to this same base name plus ".json", so each new export replaces
        /// the previous file.
        /// </summary>
        private string packageFilename = "pseudorandom_spatial_package";

        public EndpointComfyPackageExporter()
        {
            // The logger is built from the logger factory held by the CentralManager singleton.
            _log = Microsoft.Extensions.Logging.LoggerFactoryExtensions.CreateLogger<EndpointComfyPackageExporter>(BaseManagerSingleton<CentralManager>.Instance.loggerFactory);
        }


        /// <summary>
        /// The workflow and seed are not used, because the payload is only the serialized package.
        /// </summary>
        public override async Task<(EndpointResponse, StringContent endpointPayload)> PrepareEndpointPayload(SpatialPackage spatialPackage, Workflow workflow, int seed)
        {
            _log.LogTrace("PrepareEndpointPayload initiated.");

            var spatialPackageJson = SpatialPackageSerializer.Serialize(spatialPackage);

            return (EndpointResponse.SuccessResponse("Payload prepared"), new StringContent(spatialPackageJson));
        }

        public override async Task<(EndpointResponse, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload)
        {
            _log.LogTrace("InitializeEndpointTask initiated.");

            // The same path is rebuilt in AwaitEndpointTaskCompletion, which only reports it in
            // the job status.
            string savePathJson = Path.Combine(PackageExportPath, packageFilename + ".json");

            try
            {
                var body = await endpointPayload.ReadAsStringAsync();
                // File.WriteAllText creates or overwrites the file, and any exception it throws is
                // caught below and returned as a failure response instead.
                File.WriteAllText(savePathJson, body);
                // The task id is empty because the save has already finished by this point.
                return (EndpointResponse.SuccessResponse("Package saved to " + savePathJson), string.Empty);
            }
            catch (Exception e)
            {
                return (EndpointResponse.FailureResponse("Failed to save package: " + e.Message), string.Empty);
            }
        }

        public override async Task<(EndpointResponse, string endpointRetrieveId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
        {
            _log.LogTrace("AwaitEndpointTaskCompletion initiated.");

            // Queued and then Running are set with pauses in between, so the job shows progress
            // even though no file work happens here.
            job.SetStatus(JobStatus.Queued, "Package is in the queue");
            await Task.Delay(500);

            string savePathJson = Path.Combine(PackageExportPath, packageFilename + ".json");

            job.SetStatus(JobStatus.Running, "Package is being saved to " + savePathJson);
            await Task.Delay(1000);

            // The incoming task id, which is empty after InitializeEndpointTask, is passed on as
            // the retrieve id.
            return (EndpointResponse.SuccessResponse("Package has been saved."), endpointTaskId);
        }

        public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
        {
            _log.LogTrace("RetrieveEndpointTaskResult initiated.");

            await Task.Delay(1);


            return EndpointResponse.SuccessResponse("Rendering to package complete.");
        }

        internal override async Task<bool> Ping()
        {
            // The ping time is recorded before returning true, so this endpoint always reports
            // itself as reachable.
            lastSuccessfulPingTime = DateTime.Now;

            await Task.Delay(1);

            return true;
        }
    }
}
