/*
 * Sends render jobs to a remote HTTP service and brings back the finished image. Each step uses
 * the previous step's output. PrepareEndpointPayload serializes the spatial package, uploads it
 * with a PUT and packs the workflow, seed, package URL and license info into one JSON body.
 * InitializeEndpointTask posts that body and returns the task id from the reply.
 * AwaitEndpointTaskCompletion polls the status path, updating the Job, until it gets a result URL,
 * which RetrieveEndpointTaskResult downloads and decodes into an SKBitmap. Calls to the service
 * share one static HttpClient and carry an X-Signature header holding a hex HMAC-SHA256 keyed by
 * the secret read at construction.
 */
using Calleria.Common.SpatialPackageManagement;
using Calleria.Common.WorkflowManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Rhino;
using System.Linq;
using System.Diagnostics;
using System.Threading;

namespace Calleria.Common.EndpointManagement
{
    public class EndpointCalleriaCloudEngine : EndpointBase
    {
        static string baseUrlAPI = "https://cloudengine.example/";
        /// <summary>
        /// Each request path is appended to the base URL and also signed on its own. A status check
        /// therefore signs the path plus "/" plus the task id, not the full URL.
        /// </summary>
        static string pingReqPath = "/ping";
        static string initializeReqPath = "/initialize";

        static string statusUrlReqPath = "/status";
        static string spatialPackageBucketBaseUrl = "https://spatial-package-bucket.example/";

        /// <summary>
        /// HMAC key for every signed request, copied once from CentralManager in the constructor. A
        /// later change to IntraAPISecretKey is not seen by an existing instance.
        /// </summary>
        private string _intra_api_secret_key;

        /// <summary>
        /// Has no initializer, so it is always false for this endpoint.
        /// </summary>
        public override bool AffordsNullWorkflows { get; }
        public override bool AffordsAllWorkflows { get; } = true;

        public override Guid ID { get; } = new Guid("093025F9-BF25-46EB-8413-DCF4A64997CB");
        public override string Name { get; } = "Calleria Cloud";
        public override string Description { get; } = "Renders on the Calleria servers in the cloud.";

        public EndpointCalleriaCloudEngine(CentralManager _centralManager)
        {
            _intra_api_secret_key = _centralManager.IntraAPISecretKey;
        }




        /// <summary>
        /// Sends a GET whose signature covers only the ping path. On success it records the time. A
        /// non-success status or any exception instead flags that a ping is needed at the next
        /// render and returns false, so this method does not throw.
        /// </summary>
        internal override async Task<bool> Ping()
        {
            try
            {
                // Generate HMAC signature and headers
                var signature = GenerateHmacSignature(pingReqPath, _intra_api_secret_key);
                var headers = new Dictionary<string, string>
                {
                    { "X-Signature", signature }
                };

                // Construct the full URL
                var pingUrl = $"{baseUrlAPI}{pingReqPath}";
                using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, pingUrl))
                {
                    // Add the signature header
                    foreach (var header in headers)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }

                    // Send the request
                    var response = await client.SendAsync(requestMessage);

