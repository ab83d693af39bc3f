/*
 * Drives a Comfy server over HTTP for one render job. InitializeEndpointTask posts a prompt and
 * gets back a prompt id, AwaitEndpointTaskCompletion polls the queue with that id until it leaves
 * the queue, and RetrieveEndpointTaskResult uses the same id to find the history entry and
 * download its output images as SkiaSharp bitmaps. Every request goes through SendRequest, which
 * uses one static HttpClient shared by all instances and attaches this instance's bearer token.
 * Ping and FetchAffordances fill base-class state, the last ping time and the affordances map,
 * which ProvidesRequiredAffordances then checks a workflow against. Most failures are returned as
 * FailureResponse values rather than thrown.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.WorkflowManagement;
using Rhino;
using Rhino.Render;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Base endpoint class for a Comfy UI node graph.
    /// </summary>
    public abstract class EndpointComfy : EndpointBase
    {
        /// <summary>
        /// A single HttpClient is shared by every endpoint instance. The Authorization header is
        /// set on each request message, so each request carries its own instance's token.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Pause between queue polls. Each poll's own request time adds to this, so a full wait
        /// makes at most about 360 polls (360000 / 1000).
        /// </summary>
        private static readonly int awaitTaskCompletionUpdateDelay = 1000; // One second
        /// <summary>
        /// Measured by a stopwatch that starts when AwaitEndpointTaskCompletion begins. It is
        /// checked only at the top of each loop pass, so a slow last request can run past it.
        /// </summary>
        private static readonly int awaitTaskCompletionTimeout = 360000; // Six minutes

        /// <summary>
        /// Read again for every request. A null token sends the request with no Authorization
        /// header.
        /// </summary>
        public abstract string AuthToken { get; }

        string _urlAPI;
        /// <summary>
        /// Routes such as "/prompt" are appended to this value directly, so a value ending in a
        /// slash produces a double slash. The setter raises OnPropertyChanged only when the value
        /// actually changes.
        /// </summary>
        public string UrlAPI
        {
            get
            {
                return _urlAPI;
            }
            set
            {
                if (_urlAPI != value)
                {
                    _urlAPI = value;
                    OnPropertyChanged(nameof(UrlAPI));
                }
            }
        }
        /// <summary>
        /// Builds a new HttpRequestMessage on each call, because a message can be sent only once.
        /// The token is set per message rather than on the shared client's default headers, so
        /// instances with different tokens don't overwrite each other. The task is returned
        /// unawaited, so send errors surface at the caller's await.
        /// </summary>
        private Task<HttpResponseMessage> SendRequest(HttpMethod method, string url, HttpContent content = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, url) { Content = content };
            // Set the authorization header if the AuthToken is not null
            if (AuthToken != null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
            }
            return client.SendAsync(request);
        }
        /// <summary>
        /// Treats any success status from GET /prompt as reachable and stamps
        /// lastSuccessfulPingTime. A failure status or any exception is swallowed, and the base
        /// class is told to ping again before the next render.
        /// </summary>
        internal override async Task<bool> Ping()
        {
            try
            {
                HttpResponseMessage response = await SendRequest(HttpMethod.Get, UrlAPI + "/prompt");
                if (response.IsSuccessStatusCode)
                {
                    lastSuccessfulPingTime = DateTime.Now;
                    return true;
                }
                RequirePingAtNextRender();
                return false;
            }
            catch (Exception)
            {
                RequirePingAtNextRender();
                return false;
            }
        }
        /// <summary>
        /// Expects a JSON object mapping category names to string lists, e.g. {"models":["a","b"]}.
        /// Each received category replaces the stored list of the same name, and categories the
        /// server did not send stay as they were. Returns false on a failure status, a null result
        /// (a body of "null") or any exception; only the first and last cases are logged.
        /// </summary>
        public override async Task<bool> FetchAffordances()
        {
            try
            {
                HttpResponseMessage response = await SendRequest(HttpMethod.Get, UrlAPI + "/api/pseudorandom/affordances");
                if (response.IsSuccessStatusCode)
                {
                    Dictionary <string, List<string>> retrievedAffordances = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(await response.Content.ReadAsStringAsync());
                    if (retrievedAffordances != null)
                    {
                        foreach (string category in retrievedAffordances.Keys)
                        {
                            affordances[category] = retrievedAffordances[category];
                        }
                        return true;
                    }
                }
                else
                {
                    RhinoApp.WriteLine($"Failed to fetch affordances: {response.StatusCode}");
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("An error occurred while fetching affordances: " + ex.Message);
            }
            return false;
        }
        /// <summary>
        /// Runs synchronously and wraps its result in a completed Task. It stops at the first
        /// category or affordance the server lacks. Example: requirements
        /// {"models":["a","b"],"nodes":["x"]} with all present gives "3 workflow requirements are
        /// supported"; empty requirements give success with a count of 0.
        /// </summary>
        public override Task<(bool success, string message)> ProvidesRequiredAffordances(Workflow workflow)
        {
            if (affordances == null)
            {
                return Task.FromResult((false, $"Affordances have not yet been loaded."));
            }

            // Count the number of discrete affordances supported by the workflow.
            int requirementCount = 0;

            // Check if endpoint supports all of the requirements of the workflow to run properly.
            foreach (string category in workflow.Requirements.Keys)
            {
                if (!affordances.ContainsKey(category))
                {
                    return Task.FromResult((false, "The Workflow requirement '" + category + "' is not supported by this server."));
                }
                foreach (string affordance in workflow.Requirements[category])
                {
                    if (!affordances[category].Contains(affordance))
                    {
                        return Task.FromResult((false, "The Workflow requirement '" + category + ":" + affordance + "' is not supported by this server."));
                    }
                    requirementCount++;
                }
            }
            return Task.FromResult((true, requirementCount + " workflow requirements are supported by this server."));
        }
        /// <summary>
        /// Posts the prepared payload to /prompt. On success it returns the server's prompt_id as
        /// the task id. On any failure it returns an empty id with a failure message, because the
        /// try converts every exception into a response.
        /// </summary>
        public async override Task<(EndpointResponse response, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload, CentralManager centralManager)
        {
            try
            {
                HttpResponseMessage response = await SendRequest(HttpMethod.Post, UrlAPI + "/prompt", endpointPayload);

                if (!response.IsSuccessStatusCode)
                {
                    string responseContent = await response.Content.ReadAsStringAsync();

                    // Special handling for bad request error of type "invalid_prompt"
                    if (response.StatusCode == HttpStatusCode.BadRequest && responseContent.Contains("invalid_prompt"))
                    {
                        // Comfy's invalid_prompt bodies carry error.message and error.details. A
                        // body that isn't JSON makes JObject.Parse throw JsonReaderException,
                        // which derives from JsonException and is caught below.
                        try
                        {
                            JObject errorObj = JObject.Parse(responseContent);
                            string message = errorObj["error"]?["message"]?.ToString();
                            string details = errorObj["error"]?["details"]?.ToString();
                            // Substitute with some generic information if specific details are not available.
                            message = string.IsNullOrEmpty(message) ? "None provided." : message;
                            details = string.IsNullOrEmpty(details) ? "None provided." : details;
                            return (EndpointResponse.FailureResponse("Comfy refused this workflow with the message '" + message + ": " + details + "'"), string.Empty);
                        }
                        catch (JsonException)
                        {
                            // If the response content is not valid JSON, return a generic message.
                            return (EndpointResponse.FailureResponse("Comfy refused this workflow for some reason: " + responseContent), string.Empty);
                        }
                    }
                    // Prepare a detailed error message
                    string detailedMessage = "";
                    // A 400 reply without "invalid_prompt" in its body also ends up here. The raw
                    // response body is appended to each message so server-side detail is kept.
                    switch (response.StatusCode)
                    {
                        case HttpStatusCode.NotFound:
                            detailedMessage = "Endpoint not found (404). The URL or route might be incorrect: " + responseContent;
                            break;
                        case HttpStatusCode.BadRequest:
                            detailedMessage = "Bad request (400). The request might be malformed: " + responseContent;
                            break;
                        case HttpStatusCode.Unauthorized:
                            detailedMessage = "Unauthorized (401). Authentication is required or credentials are invalid: " + responseContent;
                            break;
                        case HttpStatusCode.Forbidden:
                            detailedMessage = "Forbidden (403). The server understood the request, but is refusing to fulfill it: " + responseContent;
                            break;
                        case HttpStatusCode.InternalServerError:
                            detailedMessage = "Internal server error (500). The server encountered an unexpected condition: " + responseContent;
                            break;
                        case HttpStatusCode.ServiceUnavailable:
                            detailedMessage = "Service unavailable (503). The server is currently unable to handle the request: " + responseContent;
                            break;
                        default:
                            detailedMessage = $"Request failed with status code {response.StatusCode}: {responseContent}";
                            break;
                    }

                    return (EndpointResponse.FailureResponse(detailedMessage), string.Empty);
                }
                else
                {
                    // Parse the JSON response to get the prompt_id.
                    JObject jsonResponse = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // A missing or empty prompt_id is a failure. A success body that isn't JSON
                    // throws in JObject.Parse and is reported by the general catch below.
                    string promptId = jsonResponse["prompt_id"]?.ToString();

                    if (string.IsNullOrEmpty(promptId))
                    {
                        return (EndpointResponse.FailureResponse("Failed to fetch 'prompt_id' in Comfy API response."), string.Empty);
                    }

                    return (EndpointResponse.SuccessResponse("Comfy API task initialized with id: " + promptId), promptId);
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Connection-level failures arrive as an HttpRequestException wrapping a
                // SocketException. Its error code is mapped to a message that names the configured
                // UrlAPI.
                if (httpEx.InnerException is SocketException socketEx)
                {
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            return (EndpointResponse.FailureResponse("Server is not running at the specified address and port: " + UrlAPI), string.Empty);
                        case SocketError.TimedOut:
                            return (EndpointResponse.FailureResponse("Server request timed out. It may not be running at the specified address and port: " + UrlAPI), string.Empty);
                        case SocketError.HostNotFound:
                            return (EndpointResponse.FailureResponse("Could not connect to server. The host name could not be resolved: " + UrlAPI), string.Empty);
                        default:
                            return (EndpointResponse.FailureResponse("Could not connect to server. Socket exception occurred: " + socketEx.Message), string.Empty);
                    }
                }
                else
                {
                    return (EndpointResponse.FailureResponse("HTTP request failed: " + httpEx.Message), string.Empty);
                }
            }
            catch (Exception ex)
            {
                return (EndpointResponse.FailureResponse("An unexpected error occurred in InitializeEndpointTask: " + ex.Message), string.Empty);
            }
        }
        /// <summary>
        /// Polls GET /queue until the prompt id is found in neither queue_running nor
        /// queue_pending. Leaving the queue does not tell success from failure;
        /// RetrieveEndpointTaskResult checks the history to decide that. The task id is returned
        /// unchanged as the retrieve id.
        /// </summary>
        public async override Task<(EndpointResponse taskAwaitResponse, string endpointRetrieveId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job, CentralManager centralManager)
        {

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                while (stopwatch.ElapsedMilliseconds < awaitTaskCompletionTimeout)
                {
                    HttpResponseMessage response;
                    JToken queueRunning;
                    JToken queuePending;
                    try
                    {
                        response = await SendRequest(HttpMethod.Get, UrlAPI + "/queue");
                        // Any request or status error ends the wait at once with a failure,
                        // instead of retrying on the next poll.
                        response.EnsureSuccessStatusCode();
                    }
                    catch (Exception ex)
                    {
                        // If an error occurs while checking the queue status, return a failure response.
                        return (EndpointResponse.FailureResponse("Error checking queue status: " + ex.Message), endpointTaskId);
                    }
                    var queueStatus = JObject.Parse(await response.Content.ReadAsStringAsync());
                    // Check if the prompt ID is in the running or pending queues.
                    queueRunning = queueStatus["queue_running"];
                    queuePending = queueStatus["queue_pending"];
                    // Each queue entry is an array with the prompt id at index 1, so [5,
                    // "abc-123", {...}] matches task id "abc-123". If the queue key is absent, Any
                    // receives null and throws, and the outer catch reports it.
                    bool isRunning = queueRunning.Any(item => item[1]?.ToString() == endpointTaskId);
                    bool isPending = queuePending.Any(item => item[1]?.ToString() == endpointTaskId);
                    // Update the job status based on the queue status.
                    if (isPending)
                    {
                        // Called on every poll while the id stays pending, so the same status is
                        // set repeatedly.
                        job.SetStatus(JobStatus.Queued, $"Task is in the Comfy queue");
                    }
                    if (isRunning)
                    {
                        // The running check comes after the pending check, so if the id appeared
                        // in both lists, Running would be the status left set.
                        job.SetStatus(JobStatus.Running, $"Task is running on Comfy");
                    }
                    // Check if the task is complete
                    if (!isRunning && !isPending)
                    {
                        // An id absent from both lists on the first poll also lands here. This
                        // covers a task that finished quickly and an id that was never queued; the
                        // history lookup tells them apart.
                        return (EndpointResponse.SuccessResponse("Comfy API task has completed."), endpointTaskId);
                    }
                    await Task.Delay(awaitTaskCompletionUpdateDelay);
                }
                // If the timeout is reached, return a failure response.
                return (EndpointResponse.FailureResponse("Timeout waiting for endpoint task completion."), endpointTaskId);
            }
            catch (Exception ex)
            {
                return (EndpointResponse.FailureResponse("An unexpected error occurred in AwaitEndpointTaskCompletion with 'prompt_id' " + endpointTaskId + ": " + ex.Message), endpointTaskId);
            }
        }
        /// <summary>
        /// Fetches the whole /history map and looks up the entry keyed by the prompt id. Each
        /// exception is turned into a failure response, so parse errors and download errors get
        /// separate messages.
        /// </summary>
        public async override Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId, CentralManager centralManager)
        {
            try
            {
                HttpResponseMessage response = await SendRequest(HttpMethod.Get, UrlAPI + "/history");
                response.EnsureSuccessStatusCode();
                string responseContent = await response.Content.ReadAsStringAsync();

                // Parse the JSON response to get the job info (prompt_id is a key within the history response).
                JToken jobInfo = null;
                try
                {
                    JObject jsonResponse = JObject.Parse(responseContent);
                    // The queue poll treats a prompt that vanished from the queue as complete, so
                    // a missing history entry is the first sign that it did not run.
                    if (!jsonResponse.ContainsKey(endpointRetrieveId))
                    {
                        return EndpointResponse.FailureResponse("A completed task was not found in Comfy's history, and may have failed to run properly. Check your Comfy console for details. 'prompt_id' " + endpointRetrieveId);
                    }
                    jobInfo = jsonResponse[endpointRetrieveId];
                    // The job object holds the "outputs" element, which contains the list of images.
                }
                catch (Exception exception)
                {
                    return EndpointResponse.FailureResponse("Failed to parse Comfy's history data for 'prompt_id' " + endpointRetrieveId + ": " + exception.Message);
                }
                try
                {
                    // The image count can be 0 when no node produced images of type "output".
                    List<SKBitmap> images = await GetImagesFromComfyJobResults(jobInfo);
                    EndpointResponse computedResult = EndpointResponse.SuccessResponse($"Comfy successfully ran the workflow and produced {images.Count} images.");
                    computedResult.Images = images;
                    return computedResult;
                }
                catch (Exception exception)
                {
                    return EndpointResponse.FailureResponse("Failed to download images for 'prompt_id' " + endpointRetrieveId + ": " + exception.Message);
                }
            }
            catch (Exception ex)
            {
                return EndpointResponse.FailureResponse("An unexpected error occurred in RetrieveEndpointTaskResult with 'prompt_id' " + endpointRetrieveId + ": " + ex.Message);
            }
        }
        /// <summary>
        /// Walks the outputs object node by node. Nodes whose value isn't an object, or that have
        /// no "images" array, are skipped. An images entry that isn't an object throws. Only
        /// entries with type "output" and a non-empty filename are downloaded, one at a time in
        /// document order. Any exception propagates to RetrieveEndpointTaskResult.
        /// </summary>
        private async Task<List<SKBitmap>> GetImagesFromComfyJobResults(JToken jobResults)
        {
            List<SKBitmap> results = new List<SKBitmap>();

            if (!(jobResults["outputs"] is JObject outputs))
            {
                throw new InvalidOperationException("Invalid JSON structure: 'outputs' is missing or not an object.");
            }

            foreach (var output in outputs)
            {
                if (!(output.Value is JObject nodeOutput))
                {
                    continue;
                }

                if (!(nodeOutput["images"] is JArray images))
                {
                    continue;
                }

                foreach (var image in images)
                {
                    if (!(image is JObject imageObject))
                    {
                        throw new InvalidOperationException("Invalid JSON structure: An item in 'images' is not an object.");
                    }

                    string filename = imageObject["filename"]?.ToString();
                    string type = imageObject["type"]?.ToString();

                    if (type == "output" && !string.IsNullOrEmpty(filename))
                    {
                        SKBitmap bitmap = await DownloadImage(filename, type);
                        results.Add(bitmap);
                    }
                }
            }

            return results;
        }
        /// <summary>
        /// Requests /view with an escaped filename and type. For example, "out 1.png" and "output"
        /// give "/view?filename=out%201.png&amp;type=output". SKBitmap.Decode returns null for
        /// bytes it cannot decode, and that null is returned as is.
        /// </summary>
        private async Task<SKBitmap> DownloadImage(string filename, string type)
        {
            try
            {
                // Create a dictionary with the query parameters
                Dictionary<string, string> queryParameters = new Dictionary<string, string>
                {
                    { "filename", filename },
                    { "type", type }
                };

                // Convert the dictionary into a query string
                string queryString = string.Join("&", queryParameters
                    .Select(kvp => kvp.Key + "=" + Uri.EscapeDataString(kvp.Value)));

                // Build the URL with the query string
                string imageUrl = UrlAPI + "/view?" + queryString;

                HttpResponseMessage response = await SendRequest(HttpMethod.Get, imageUrl);
                // A failure status throws HttpRequestException, which the catch below rewraps with
                // the filename and type so the caller's message names the image.
                response.EnsureSuccessStatusCode();
                byte[] imageBytes = await response.Content.ReadAsByteArrayAsync();
                return SKBitmap.Decode(imageBytes);
            }
            catch (HttpRequestException httpEx)
            {
                // HTTP request related exception
                throw new HttpRequestException($"Failed to download image '{filename}' of type '{type}': {httpEx.Message}", httpEx);
            }
            catch (Exception ex)
            {
                // General exception
                throw new InvalidOperationException($"An error occurred while processing image '{filename}' of type '{type}': {ex.Message}", ex);
            }
        }
    }
}
