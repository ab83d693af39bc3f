using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.SpatialPackageManagement;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Class for running a job using the endpoint at the specified URLs.
    /// </summary>
    public abstract class EndpointBaseComfy : EndpointBase
    {
        /// <summary>
        /// Stored without a trailing slash so that UrlAPI and every route built from it join with
        /// exactly one slash.
        /// </summary>
        internal string _urlHostname;
        internal int _urlPort;
        public abstract string AuthToken { get; set; } // Optional field for potential future use.
        internal abstract Task<string> ExportSpatialPackage(SpatialPackage spatialPackage);
        /// <summary>
        /// One HttpClient is shared by every Comfy endpoint instance, so DefaultRequestHeaders are
        /// shared too. Each request sets the bearer header just before sending, and clears it when
        /// the endpoint's AuthToken is null.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// Polling interval for the queue check. At 1000 ms against a 360000 ms timeout, one job
        /// waits through at most about 360 polls.
        /// </summary>
        static readonly int awaitTaskCompletionUpdateDelay = 1000; // delay between checks in milliseconds
        /// <summary>
        /// Measured from the first queue poll, not from submission, so time spent exporting and
        /// posting the payload is not counted.
        /// </summary>
        static readonly int awaitTaskCompletionTimeout = 360000; // 6 minutes as there may be a large render queue

        /// <summary>
        /// The hostname or IP address for the endpoint.
        /// Setting this to an invalid address will not throw an error, but will result in a failure response from the API.
        /// </summary>
        public virtual string UrlHostname
        {
            get { return _urlHostname; }
            set
            {
                // Compared before trimming, so setting "host/" while the stored value is "host"
                // still trims and raises the change event again. A null value passes this check
                // and then throws on EndsWith.
                if (_urlHostname != value)
                {
                    if (value.EndsWith("/"))
                    {
                        value = value.TrimEnd('/');
                    }
                    _urlHostname = value;
                    // Raises the change for UrlAPI rather than UrlHostname, because UrlAPI is the
                    // property derived from both fields.
                    OnPropertyChanged(nameof(UrlAPI));
                }
            }
        }

        /// <summary>
        /// The port for the endpoint.
        /// Setting this to an invalid port will not throw an error, but will result in a failure response from the API.
        /// </summary>
        public virtual int UrlPort
        {
            get { return _urlPort; }
            set
            {
                if (_urlPort != value)
                {
                    _urlPort = value;
                    // Same as the hostname setter: the notification targets the derived UrlAPI.
                    OnPropertyChanged(nameof(UrlAPI));
                }
            }
        }

        /// <summary>
        /// The complete URL of the endpoint.
        /// This property is constructed from the host name and port.
        /// Altering this value has no effect on the set hostname and port.
        /// </summary>
        public string UrlAPI => UrlPort > 0 ? $"{_urlHostname}:{_urlPort}" : _urlHostname ?? "";


        /// <summary>
        /// Any success status from GET /prompt counts as reachable. Every failure path calls
        /// RequirePingAtNextRender so the next render checks the connection again.
        /// </summary>
        internal override async Task<bool> Ping()
        {
            // Applies only to the GET below, via the token source. The shared client keeps its own
            // default timeout.
            int timeoutInSeconds = 20;

            try
            {
                if (this.AuthToken != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AuthToken);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = null;
                }

                using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutInSeconds)))
                {
                    try
                    {
                        var response = await client.GetAsync($"{UrlAPI}/prompt", cts.Token);
                        if (response.IsSuccessStatusCode)
                        {
                            lastSuccessfulPingTime = DateTime.Now;
                            _log.LogTrace($"Pinging '{Name}' successful at {lastSuccessfulPingTime}");

                            return true;
                        }
                        else
                        {
                            RequirePingAtNextRender();
                            _log.LogError($"Pinging '{Name}' failed with code {response.StatusCode}: {UrlAPI}");

                            return false;
                        }
                    }
                    catch (TaskCanceledException) when (cts.Token.IsCancellationRequested)
                    {
                        RequirePingAtNextRender();
                        _log.LogError($"Pinging '{Name}' timed out after {timeoutInSeconds} seconds: {UrlAPI}");

                        return false;
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                RequirePingAtNextRender();
                // On .NET Framework, connection failures arrive as an HttpRequestException that
                // wraps a SocketException. The socket error code picks the log message.
                if (httpEx.InnerException is SocketException socketEx)
                {
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            _log.LogError($"Pinging '{Name}' failed. Server is not running at the specified address and port: {UrlAPI}");
                            return false;
                        case SocketError.TimedOut:
                            _log.LogError($"Pinging '{Name}' timed out. It may not be running at the specified address and port: {UrlAPI}");
                            return false;
                        case SocketError.HostNotFound:
                            _log.LogError($"Pinging '{Name}' failed. The host name could not be resolved: {UrlAPI}");
                            return false;
                        case SocketError.NetworkUnreachable:
                            _log.LogError($"Pinging '{Name}' failed. The network is unreachable: {UrlAPI}");
                            return false;
                        default:
                            _log.LogError(httpEx, $"Pinging '{Name}' failed with an unexpected SocketException. Url:'{UrlAPI}' Error Code: {socketEx.ErrorCode} Message: {socketEx.Message}");
                            return false;
                    }
                }
                else
                {
                    _log.LogError(httpEx, $"Pinging '{Name}' failed with an unexpected HttpRequestException: {httpEx.Message}");
                    return false;
                }
            }
            catch (TaskCanceledException ex)
            {
                RequirePingAtNextRender();
                _log.LogError($"Pinging '{Name}' was canceled. Url:'{UrlAPI}' Message: '{ex.Message}'");
                return false;
            }
            catch (Exception ex)
            {
                RequirePingAtNextRender();
                _log.LogError(ex, $"Pinging '{Name}' failed in an unexpected way. Url:'{UrlAPI}' Message:'{ex.Message}'");
                return false;
            }
        }

        /// <summary>
        /// Retrieves a map of the supported workflow node types at the endpoint which are relevant to our software.
        /// </summary>
        /// <returns>True if affordances are successfully fetched, otherwise false.</returns>
        public override async Task<bool> FetchAffordances()
        {
            // Network failures are logged at Debug rather than Error. This method only ever
            // returns false on failure and never throws.
            try
            {
                if (this.AuthToken != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AuthToken);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = null;
                }

                // This route is served only by the server extension named in the 404 message
                // below. A stock server answers 404.
                var response = await client.GetAsync($"{UrlAPI}/api/pseudorandom/affordances");
                if (response.IsSuccessStatusCode)
                {
                    var data = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(await response.Content.ReadAsStringAsync());
                    if (data != null)
                    {
                        // Keys from the server overwrite or add to the existing map one at a time.
                        // Keys the server no longer reports are never removed, so older entries
                        // can remain.
                        foreach (string key in data.Keys)
                        {
                            this.affordances[key] = data[key];
                        }

                        // The dictionary is interpolated with its default ToString, so the log
                        // shows the type name, not its contents.
                        _log.LogTrace($"Fetching affordances for {Name} succeeded: {data}");
                        return true;
                    }
                    else
                    {
                        _log.LogError($"Fetching affordances for {Name} failed. Server responded but did not provided expected affordances: {data}");
                    }
                }
                else if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    _log.LogError($"Fetching affordances for {Name} failed. Ensure that the ComfyUI server has Pseudocomfy installed.");
                }
                else
                {
                    _log.LogError($"Fetching affordances for {Name} failed. Server responded with status code: {response.StatusCode}");
                }
            }
            catch (HttpRequestException)
            {
                _log.LogDebug($"Fetching affordances for {Name} failed. A network error occurred - no response from {UrlAPI}.");
            }
            catch (Exception ex) // catch all other exceptions
            {
                _log.LogError(ex, $"Fetching affordances for {Name} failed. unexpectedly: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Checks if the endpoint (local or remote) is capable of performing the required affordances for the given workflow.
        /// </summary>
        /// <param name="workflow">The Workflow to check for requirement compatibility.</param>
        /// <returns>True if the endpoint is good to go, FAlse with reason if not.</returns>
        public override Task<(bool, string)> ProvidesRequiredAffordances(Workflow workflow)
        {
            // Every requirement type must be a key in affordances and every subtype must be in
            // that key's list. The first miss returns its reason.
            if (affordances == null)
            {
                return Task.FromResult((false, "Affordances have not yet been loaded."));
            }

            // Counts subtypes checked. A workflow with no requirements passes with a count of 0.
            var totalRequirementChecks = 0;

            foreach (var type in workflow.Requirements.Keys)
            {
                // Check if the node type is supported
                if (!affordances.ContainsKey(type))
                {
                    return Task.FromResult((false, $"The Workflow requirement '{type}' is not supported by this server."));
                }

                foreach (var subtype in workflow.Requirements[type])
                {
                    // Check if this specific requirement exists in supported nodes
                    if (!affordances[type].Contains(subtype))
                    {
                        return Task.FromResult((false, $"The Workflow requirement '{type}:{subtype}' is not supported by this server."));
                    }
                    totalRequirementChecks++;
                }
            }
            return Task.FromResult((true, $"{totalRequirementChecks} workflow requirements are supported by this server."));
        }

        /// <summary>
        /// Gathers a template ComfyUI 'prompt' workflow and populates particular fields with pseudorandom output data.
        /// </summary>
        /// <param name="spatialPackage">A single spatial package data model.</param>
        /// <param name="workflow">A workflow of node requirements and a ComfyUI lite-graph template for spatial package injection.</param>
        /// <param name="seed">Number used to randomize output.</param>
        /// <returns>An endpoint response and employable StringContent.</returns>
        public override async Task<(EndpointResponse, StringContent)> PrepareEndpointPayload(SpatialPackage spatialPackage, Workflow workflow, int seed)
        {
            _log.LogTrace($"PrepareEndpointPayload initiated.");

            // Each subclass returns a different reference here: the local one returns a directory
            // path, the custom one returns an uploaded URL or throws when the upload fails. The
            // workflow template receives whichever it is.
            var spatialPackageExportPath = await ExportSpatialPackage(spatialPackage);

            var parsedJsonStr = workflow.ToWorkflowJsonString(spatialPackageExportPath, seed);

            // Create a new prompt object and set the prompt property to the workflow
            var prompt = new JObject
            {
                ["prompt"] = JToken.Parse(parsedJsonStr)
            };

            // Convert the prompt object to a C# json string
            string promptJsonString = prompt.ToString(Formatting.None);

            StringContent payload = new StringContent(promptJsonString, Encoding.UTF8, "application/json");

            return (EndpointResponse.SuccessResponse("Payload prepared"), payload);
        }

        /// <summary>
        /// Initializes a task at the endpoint (local or remote host) with a json string representing the full workflow.
        /// </summary>
        /// <param name="endpointPayload">A StringContent object containing a json string representing a ComfyUI workflow.</param>
        /// <returns>An endpoint response containing success and a remote task ID.</returns>
        public override async Task<(EndpointResponse, string)> InitializeEndpointTask(StringContent endpointPayload)
        {
            _log.LogTrace($"InitializeEndpointTask initiated.");

            try
            {
                if (this.AuthToken != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AuthToken);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = null;
                }

                HttpResponseMessage response = await client.PostAsync($"{UrlAPI}/prompt", endpointPayload);

                if (!response.IsSuccessStatusCode)
                {
                    // Capture the error message from the response body
                    string errorContent = await response.Content.ReadAsStringAsync();

                    // Comfy UI returns an error object if there's an error in the prompt
                    // These errors are variable an usually preventable, so these messages will be shared with user.
                    if (response.StatusCode == HttpStatusCode.BadRequest && errorContent.Contains("invalid_prompt"))
                    {
                        try
                        {
                            var errorJson = JObject.Parse(errorContent);
                            var errorMessage = errorJson["error"]?["message"]?.ToString();
                            var errorDetails = errorJson["error"]?["details"]?.ToString();

                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                errorMessage = "None provided.";
                            }

                            if (string.IsNullOrEmpty(errorDetails))
                            {
                                errorDetails = "None provided.";
                            }

                            return (EndpointResponse.FailureResponse($"Comfy refused this workflow with the message '{errorMessage}: {errorDetails}'"), string.Empty);
                        }
                        catch (JsonException)
                        {
                            // Fall back to raw content if the error message can't be parsed
                            return (EndpointResponse.FailureResponse($"Comfy refused this workflow for some reason: {errorContent}"), string.Empty);
                        }
                    }

                    // Handle different status code errors based on the error contents
                    string failureMessage = "";
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            failureMessage = $"Endpoint not found (404). The URL or route might be incorrect: {errorContent}";
                            break;
                        case HttpStatusCode.BadRequest:
                            failureMessage = $"Bad request (400). The request might be malformed: {errorContent}";
                            break;
                        case HttpStatusCode.Unauthorized:
                            failureMessage = $"Unauthorized (401). Authentication is required or credentials are invalid: {errorContent}";
                            break;
                        case HttpStatusCode.Forbidden:
                            failureMessage = $"Forbidden (403). The server understood the request, but is refusing to fulfill it: {errorContent}";
                            break;
                        case HttpStatusCode.InternalServerError:
                            failureMessage = $"Internal server error (500). The server encountered an unexpected condition: {errorContent}";
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            failureMessage = $"Service unavailable (503). The server is currently unable to handle the request: {errorContent}";
                            break;
                        default:
                            failureMessage = $"Request failed with status code {response.StatusCode}: {errorContent}";
                            break;
                    }

                    return (EndpointResponse.FailureResponse(failureMessage), string.Empty);
                }

                // Parse the response to extract the 'prompt_id'
                var jsonResult = JObject.Parse(await response.Content.ReadAsStringAsync());
                var promptId = jsonResult["prompt_id"]?.ToString();

                if (string.IsNullOrEmpty(promptId))
                {
                    return (EndpointResponse.FailureResponse($"Failed to fetch 'prompt_id' in Comfy API response."), string.Empty);
                }

                return (EndpointResponse.SuccessResponse($"Comfy API task initialized with id: {promptId}"), promptId);
            }
            catch (HttpRequestException httpEx)
            {
                // Check if the inner exception is a SocketException, indicating no response from server
                if (httpEx.InnerException is SocketException socketEx)
                {
                    // Handle specific socket exceptions
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            return (EndpointResponse.FailureResponse($"Server is not running at the specified address and port: {UrlAPI}"), string.Empty);
                        case SocketError.TimedOut:
                            return (EndpointResponse.FailureResponse($"Server request timed out. It may not be running at the specified address and port: {UrlAPI}"), string.Empty);
                        case SocketError.HostNotFound:
                            return (EndpointResponse.FailureResponse($"Could not connect to server. The host name could not be resolved: {UrlAPI}"), string.Empty);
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
                return (EndpointResponse.FailureResponse($"An unexpected error occurred in InitializeEndpointTask: {ex.Message}"), string.Empty);
            }
        }


        /// <summary>
        /// Waits for a task at the endpoint (local or remote host) to complete.
        /// </summary>
        /// <param name="endpointTaskId">The Comfy 'prompt_id' of the job to await.</param>
        /// <param name="job">The job whose status is updated while waiting.</param>
        /// <returns>An endpoint response containing success and remote task ID.</returns>
        public override async Task<(EndpointResponse, string)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
        {
            _log.LogTrace($"AwaitEndpointTaskCompletion initiated.");

            Stopwatch stopwatch = Stopwatch.StartNew();

            try
            {
                // Returns success as soon as the id is neither running nor pending. An id the
                // server never queued therefore reports completion on the first poll, and
                // RetrieveEndpointTaskResult then finds no history entry for it.
                while (stopwatch.ElapsedMilliseconds < awaitTaskCompletionTimeout)
                {
                    HttpResponseMessage response;
                    try
                    {
                        if (this.AuthToken != null)
                        {
                            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AuthToken);
                        }
                        else
                        {
                            client.DefaultRequestHeaders.Authorization = null;
                        }

                        response = await client.GetAsync($"{UrlAPI}/queue");
                        response.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        // The first failed poll ends the wait. There is no retry.
                        return (EndpointResponse.FailureResponse($"Error checking queue status: {ex.Message}"), endpointTaskId);
                    }

                    var status = JObject.Parse(await response.Content.ReadAsStringAsync());
                    var running = status["queue_running"];
                    var pending = status["queue_pending"];

                    // Each queue entry is an array whose element at index 1 is compared as the
                    // prompt id. A missing queue_running or queue_pending key throws a null
                    // reference, which the outer catch reports.
                    bool taskIsRunning = running.Any(item => item[1]?.ToString() == endpointTaskId);
                    bool taskIsQueued = pending.Any(item => item[1]?.ToString() == endpointTaskId);

                    // If both checks are true, the Running status is set after Queued and wins.
                    if (taskIsQueued)
                    {
                        job.SetStatus(JobStatus.Queued, $"in the queue");
                    }

                    if (taskIsRunning)
                    {
                        job.SetStatus(JobStatus.Running, $"Task is running on Comfy");

                    }

                    if (!taskIsRunning && !taskIsQueued)
                    {
                        return (EndpointResponse.SuccessResponse("Comfy API task has completed."), endpointTaskId);
                    }


                    await Task.Delay(awaitTaskCompletionUpdateDelay);
                }

                return (EndpointResponse.FailureResponse("Timeout waiting for endpoint task completion."), endpointTaskId);
            }
            catch (Exception ex)
            {
                return (EndpointResponse.FailureResponse($"An unexpected error occurred in AwaitEndpointTaskCompletion with 'prompt_id' {endpointTaskId}: {ex.Message}"), endpointTaskId);
            }
        }

        /// <summary>
        /// Retrieves the results of a completed task and returns the resulting bitmaps.
        /// </summary>
        /// <param name="endpointRetrieveId">The Comfy 'prompt_id' of the job.</param>
        /// <returns>An endpoint response holding the rendered result images.</returns>
        public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
        {
            _log.LogTrace($"RetrieveEndpointTaskResult initiated.");

            try
            {
                if (this.AuthToken != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AuthToken);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = null;
                }
                var response = await client.GetAsync($"{UrlAPI}/history");
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                JToken jobResults = null;

                // Parse the contents and extract the relevant dataset with the correct prompt ID
                try
                {
                    if (!JObject.Parse(content).ContainsKey(endpointRetrieveId))
                    {
                        return EndpointResponse.FailureResponse($"A completed task was not found in Comfy's history, and may have failed to run properly. Check your Comfy console for details. 'prompt_id' {endpointRetrieveId}");
                    }

                    // The history body is parsed a second time here. The first parse only tests
                    // whether the key exists.
                    jobResults = JObject.Parse(content)[endpointRetrieveId];
                }
                catch (Exception ex)
                {
                    return EndpointResponse.FailureResponse($"Failed to parse Comfy's history data for 'prompt_id' {endpointRetrieveId}: {ex.Message}");
                }


                // Extract the image outputs from the run job.
                try
                {
                    var images = await GetImagesFromComfyJobResults(jobResults);
                    EndpointResponse response2 = EndpointResponse.SuccessResponse($"Comfy successfully ran the workflow and produced {images.Count} images.");
                    response2.Images = images;
                    return response2;
                }
                catch (Exception ex)
                {
                    return EndpointResponse.FailureResponse($"Failed to download images for 'prompt_id' {endpointRetrieveId}: {ex.Message}");
                }

            }
            catch (Exception ex)
            {
                return EndpointResponse.FailureResponse($"An unexpected error occurred in RetrieveEndpointTaskResult with 'prompt_id' {endpointRetrieveId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Retrieves the corresponding bitmap images from a completed task's results.
        /// </summary>
        /// <param name="jobResults">The history entry of the completed task.</param>
        /// <returns>A list of the output bitmaps.</returns>
        private async Task<List<SKBitmap>> GetImagesFromComfyJobResults(JToken jobResults)
        {
            List<SKBitmap> results = new List<SKBitmap>();

            var outputs = jobResults["outputs"] as JObject;
            if (outputs == null)
            {
                throw new InvalidOperationException("Invalid JSON structure: 'outputs' is missing or not an object.");
            }

            // Images are gathered across every output node in the server's JSON order. Entries
            // whose type is not "output", such as temp previews, are skipped.
            foreach (var node in outputs)
            {
                var nodeData = node.Value as JObject;
                if (nodeData != null)
                {
                    var imagesArray = nodeData["images"] as JArray;
                    if (imagesArray != null)
                    {
                        foreach (var image in imagesArray)
                        {
                            var imageDetails = image as JObject;
                            if (imageDetails == null)
                            {
                                throw new InvalidOperationException("Invalid JSON structure: An item in 'images' is not an object.");
                            }

                            var filename = imageDetails["filename"]?.ToString();
                            var type = imageDetails["type"]?.ToString();

                            if (type == "output" && !string.IsNullOrEmpty(filename))
                            {
                                // Downloads run one after another. A single failed download throws
                                // and discards all the images gathered so far.
                                SKBitmap bitmap = await DownloadImage(filename, type);
                                results.Add(bitmap);
                            }
                        }
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Downloads an image from Comfy's view API endpoint.
        /// </summary>
        /// <param name="filename">The filename of the image.</param>
        /// <param name="type">The image type (input or output).</param>
        /// <returns>A bitmap object of the image.</returns>
        async Task<SKBitmap> DownloadImage(string filename, string type)
        {
            try
            {
                // Dictionary to hold both key and value
                var parameters = new Dictionary<string, string>
            {
                { "filename", filename },
                { "type", type }
            };

                // Convert dictionary to a query string that includes both keys and values
                string queryString = string.Join("&", parameters.Select(kvp => $"{kvp.Key}={Uri.EscapeDataString(kvp.Value)}"));

                var url = $"{UrlAPI}/view?{queryString}";

                if (this.AuthToken != null)
                {
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AuthToken);
                }
                else
                {
                    client.DefaultRequestHeaders.Authorization = null;
                }

                var response = await client.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var bytes = await response.Content.ReadAsByteArrayAsync();
                // SKBitmap.Decode returns null for bytes it cannot decode, so a null entry can be
                // added to the results.
                return SKBitmap.Decode(bytes); // Assuming the API returns the image directly
            }
            catch (HttpRequestException ex)
            {
                // The exception is rethrown as the same type with the filename added. The general
                // catch below wraps everything else, including a failure during this rewrap.
                throw new HttpRequestException($"Failed to download image '{filename}' of type '{type}': {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException($"An error occurred while processing image '{filename}' of type '{type}': {ex.Message}", ex);
            }
        }
    }
}