                    // Check response status
                    if (response.IsSuccessStatusCode)
                    {
                        // Local time is stored in the base field that tracks the last good ping.
                        lastSuccessfulPingTime = DateTime.Now;
                        return true;
                    }
                    else
                    {
                        RequirePingAtNextRender();
                        return false;
                    }
                }
            }
            catch (Exception ex)
            {
                RequirePingAtNextRender();
                return false;
            }
        }






        /// <summary>
        /// Checks if the endpoint can provide the referenced node types in the workflow.
        /// This method does not check if we can provide the specific parameter values in the generationparameters.
        /// </summary>
        public override Task<(bool affordsModel, string message)> ProvidesRequiredAffordances(Workflow workflow)
        {
            // Always reports success, so every workflow passes this check whatever nodes it
            // references.
            return Task.FromResult((true, "Check not implemented"));
        }





        /// <summary>
        /// Creates a JSON file in the S3 bucket with the given content and returns the URL of the created file.
        /// </summary>
        static async Task<string> CreateJSONFileInS3Bucket(string jsonContent)
        {
            // Generate a unique filename (e.g., using GUID)
            string fileName = $"{Guid.NewGuid()}.json";
            // The file name is a fresh GUID, so each upload makes a new object and earlier
            // packages are not overwritten. Because the base ends with a separator, Combine adds
            // none before the name.
            string fullPath = System.IO.Path.Combine(spatialPackageBucketBaseUrl, fileName);

            // Create an HttpClient instance
            var httpClient = new HttpClient();

            // Set the content of the JSON file
            var content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // Perform a PUT request to create the JSON file in the bucket
            var response = await httpClient.PutAsync(fullPath, content);

            // Check if the request was successful
            if (response.IsSuccessStatusCode)
            {
                return fullPath;
            }
            else
            {
                // Null is the failure signal that PrepareEndpointPayload checks for.
                return null;
            }
        }




        public override async Task<(EndpointResponse responsResult, StringContent endpointPayload)> PrepareEndpointPayload(SpatialPackage spatialPackage, Workflow workflow, int seed, CentralManager CentralMgnr)
        {
            var spatialPackageSerialized = SpatialPackageSerializer.Serialize(spatialPackage);
            // The upload must happen before the workflow is converted, because the URL it returns
            // is passed into ToWorkflowJsonString below.
            var spatialPackageUrl = await CreateJSONFileInS3Bucket(spatialPackageSerialized);
            if (spatialPackageUrl == null)
            {
                return (EndpointResponse.FailureResponse("Failed to upload spatial package."), null);
            }
            // The seed is passed both into this generated workflow and as a separate payload
            // field.
            var comfyWorkflow = workflow.ToWorkflowJsonString(spatialPackageUrl, seed);

            // The workflow is sent twice: once in its own serialized form and once as the
            // generated workflow string above.
            var calleriaWorkflowSerialized = WorkflowSerializer.Serialize(workflow);

            // The license check runs after the upload, so a missing license still leaves an
            // uploaded package file behind.
            var licenseInfo = CentralMgnr.LicenseInfo;
            if(licenseInfo == null)
            {
                var response = EndpointResponse.FailureResponse("Failed to get license information.");
                return (response, null);
            }

            // These key names form the body the service reads. The generated workflow is stored as
            // a JSON string value, not as a nested object.
            var payloadObj = new JObject()
            {
                ["calleria_workflow"] = calleriaWorkflowSerialized,
                ["comfy_workflow"] = comfyWorkflow,
                ["spatial_package_url"] = spatialPackageUrl,
                ["seed"] = seed,
                ["license_lease"] = licenseInfo
            };

            // The body is rendered compactly. InitializeEndpointTask signs this exact string, so
            // it must be sent without being re-serialized.
            var endpointPayload = new StringContent(payloadObj.ToString(Newtonsoft.Json.Formatting.None), System.Text.Encoding.UTF8, "application/json");

            return (EndpointResponse.SuccessResponse("Payload prepared"), endpointPayload);
        }


        /// <summary>
        /// This function initiates an endpoint task and returns a unique identifier for that task.
        /// </summary>
        public override async Task<(EndpointResponse responsResult, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload, CentralManager CentralMgnr)
        {
            try
            {
                // Convert the payload ONLY ONCE and store its string representation
                string payloadString = await endpointPayload.ReadAsStringAsync();

                // Generate HMAC signature using the string representation
                var signature = GenerateHmacSignature(payloadString, _intra_api_secret_key);
                var headers = new Dictionary<string, string>
                {
                    { "X-Signature", signature }
                };

                // Construct the request URL
                var requestUrl = $"{baseUrlAPI}{initializeReqPath}";

                using (var requestMessage = new HttpRequestMessage(HttpMethod.Post, requestUrl))
                {
                    // Add the signature header
                    foreach (var header in headers)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }

                    // Set content type header
                    endpointPayload.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");

                    // Attach payload containing license details
                    requestMessage.Content = endpointPayload;

                    // Send the request
                    var response = await client.SendAsync(requestMessage);

                    // Check response status
                    if (response.IsSuccessStatusCode)
                    {
                        // The task id comes from the "id" field of the reply. If the field is
                        // absent, id is null but the result is still reported as a success.
                        var id = JObject.Parse(await response.Content.ReadAsStringAsync())["id"]?.ToString();
                        return (EndpointResponse.SuccessResponse("Task initialized successfully."), id);
                    }
                    else
                    {
                        // Any non-success reply also forces a ping before the next render.
                        RequirePingAtNextRender();
                        string responseContent = string.Empty;
                        EndpointResponse responseObject = null;

                        // Only the "description" field is shown to the user. If the error body is
                        // not valid JSON, the inner catch falls back to a generic message.
                        try
                        {
                            // Parse only the 'description' field and discard 'traceback'
                            responseContent = JObject.Parse(await response.Content.ReadAsStringAsync())["description"]?.ToString() ?? "Unknown error occurred.";
                            responseObject = EndpointResponse.FailureResponse($"Failed to initialize task. Endpoint responded: '{responseContent}'");
                            return (responseObject, string.Empty);
                        }
                        catch (Exception ex)
                        {
                            return (EndpointResponse.FailureResponse("Failed to initialize task."), string.Empty);
                        }
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Handle HTTP request-specific errors
                System.Net.Sockets.SocketException socketEx = httpEx.InnerException as System.Net.Sockets.SocketException;

                if (socketEx != null)
                {
                    // For example, a refused connection reports that no server runs at the base
                    // address, and a DNS failure reports that the host name could not be resolved.
                    switch (socketEx.SocketErrorCode)
                    {
                        case System.Net.Sockets.SocketError.ConnectionRefused:
                            return (EndpointResponse.FailureResponse($"Server is not running at the specified address and port: {baseUrlAPI}"), string.Empty);
                        case System.Net.Sockets.SocketError.TimedOut:
                            return (EndpointResponse.FailureResponse($"Server request timed out. It may not be running at the specified address and port: {baseUrlAPI}"), string.Empty);
                        case System.Net.Sockets.SocketError.HostNotFound:
                            return (EndpointResponse.FailureResponse($"Could not connect to server. The host name could not be resolved: {baseUrlAPI}"), string.Empty);
                        default:
                            return (EndpointResponse.FailureResponse($"Could not connect to server. Socket exception occurred: {socketEx.Message}"), string.Empty);
                    }
                }
                else
                {
                    return (EndpointResponse.FailureResponse($"HTTP request failed: {httpEx.Message}"), string.Empty);
                }
            }
            catch (Exception ex)
            {
                // Catch any other unexpected exceptions (this should ideally not be used)
                return (EndpointResponse.FailureResponse($"An unexpected error occurred in InitializeEndpointTask: {ex.Message}"), string.Empty);
            }
        }



        /// <summary>
        /// Together these set a 3 s pause between polls and a 360 000 ms (6 minute) limit. The
        /// elapsed time is checked before each request, so there are at most about 120 polls, fewer
        /// if requests are slow.
        /// </summary>
        static readonly int awaitTaskCompletionUpdateDelay = 3000;
        static readonly int awaitTaskCompletionTimeout = 360000;


        /// <summary>
        /// This function monitors the endpoint task and returns the endpointRetrieveId.
        /// </summary>
        public override async Task<(EndpointResponse responsResult, string endpointRetrieveId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job, CentralManager CentralMgnr)
        {
            var url = $"{baseUrlAPI}{statusUrlReqPath}/{endpointTaskId}";

            // The signature is computed once and reused on every poll, since the signed path does
            // not change while waiting.
            var signature = GenerateHmacSignature((statusUrlReqPath + "/" + endpointTaskId), _intra_api_secret_key);
            var headers = new Dictionary<string, string>
            {
                { "X-Signature", signature }
            };

            var stopwatch = Stopwatch.StartNew();

            try
            {
                // Only IN_QUEUE and IN_PROGRESS break out of the switch and reach the delay. Every
                // other outcome returns from inside the loop.
                while (stopwatch.ElapsedMilliseconds < awaitTaskCompletionTimeout)
                {
                    using (var requestMessage = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        // Add the signature header
                        foreach (var header in headers)
                        {
                            requestMessage.Headers.Add(header.Key, header.Value);
                        }
                        var response = await client.SendAsync(requestMessage);
                        // A non-2xx status throws here and is caught by the outer catch, so a
                        // single HTTP error ends the wait instead of retrying.
                        response.EnsureSuccessStatusCode();

                        var jsonResponse = JObject.Parse(await response.Content.ReadAsStringAsync());

                        // Check for 'error' key
                        if (jsonResponse.TryGetValue("error", out var error))
                        {
                            return (EndpointResponse.FailureResponse($"Endpoint reported an error: {error}"), endpointTaskId);
                        }

                        // A missing status gives null, which reaches the default branch with an
                        // empty status in the message.
                        var status = jsonResponse["status"]?.ToString();

                        switch (status)
                        {
                            case "IN_QUEUE":
                                job.SetStatus(JobStatus.Queued, "Task is in the queue.");
                                break;

                            case "IN_PROGRESS":
                                job.SetStatus(JobStatus.Running, "Task is being processed.");
                                break;

                            case "COMPLETED":
                                job.SetStatus(JobStatus.Complete, "Task has been completed.");
                                // The result URL must be an absolute, well-formed URI. It is
                                // returned as the id that RetrieveEndpointTaskResult later
                                // downloads.
                                if (jsonResponse.TryGetValue("result_url", out var resultUrl) &&
                                    Uri.IsWellFormedUriString(resultUrl.ToString(), UriKind.Absolute))
                                {
                                    string imageUrl = resultUrl.ToString();
                                    return (EndpointResponse.SuccessResponse("Task completed."), imageUrl);
                                }
                                else
                                {
                                    // The job has already been marked Complete even though this
                                    // path returns a failure. On failure paths the second value is
                                    // the original task id, not a URL.
                                    return (EndpointResponse.FailureResponse("Task completed, but result URL is missing or invalid."), endpointTaskId);
                                }

                            case "FAILED":
                                job.SetStatus(JobStatus.Failed, "Task failed during processing.");
                                return (EndpointResponse.FailureResponse("Task failed."), endpointTaskId);

                            case "CANCELLED":
                                job.SetStatus(JobStatus.Cancelled, "Task was cancelled.");
                                return (EndpointResponse.FailureResponse("Task was cancelled."), endpointTaskId);

                            case "TIMED_OUT":
                                job.SetStatus(JobStatus.Failed, "Task timed out on endpoint.");
                                return (EndpointResponse.FailureResponse("Task timed out on endpoint."), endpointTaskId);

                            // Any unrecognized status ends polling at once, without changing the
                            // job's status.
                            default:
                                return (EndpointResponse.FailureResponse("Unknown job status: " + status), endpointTaskId);
                        }
                    }
                    await Task.Delay(awaitTaskCompletionUpdateDelay);
                }
                return (EndpointResponse.FailureResponse("Timeout waiting for endpoint task completion."), endpointTaskId);
            }
            catch (Exception ex)
            {
                return (EndpointResponse.FailureResponse($"An unexpected error occurred in AwaitEndpointTaskCompletion with 'id' {endpointTaskId}: {ex.Message}"), endpointTaskId);
            }
        }



        /// <summary>
        /// Initialized once for the class and shared by the ping, initialize and status calls. The
        /// bucket upload and the image download each create their own client.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();




        /// <summary>
        /// This function retrieves the actual endpoint task result.
        /// </summary>
        public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId, CentralManager CentralMgnr)
        {
            try
            {
                // Expects the absolute URL produced by AwaitEndpointTaskCompletion. A task id
                // passed on a failure path is rejected here.
                if (!Uri.IsWellFormedUriString(endpointRetrieveId, UriKind.Absolute))
                {
                    return EndpointResponse.FailureResponse($"The provided endpointRetrieveId is not a valid URL: {endpointRetrieveId}");
                }

                // Returns null for a non-success status or bytes that cannot be decoded. It throws
                // on transport errors, which the catches below turn into failure responses.
                var bitmap = await DownloadImageAsync(endpointRetrieveId);

                if (bitmap == null)
                {
                    return EndpointResponse.FailureResponse("Failed to retrieve and convert the image.");
                }

                var successResponse = EndpointResponse.SuccessResponse("Successfully retrieved the workflow result.");
                // The result always holds exactly one image.
                successResponse.Images = new List<SKBitmap> { bitmap };

                return successResponse;
            }
            catch (HttpRequestException ex)
            {
                return EndpointResponse.FailureResponse($"HTTP error occurred: {ex.Message}");
            }
            catch (Exception ex)
            {
                return EndpointResponse.FailureResponse($"An unexpected error occurred in RetrieveEndpointTaskResult with 'endpointRetrieveId' {endpointRetrieveId}: {ex.Message}");
            }
        }




        /// <summary>
        /// Performs an unsigned GET with a new client per call. Failures are logged to the Rhino
        /// command line before returning null or rethrowing.
        /// </summary>
        private async Task<SKBitmap> DownloadImageAsync(string imageUrl)
        {
            try
            {
                using (HttpClient httpClient = new HttpClient())
                {
                    var response = await httpClient.GetAsync(imageUrl);

                    if (!response.IsSuccessStatusCode)
                    {
                        RhinoApp.WriteLine($"Failed to download image from {imageUrl}. Status code: {response.StatusCode}");
                        return null;
                    }

                    // The whole response is buffered in memory before decoding.
                    byte[] imageData = await response.Content.ReadAsByteArrayAsync();

                    using (var stream = new MemoryStream(imageData))
                    {
                        // Convert the downloaded image data to an SKBitmap
                        SKBitmap bitmap = SKBitmap.Decode(stream);

                        if (bitmap == null)
                        {
                            RhinoApp.WriteLine($"Failed to convert downloaded image to SKBitmap from {imageUrl}.");
                            return null;
                        }

                        return bitmap;
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                RhinoApp.WriteLine($"HTTP error while downloading image from {imageUrl}: {httpEx.Message}");
                // Rethrowing lets RetrieveEndpointTaskResult report the HTTP error in its own
                // failure message.
                throw; // Rethrow to propagate specific HTTP issues
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error while processing image download from {imageUrl}: {ex.Message}");
                throw; // Rethrow to propagate the exception with its details
            }
        }


        /// <summary>
        /// The first argument is whatever string is signed: a path for ping and status, the JSON
        /// body for initialize. The 32-byte hash becomes 64 lowercase hex characters. For example,
        /// bytes AB and 01 give "AB-01" from BitConverter, then "ab01" once dashes are removed and
        /// the text is lowercased.
        /// </summary>
        private string GenerateHmacSignature(string requestPath, string secretKey)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(requestPath));
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
