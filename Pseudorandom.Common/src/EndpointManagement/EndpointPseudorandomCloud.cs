/*
 * Runs renders on a remote cloud service over HTTP. A snapshot is first uploaded as JSON to a
 * storage bucket. A signed initialize request then creates a remote task, the task's status is
 * polled until it reaches a final state, and the first result image URL is downloaded and decoded
 * into a bitmap. Each ping, initialize and status request carries an X-Signature header: an
 * HMAC-SHA256 of the exact body text, keyed by a secret read once in the constructor. Replies to
 * those calls go through one routine that updates the observable account properties. The intended
 * order of calls is PrepareEndpointPayload, InitializeEndpointTask with its content,
 * AwaitEndpointTaskCompletion with the returned id, then RetrieveEndpointTaskResult with the
 * returned URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;

namespace Pseudorandom.Common.EndpointManagement
{
    public class EndpointPseudorandomCloud : EndpointBase
    {
        /// <summary>
        /// In this class the secret is used only as the HMAC key for request signatures. It is read
        /// once at construction, so a later change to the central manager's key is not seen by an
        /// instance that already exists.
        /// </summary>
        private string _intra_api_secret_key;
        
        /// <summary>
        /// Expression-bodied, so the setting is read again on each access. The request paths below
        /// are concatenated directly onto it, so a base ending in '/' would produce a double slash
        /// such as '//ping'.
        /// </summary>
        private static string baseUrlAPI => Properties.Settings.Default.CloudEngineApiUrl;
        private static string pingReqPath = "/ping";
        private static string initializeReqPath = "/initialize";
        /// <summary>
        /// AwaitEndpointTaskCompletion appends '/' and the task id to this path, giving
        /// '{base}/status/{id}'.
        /// </summary>
        private static string statusUrlReqPath = "/status";
        /// <summary>
        /// Base location that CreateJSONFileInS3Bucket joins each generated filename onto; it is
        /// read from settings on every access.
        /// </summary>
        private static string snapshotBucketBaseUrl => Properties.Settings.Default.CloudSnapshotBucketUrl;

        /// <summary>
        /// One static client is shared by every instance for the ping, initialize and status calls.
        /// The snapshot upload and the image download create their own clients instead.
        /// </summary>
        private static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Pause in milliseconds between status polls; it is applied only after a poll that reports
        /// a non-final state.
        /// </summary>
        private static readonly int awaitTaskCompletionUpdateDelay = 3000;
        /// <summary>
        /// Overall polling budget in milliseconds. With 3000 ms between polls this allows at most
        /// about 300000 / 3000 = 100 polls, and fewer in practice because each request's own
        /// duration also counts against the budget.
        /// </summary>
        private static readonly int awaitTaskCompletionTimeout = 300000; // 5 minutes

        /// <summary>
        /// This endpoint declares that it cannot take a null workflow but accepts all others.
        /// </summary>
        public override bool AffordsNullWorkflows { get; } = false;
        public override bool AffordsAllWorkflows { get; } = true;
        /// <summary>
        /// Constant for every instance and every run, because it is built from a fixed literal.
        /// </summary>
        public override Guid ID { get; } = new Guid("093025F9-BF25-46EB-8413-DCF4A64997CB");
        public override string Name { get; } = "Pseudorandom Cloud";
        public override string Description { get; } = "Renders on the Pseudorandom servers in the cloud.";
        
        /// <summary>
        /// Null means the value is not known yet. All four account properties start null and are
        /// written only by ProcessUserVerificationAndUsageInfo from fields in server replies.
        /// </summary>
        private int? _usageTokensUsed = null;
        public int? UsageTokensUsed
        {
            get => _usageTokensUsed;
            // Private setter that compares before assigning, so writing the same value again
            // raises no change notification. The other three account properties follow the same
            // pattern.
            private set
            {
                if (_usageTokensUsed != value)
                {
                    _usageTokensUsed = value;
                    OnPropertyChanged(nameof(UsageTokensUsed));
                }
            }
        }
        
        private int? _usageTokensAllotted = null;
        public int? UsageTokensAllotted
        {
            get => _usageTokensAllotted;
            private set
            {
                if (_usageTokensAllotted != value)
                {
                    _usageTokensAllotted = value;
                    OnPropertyChanged(nameof(UsageTokensAllotted));
                }
            }
        }
        
        private DateTime? _usagePeriodEnd = null;
        public DateTime? UsagePeriodEnd
        {
            get => _usagePeriodEnd;
            private set
            {
                if (_usagePeriodEnd != value)
                {
                    _usagePeriodEnd = value;
                    OnPropertyChanged(nameof(UsagePeriodEnd));
                }
            }
        }
        
        /// <summary>
        /// Stays null until a reply carries user_verified. A later reply without that field leaves
        /// the last known value in place.
        /// </summary>
        private bool? _mayAccessCloudEngine = null;
        public bool? MayAccessCloudEngine
        {
            get => _mayAccessCloudEngine;
            private set
            {
                if (_mayAccessCloudEngine != value)
                {
                    _mayAccessCloudEngine = value;
                    OnPropertyChanged(nameof(MayAccessCloudEngine));
                }
            }
        }

        /// <summary>
        /// Takes the logger and the signing secret from the central manager singleton, so that
        /// manager must already be set up before an endpoint is constructed.
        /// </summary>
        public EndpointPseudorandomCloud()
        {
            _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<EndpointPseudorandomCloud>();
            _intra_api_secret_key = BaseManagerSingleton<CentralManager>.Instance.IntraAPISecretKey;
        }
        
        /// <summary>
        /// Returns true only for a 2xx reply. Every other path returns false instead of throwing: a
        /// non-2xx status or any exception also calls RequirePingAtNextRender.
        /// </summary>
        public override async Task<bool> Ping()
        {
            try
            {
                JObject userApiSignature = BaseManagerSingleton<CentralManager>.Instance.UserAPISignature;

                // A missing user signature ends the ping before any request is made. This is the
                // one failure path that does not call RequirePingAtNextRender.
                if (userApiSignature is null)
                {
                    _log.LogDebug("Failed to get user signature for ping request.");
                    return false;
                }

                // Ping request needs ONLY user_signature because it is the API call that is used to get endpoint_signature.
                JObject pingPayload = new JObject { ["user_signature"] = userApiSignature };
                // The server checks the signature against the body it receives, so this single
                // string is both signed and sent. Formatting.None keeps it compact and fixes its
                // exact bytes.
                string payloadString = pingPayload.ToString(Formatting.None);
                
                // Generate HMAC signature of the request
                string signature = GenerateHmacSignature(payloadString, _intra_api_secret_key);
                
                // Prepare headers
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"X-Signature", signature}
                };

                // Concatenation gives '{base}/ping'; see the note on the base URL about trailing
                // slashes.
                string pingUrl = $"{baseUrlAPI}{pingReqPath}";
                
                using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, pingUrl))
                {
                    // Add signature header
                    foreach (var header in headers)
                    {
                        // Headers.Add validates the header name and value, so a value it rejects
                        // throws here and is handled by the general catch below.
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }
                    
                    // Built from the same payloadString that was signed, so the signed text and
                    // the sent text match byte for byte.
                    requestMessage.Content = new StringContent(payloadString, Encoding.UTF8, "application/json");

                    // Network failures throw HttpRequestException, which is caught below and
                    // logged as a debug message rather than an error.
                    HttpResponseMessage response = await client.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        // A 2xx reply whose body is not JSON throws here. It falls to the general
                        // catch, is logged as an error and counts as a failed ping.
                        JObject responseJson = JObject.Parse(await response.Content.ReadAsStringAsync());
                        ProcessUserVerificationAndUsageInfo(responseJson, "Ping successful");
                        // Set only after the reply has been processed successfully, using local
                        // time.
                        lastSuccessfulPingTime = DateTime.Now;
                        _log.LogDebug($"Ping successful. Endpoint last ping time: {lastSuccessfulPingTime}");
                        return true;
                    }
                    else
                    {
                        // A non-2xx reply forces another ping before the next render.
                        RequirePingAtNextRender();
                        _log.LogDebug($"Ping failed with status code: {response.StatusCode}");
                        return false;
                    }
                }
            }
            catch (HttpRequestException httpRequestException)
            {
                RequirePingAtNextRender();
                // Connection problems are expected when offline, so they are logged at debug level
                // and do not go through the general error path.
                _log.LogDebug(httpRequestException, $"A network error occurred while attempting to ping. Likely no internet connection.");
                return false;
            }
            catch (Exception ex)
            {
                RequirePingAtNextRender();
                // Only the exception message is logged here, not the stack trace.
                _log.LogError($"EndpointPseudorandomCloud Ping unexpectedly failed with exception: {ex.Message}");
                return false;
            }
        }
        
        public override Task<(bool, string)> ProvidesRequiredAffordances(Workflow workflow)
        {
            return Task.FromResult((true, "Check not implemented"));
        }

        /// <summary>
        /// Stores the JSON under a fresh GUID filename so that separate uploads get separate names.
        /// Returns the full location on a 2xx reply and null on any other status. Network
        /// exceptions are not caught here and reach the caller.
        /// </summary>
        private static async Task<string> CreateJSONFileInS3Bucket(string jsonContent)
        {
            // The filename has the form '{guid}.json', using the default hyphenated GUID format.
            string filename = $"{Guid.NewGuid()}.json";
            string fullPath = Path.Combine(snapshotBucketBaseUrl, filename);
            HttpClient httpClient = new HttpClient();
            StringContent content = new StringContent(jsonContent, Encoding.UTF8, "application/json");

            // A plain PUT with only the JSON body; no signature header is added to this request.
            HttpResponseMessage response = await httpClient.PutAsync(fullPath, content);
            if (response.IsSuccessStatusCode)
            {
                // Callers put this location into the payload and into the workflow graph, so it
                // must be the same string that was uploaded to.
                return fullPath;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// The snapshot is uploaded before the signatures are checked, so a missing signature still
        /// leaves an uploaded file behind. A failed upload returns a failure response with no
        /// payload.
        /// </summary>
        public override async Task<(EndpointResponse, StringContent)> PrepareEndpointPayload(Snapshot snapshot, Workflow workflow, int seed)
        {
            // Upload snapshot to S3
            string url = await CreateJSONFileInS3Bucket(SnapshotSerializer.Serialize(snapshot));

            // Nothing else has been done yet at this point, so a failed upload leaves nothing to
            // undo.
            if (url is null)
            {
                return (EndpointResponse.FailureResponse("Failed to upload snapshot."), null);
            }

            // Get the comfy workflow json
            string comfyWorkflowJSON = workflow.ToComfyWorkflowJsonString(url, seed);
            // Two serializations travel in the payload. The first is the graph from
            // ToComfyWorkflowJsonString, built with the uploaded location and the seed. The second
            // is the workflow including its variable state.
            string pseudorandomWorkflowJson = WorkflowSerializer.Serialize(workflow, mode: VariableStateMode.IncludeState);
            
            // Add signatures to payload
            JObject userApiSignature = BaseManagerSingleton<CentralManager>.Instance.UserAPISignature;
            
            if (userApiSignature is null)
            {
                return (EndpointResponse.FailureResponse("Failed to get license information."), null);
            }

            // Initialize is the only request here that needs both signatures; ping and status send
            // just the user signature.
            JObject environmentApiSignature = BaseManagerSingleton<CentralManager>.Instance.EnvironmentAPISignature;

            if (environmentApiSignature is null)
            {
                return (EndpointResponse.FailureResponse("Failed to get environment information."), null);
            }

            // Initialize request creates a task on the endpoint and immediately returns the task id
            StringContent endpointPayload = new StringContent(
                new JObject
                {
                    ["pseudorandom_workflow"] = pseudorandomWorkflowJson,
                    ["comfy_workflow"] = comfyWorkflowJSON,
                    ["snapshot_url"] = url,
                    ["seed"] = seed,
                    ["user_signature"] = userApiSignature,
                    ["environment_signature"] = environmentApiSignature
                }.ToString(Formatting.None), 
                Encoding.UTF8,
                "application/json"
            );
            // Both workflow serializations are stored as string values, so they arrive escaped
            // inside the outer JSON, while the two signatures are nested as objects. The content
            // is returned unsent: InitializeEndpointTask reads this text back to sign it and then
            // sends this same object.
            return (EndpointResponse.SuccessResponse("Payload prepared"), endpointPayload);
        }

        /// <summary>
        /// Signs the content's exact text, posts it to the initialize path, and on a 2xx reply
        /// returns the task id from the reply. Every failure, including exceptions, returns a
        /// failure response with string.Empty as the id. A 2xx reply with no id field still reports
        /// success, but with a null id.
        /// </summary>
        public override async Task<(EndpointResponse, string)> InitializeEndpointTask(StringContent endpointPayload)
        {
            try
            {
                // StringContent keeps its bytes in memory, so reading it here to compute the
                // signature does not use it up before it is sent below.
                string payloadString = await endpointPayload.ReadAsStringAsync();
                
                // Generate HMAC signature of the request
                string signature = GenerateHmacSignature(payloadString, _intra_api_secret_key);
                
                // Prepare headers
                Dictionary<string, string> headers = new Dictionary<string, string>
                {
                    {"X-Signature", signature}
                };

                // Concatenation gives '{base}/initialize'.
                string initializeUrl = $"{baseUrlAPI}{initializeReqPath}";
                
                using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, initializeUrl))
                {
                    // Add signature header
                    foreach (var header in headers)
                    {
                        requestMessage.Headers.Add(header.Key, header.Value);
                    }
                    
                    // Set content
                    endpointPayload.Headers.ContentType = new MediaTypeHeaderValue("application/json");
                    // The request takes the content, and disposing the request when this using
                    // block ends also disposes the content. The same StringContent therefore
                    // cannot be sent again after this call returns.
                    requestMessage.Content = endpointPayload;

                    // A network failure here throws HttpRequestException and is mapped to a
                    // message by the socket error switch below.
                    HttpResponseMessage response = await client.SendAsync(requestMessage);

                    if (response.IsSuccessStatusCode)
                    {
                        // A 2xx reply with a body that is not JSON throws here and is reported
                        // through the generic unexpected-error message.
                        JObject responseJson = JObject.Parse(await response.Content.ReadAsStringAsync());
                        // Missing id gives null here, not an empty string.
                        string id = responseJson["id"]?.ToString();
                        // Done before returning, so account and usage properties reflect this
                        // reply even when the id is missing.
                        ProcessUserVerificationAndUsageInfo(responseJson, "Job initialized");
                        return (EndpointResponse.SuccessResponse("Task initialized successfully."), id);
                    }
                    else
                    {
                        // Any non-2xx reply forces a ping before the next render, so account state
                        // is refreshed.
                        RequirePingAtNextRender();
                        
                        string errorMessage = string.Empty;

                        // The error body is parsed only to pull out a readable message. A body
                        // that is not JSON goes to the catch below and produces the message
                        // without server text.
                        try
                        {
                            JObject responseContent = JObject.Parse(await response.Content.ReadAsStringAsync());
                            // Uses the server's description field when present, otherwise the
                            // fixed fallback text.
                            errorMessage = responseContent["description"]?.ToString() ?? "Unknown error occurred.";
                            return (EndpointResponse.FailureResponse($"The {Name} endpoint failed to initialize the job, and responded: '{errorMessage}'"), string.Empty);
                        }
                        catch (Exception)
                        {
                            return (EndpointResponse.FailureResponse($"The {Name} endpoint failed to initialize the job."), string.Empty);
                        }
                    }
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Only a SocketException as the inner exception has its code mapped to a specific
                // message. Any other HttpRequestException falls through to the generic HTTP
                // message.
                if (httpEx.InnerException is SocketException socketEx)
                {
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionRefused:
                            return (EndpointResponse.FailureResponse($"Could not connect to the {Name} endpoint. It is not available at the specified address: '{baseUrlAPI}'"), string.Empty);
                        case SocketError.TimedOut:
                            return (EndpointResponse.FailureResponse($"Connecting to the {Name} endpoint timed out. It may not be running at the specified address: '{baseUrlAPI}'"), string.Empty);
                        case SocketError.HostNotFound:
                            return (EndpointResponse.FailureResponse($"Could not connect to the {Name} endpoint. The host name could not be resolved: '{baseUrlAPI}'"), string.Empty);
                        default:
                            // Socket codes other than the three above keep the socket's own
                            // message.
                            return (EndpointResponse.FailureResponse($"Could not connect to the {Name} endpoint. A socket exception occurred: '{socketEx.Message}'"), string.Empty);
                    }
                }
                return (EndpointResponse.FailureResponse($"Could not connect to the {Name} endpoint. HTTP request failed: '{httpEx.Message}'"), string.Empty);
            }
            catch (Exception ex)
            {
                // Covers anything else, such as a 2xx reply whose body cannot be parsed.
                return (EndpointResponse.FailureResponse($"Could not connect to the {Name} endpoint. An unexpected error occurred in InitializeEndpointTask: '{ex.Message}'"), string.Empty);
            }
        }

        /// <summary>
        /// Polls the status path until the job reaches a final state or the budget runs out,
        /// copying each intermediate state onto the job. On COMPLETED with a valid result it
        /// returns the first result URL as the string. Every failure returns the task id unchanged
        /// as the string.
        /// </summary>
        public override async Task<(EndpointResponse, string)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
        {
            // The task id is placed into the path as given, with no escaping.
            string url = $"{baseUrlAPI}{statusUrlReqPath}/{endpointTaskId}";
            
            // Get the user signature for status request
            JObject userApiSignature = BaseManagerSingleton<CentralManager>.Instance.UserAPISignature;
            
            if (userApiSignature is null)
            {
                // Returns before any request is made, and the job's status is left as it was.
                return (EndpointResponse.FailureResponse("Failed to get user signature for status request."), endpointTaskId);
            }
            
            // Create payload with ONLY user_signature
            JObject statusPayload = new JObject { ["user_signature"] = userApiSignature };
            // The body never changes between polls, so one string and one signature are computed
            // once and reused for every request.
            string payloadString = statusPayload.ToString(Formatting.None);
            
            // Generate HMAC signature of the request
            string signature = GenerateHmacSignature(payloadString, _intra_api_secret_key);
            
            // Prepare headers
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                {"X-Signature", signature}
            };

            // Started before the first request, so the time spent waiting on each request also
            // counts toward the timeout.
            Stopwatch stopwatch = Stopwatch.StartNew();
            try
            {
                // Checked only before each poll. A poll that starts just under the limit still
                // runs to completion, so the real wait can slightly exceed five minutes.
                while (stopwatch.ElapsedMilliseconds < awaitTaskCompletionTimeout)
                {
                    // A new message is built on each pass because an HttpRequestMessage can be
                    // sent only once.
                    using (HttpRequestMessage requestMessage = new HttpRequestMessage(HttpMethod.Post, url))
                    {
                        // Add signature header
                        foreach (var header in headers)
                        {
                            requestMessage.Headers.Add(header.Key, header.Value);
                        }
                        
                        // Fresh content with the same text each pass, since disposing the previous
                        // request also disposed its content.
                        requestMessage.Content = new StringContent(payloadString, Encoding.UTF8, "application/json");
                        
                        // A network exception here reaches the outer catch and ends polling at
                        // once; there is no retry.
                        HttpResponseMessage response = await client.SendAsync(requestMessage);
                        // Any non-2xx reply ends polling with a failure, including the timeout and
                        // 5xx cases listed below; none of them is retried.
                        if (!response.IsSuccessStatusCode)
                        {
                            string errorMessage;
                            switch (response.StatusCode)
                            {
                                case System.Net.HttpStatusCode.BadRequest:
                                    errorMessage = $"The {Name} endpoint returned bad request (400). Missing user_signature in request body.";
                                    break;
                                case System.Net.HttpStatusCode.Unauthorized:
                                    errorMessage = $"The {Name} endpoint returned unauthorized (401). Please check your authentication credentials.";
                                    break;
                                case System.Net.HttpStatusCode.Forbidden:
                                    errorMessage = $"The {Name} endpoint returned forbidden (403). Job doesn't belong to requesting user.";
                                    break;
                                case System.Net.HttpStatusCode.NotFound:
                                    errorMessage = $"The {Name} endpoint returned not found (404). Job not found.";
                                    break;
                                case System.Net.HttpStatusCode.RequestTimeout:
                                    errorMessage = $"The {Name} endpoint request timed out (408). The server took too long to respond.";
                                    break;
                                case System.Net.HttpStatusCode.GatewayTimeout:
                                    errorMessage = $"The {Name} endpoint is experiencing a gateway timeout (504). The service may be temporarily unavailable or overloaded.";
                                    break;
                                case System.Net.HttpStatusCode.BadGateway:
                                    errorMessage = $"The {Name} endpoint returned a bad gateway error (502). The upstream server may be down or misconfigured.";
                                    break;
                                case System.Net.HttpStatusCode.ServiceUnavailable:
                                    errorMessage = $"The {Name} endpoint is temporarily unavailable (503). The service may be under maintenance.";
                                    break;
                                case System.Net.HttpStatusCode.InternalServerError:
                                    errorMessage = $"The {Name} endpoint encountered an internal server error (500). Please try again later.";
                                    break;
                                default:
                                    // Unlisted codes fall back to the enum name and number. For
                                    // example, a 429 gives 'TooManyRequests (429)' followed by the
                                    // reason phrase.
                                    errorMessage = $"The {Name} endpoint returned an error: {response.StatusCode} ({(int)response.StatusCode}). {response.ReasonPhrase}";
                                    break;
                            }
                            
                            return (EndpointResponse.FailureResponse(errorMessage), endpointTaskId);
                        }

                        // A body that is not JSON throws here and ends polling through the outer
                        // catch.
                        JObject responseContent = JObject.Parse(await response.Content.ReadAsStringAsync());
                        JToken job_token = responseContent["job"];

                        if (job_token == null)
                        {
                            // Account and usage fields are still updated from a malformed reply
                            // before failing.
                            ProcessUserVerificationAndUsageInfo(responseContent, "Status check - ill-formed response");
                            return (EndpointResponse.FailureResponse($"The {Name} endpoint returned an ill-formed response - missing job object."), endpointTaskId);
                        }

                        var jobStatus = job_token["status"]?.ToString();

                        // Both a missing status and an empty status string count as malformed.
                        if (string.IsNullOrEmpty(jobStatus))
                        {
                            ProcessUserVerificationAndUsageInfo(responseContent, "Status check - ill-formed response");
                            return (EndpointResponse.FailureResponse($"The {Name} endpoint returned an ill-formed response - missing job status."), endpointTaskId);
                        }

                        // IN_QUEUE and IN_PROGRESS break out of the switch and go on to the delay.
                        // Every other status returns and ends polling.
                        switch (jobStatus)
                        {
                            case "IN_QUEUE":
                                // A missing position becomes -1 and takes the default branch. For
                                // example, position 3 gives '#3 in the queue.', 0 gives 'first in
                                // the queue', and a missing value gives 'is in the queue.'.
                                int queuePosition = job_token["position_in_queue"]?.Value<int>() ?? -1;
                                switch (queuePosition)
                                {
                                    case 0:
                                        // Baseten "in queue" can mean queued on server or within the replica, we don't know.
                                        job.SetStatus(JobStatus.Queued, "first in the queue");
                                        break;
                                    case int position when position > 0:
                                        job.SetStatus(JobStatus.Queued, $"#{queuePosition} in the queue.");
                                        break;
                                    default:
                                        job.SetStatus(JobStatus.Queued, "is in the queue.");
                                        break;
                                }
                                // Recorded only the first time the job is seen queued, so later
                                // polls keep the earliest local time.
                                if (job.Timings.QueuedAt == null)
                                {
                                    job.Timings.RecordQueued(DateTime.Now);
                                }
                                break;
                            case "IN_PROGRESS":
                                job.SetStatus(JobStatus.Running, "Task is being processed.");
                                // As with the queued time, only the first running poll records the
                                // time.
                                if (job.Timings.RunningAt == null)
                                {
                                    job.Timings.RecordRunning(DateTime.Now);
                                }
                                break;
                            case "COMPLETED":
                                
                                // Usage is processed before the result URL is checked, so it is
                                // updated even if the result turns out to be unusable.
                                ProcessUserVerificationAndUsageInfo(responseContent, "Status check - job completed");

                                // Parse timing info from job-level data if available
                                DateTime? dateCreated = null;
                                DateTime? dateResolved = null;
                                double? executionTime = null;

                                // Each of the three timing fields is parsed on its own, and a
                                // missing or unparsable field stays null. For example, with only
                                // time_execution "12.5" present, executionTime is 12.5 and both
                                // dates are null.
                                var timingInfo = job_token["timing_info"];
                                if (timingInfo != null && timingInfo.Type == JTokenType.Object)
                                {
                                    if (timingInfo["date_created"] != null && DateTime.TryParse(timingInfo["date_created"].ToString(), out DateTime created))
                                    {
                                        dateCreated = created;
                                    }
                                    if (timingInfo["date_resolved"] != null && DateTime.TryParse(timingInfo["date_resolved"].ToString(), out DateTime resolved))
                                    {
                                        dateResolved = resolved;
                                    }
                                    if (timingInfo["time_execution"] != null && double.TryParse(timingInfo["time_execution"].ToString(), out double exec))
                                    {
                                        executionTime = exec;
                                    }
                                }

                                // Record timing data if we have any
                                if (dateCreated != null || dateResolved != null || executionTime != null)
                                {
                                    job.Timings.RecordEndpointTiming(dateCreated, dateResolved, executionTime);
                                }

                                // Parse environmental info if available
                                double? energyKwh = null;
                                double? carbonKgCo2e = null;
                                double? waterL = null;
                                string workerLocation = null;

                                // Parsed the same way as the timing block: each field is
                                // independent and optional.
                                var environmentalInfo = job_token["environmental_info"];
                                if (environmentalInfo != null && environmentalInfo.Type == JTokenType.Object)
                                {
                                    if (environmentalInfo["energy_kwh"] != null && double.TryParse(environmentalInfo["energy_kwh"].ToString(), out double energy))
                                    {
                                        energyKwh = energy;
                                    }
                                    if (environmentalInfo["carbon_kgco2e"] != null && double.TryParse(environmentalInfo["carbon_kgco2e"].ToString(), out double carbon))
                                    {
                                        carbonKgCo2e = carbon;
                                    }
                                    if (environmentalInfo["water_l"] != null && double.TryParse(environmentalInfo["water_l"].ToString(), out double water))
                                    {
                                        waterL = water;
                                    }
                                    if (environmentalInfo["worker_location"] != null)
                                    {
                                        workerLocation = environmentalInfo["worker_location"].ToString();
                                    }
                                }

                                // Record environmental data if we have any
                                if (energyKwh != null || carbonKgCo2e != null || waterL != null || !string.IsNullOrEmpty(workerLocation))
                                {
                                    job.Environmental.RecordEndpointEnvironmental(energyKwh, carbonKgCo2e, waterL, workerLocation);
                                }

                                // Log all timing and environmental information at completion
                                string timingLogMessage = "Timing: ";
                                // Builds one debug line. exec shows 'N/A' when only dates were
                                // parsed. Execution time uses two decimals, so 12.5 is written as
                                // '12.50'.
                                if (job.Timings.HasEndpointTiming())
                                {
                                    timingLogMessage += $"exec={(executionTime?.ToString("F2") ?? "N/A")}s";
                                    if (dateCreated != null)
                                    {
                                        timingLogMessage += $", created={dateCreated.Value:HH:mm:ss}";
                                    }
                                    if (dateResolved != null)
                                    {
                                        timingLogMessage += $", resolved={dateResolved.Value:HH:mm:ss}";
                                    }
                                }
                                else
                                {
                                    timingLogMessage += "N/A";
                                }

                                string environmentalLogMessage = "Environmental: ";
                                // Each present value uses six decimals, for example 0.0012 kWh
                                // becomes 'energy=0.001200kWh'. The worker location is recorded
                                // but not included in this line.
                                if (job.Environmental.HasEnvironmentalData())
                                {
                                    List<string> envParts = new List<string>();
                                    if (energyKwh.HasValue)
                                    {
                                        envParts.Add($"energy={energyKwh.Value:F6}kWh");
                                    }
                                    if (carbonKgCo2e.HasValue)
                                    {
                                        envParts.Add($"carbon={carbonKgCo2e.Value:F6}kgCO2e");
                                    }
                                    if (waterL.HasValue)
                                    {
                                        envParts.Add($"water={waterL.Value:F6}L");
                                    }
                                    environmentalLogMessage += string.Join(", ", envParts);
                                }
                                else
                                {
                                    environmentalLogMessage += "N/A";
                                }

                                _log.LogDebug($"Job completed - {timingLogMessage}; {environmentalLogMessage}");

                                // Set before the result URL is checked, so the job is marked
                                // complete even on the two failure returns below.
                                job.SetStatus(JobStatus.Complete, "Task has been completed.");
                                
                                // Null when the job token is not a JSON object, which leads to the
                                // missing-URLs failure.
                                JObject output = job_token as JObject;
                                if (output != null && output.TryGetValue("result_urls", out JToken imageUrlsToken))
                                {
                                    JArray imageUrls = imageUrlsToken as JArray;
                                    if (imageUrls != null && imageUrls.Count > 0)
                                    {
                                        // Only the first entry of result_urls is used; any further
                                        // entries are ignored.
                                        string imageUrl = imageUrls.First.ToString();
                                        // Only an absolute URL is accepted, because
                                        // RetrieveEndpointTaskResult applies the same check before
                                        // downloading.
                                        if (Uri.IsWellFormedUriString(imageUrl, UriKind.Absolute))
                                        {
                                            return (EndpointResponse.SuccessResponse("Task completed."), imageUrl);
                                        }
                                        _log.LogError($"Result string is Ill-formed: {imageUrl}");
                                        return (EndpointResponse.FailureResponse($"The {Name} endpoint reported that the job has completed, but the result URL is invalid."), endpointTaskId);
                                    }
                                }
                                // Reached when result_urls is absent, is not an array, or is
                                // empty.
                                return (EndpointResponse.FailureResponse($"The {Name} endpoint reported that the job has completed, but the result URLs are missing or invalid."), endpointTaskId);
                            case "FAILED":
                                // Endpoint reported that the job failed (but the request to the endpoint succeeded)
                                ProcessUserVerificationAndUsageInfo(responseContent, "Status check - job failed");

                                var failureMessageToken = job_token["failure_message"];
                                // A missing failure_message leaves it null, so the status text
                                // ends in 'processing. ' with nothing after it.
                                string failureMessage = failureMessageToken == null ? null : failureMessageToken.ToString();

                                // The server's failure text is copied into both the job status and
                                // the returned message.
                                job.SetStatus(JobStatus.Failed, $"Task failed during processing. {failureMessage}");
                                return (EndpointResponse.FailureResponse($"The {Name} endpoint reported that the job failed. {failureMessage}"), endpointTaskId);
                            case "CANCELLED":
                                ProcessUserVerificationAndUsageInfo(responseContent, "Status check - job cancelled");
                                job.SetStatus(JobStatus.Cancelled, "Task was cancelled.");
                                return (EndpointResponse.FailureResponse($"The {Name} endpoint reported that the job was cancelled."), endpointTaskId);
                            case "TIMED_OUT":
                                ProcessUserVerificationAndUsageInfo(responseContent, "Status check - job timed out");
                                // An endpoint-side timeout is recorded as Failed; there is no
                                // separate job status for it.
                                job.SetStatus(JobStatus.Failed, "Task timed out on endpoint.");
                                return (EndpointResponse.FailureResponse($"The {Name} endpoint reported that the job timed out."), endpointTaskId);
                            default:
                                ProcessUserVerificationAndUsageInfo(responseContent, "Status check - unexpected job status");
                                // An unknown status ends polling without changing the job's
                                // status.
                                return (EndpointResponse.FailureResponse($"The {Name} endpoint reported an unexpected job status: {jobStatus}"), endpointTaskId);
                        }
                    }
                    // Only reached after a non-final status, which pauses for three seconds before
                    // the next poll.
                    await Task.Delay(awaitTaskCompletionUpdateDelay);
                }
                // The minutes are computed from the timeout: 300000 / 60000.0 = 5.0, shown as '5.0
                // minutes'. The job's status is not changed here.
                return (EndpointResponse.FailureResponse($"The plugin timed out waiting for job completion on {Name} endpoint after {awaitTaskCompletionTimeout / 60000.0:F1} minutes."), endpointTaskId);
            }
            catch (Exception ex)
            {
                // Catches network and JSON parse errors from any poll. The job keeps whatever
                // status the last successful poll set.
                return (EndpointResponse.FailureResponse($"An unexpected error occurred in AwaitEndpointTaskCompletion on {Name} endpoint with 'id' {endpointTaskId}: {ex.Message}"), endpointTaskId);
            }
        }

        /// <summary>
        /// Expects the result URL returned by AwaitEndpointTaskCompletion. It downloads that URL
        /// and wraps the decoded bitmap as the single image of a success response.
        /// </summary>
        public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
        {
            try
            {
                // Rejects a task id passed in by mistake, since a task id is not an absolute URL.
                if (!Uri.IsWellFormedUriString(endpointRetrieveId, UriKind.Absolute))
                {
                    return EndpointResponse.FailureResponse($"The {Name} endpoint provided a endpointRetrieveId that is not a valid URL: {endpointRetrieveId}");
                }

                // DownloadImageAsync returns null for a non-2xx reply or undecodable bytes, and
                // rethrows exceptions after logging them. Those exceptions are turned into failure
                // responses below.
                SKBitmap image = await DownloadImageAsync(endpointRetrieveId);
                if (image == null)
                {
                    return EndpointResponse.FailureResponse($"The plugin failed to retrieve and convert the image from {Name} endpoint at {endpointRetrieveId}");
                }

                var response = EndpointResponse.SuccessResponse("Successfully retrieved the workflow result.");
                // The response always carries exactly one image on success.
                response.Images = new List<SKBitmap> { image };
                return response;
            }
            catch (HttpRequestException httpEx)
            {
                return EndpointResponse.FailureResponse($"HTTP error occurred on {Name} endpoint: '{httpEx.Message}'");
            }
            catch (Exception ex)
            {
                return EndpointResponse.FailureResponse($"An unexpected error occurred on {Name} endpoint in RetrieveEndpointTaskResult with 'endpointRetrieveId' {endpointRetrieveId}: {ex.Message}");
            }
        }

        /// <summary>
        /// Fetches the URL with its own client and decodes the bytes with SkiaSharp. Failures it
        /// can describe are logged and returned as null; exceptions are logged and rethrown to the
        /// caller.
        /// </summary>
        private async Task<SKBitmap> DownloadImageAsync(string imageUrl)
        {
            try
            {
                using (var httpClient = new HttpClient())
                {
                    HttpResponseMessage response = await httpClient.GetAsync(imageUrl);

                    if (!response.IsSuccessStatusCode)
                    {
                        _log.LogError($"Failed to download image from {imageUrl}. Status code: {response.StatusCode}");
                        return null;
                    }

                    // The whole body is read into memory before decoding.
                    byte[] imageBytes = await response.Content.ReadAsByteArrayAsync();

                    using (var stream = new MemoryStream(imageBytes))
                    {
                        // SKBitmap.Decode returns null when the bytes are not an image format it
                        // recognises, which is handled by the check below.
                        SKBitmap skBitmap = SKBitmap.Decode(stream);

                        if (skBitmap == null)
                        {
                            _log.LogError($"Failed to convert downloaded image to SKBitmap from {imageUrl}.");
                            return null;
                        }

                        return skBitmap;
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                _log.LogError($"HTTP error while downloading image from {imageUrl}: {ex.Message}");
                // Rethrown after logging so the caller can report an HTTP-specific message.
                throw;
            }
            catch (Exception ex)
            {
                _log.LogError($"Error while processing image download from {imageUrl}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Hex-encoded lowercase HMAC-SHA256 of the UTF-8 text, for example always 64 characters.
        /// </summary>
        private string GenerateHmacSignature(string payload, string secretKey)
        {
            // Both the key and the payload are turned into bytes as UTF-8, so the server must sign
            // with the same encoding for the signatures to match.
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secretKey)))
            {
                byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                // BitConverter writes bytes as uppercase pairs separated by dashes. Removing the
                // dashes and lowercasing gives plain hex, for example bytes AB 01 give 'AB-01',
                // then 'ab01'.
                return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Shared by the ping, initialize and status handlers to copy account state from any reply.
        /// The context string only prefixes the log lines.
        /// </summary>
        private void ProcessUserVerificationAndUsageInfo(JObject responseJson, string context)
        {
            // Check if user is verified
            var userVerifiedToken = responseJson["user_verified"];
            // A missing user_verified gives null, which leaves MayAccessCloudEngine unchanged.
            bool? userVerified = userVerifiedToken == null ? (bool?) null : userVerifiedToken.Value<bool>();

            // An unverified user returns early, so the usage properties keep their previous values
            // and endpoint_info is not logged.
            if ( userVerified == false )
            {
                _log.LogError($"{context} - Your account is not authorized to use the Pseudorandom Cloud");
                MayAccessCloudEngine = false;
                return;
            }
            else if (userVerified == true)
            {
                MayAccessCloudEngine = true;
            }

            // Log endpoint info if available
            var endpointInfoToken = responseJson["endpoint_info"];
            // endpoint_info is used only for a debug line, and only when both id and name are
            // non-empty.
            if (endpointInfoToken != null && endpointInfoToken.Type == JTokenType.Object)
            {
                string endpointId = endpointInfoToken["id"]?.ToString();
                string endpointName = endpointInfoToken["name"]?.ToString();
                if (!string.IsNullOrEmpty(endpointId) && !string.IsNullOrEmpty(endpointName))
                {
                    _log.LogDebug($"{context} - Endpoint: {endpointName} (ID: {endpointId})");
                }
            }

            // Parse usage info if available
            var usageInfoToken = responseJson["usage_info"];
            // A missing usage_info, a non-object value or an empty object all go to the else
            // branch, which resets all three usage properties to null.
            if (usageInfoToken != null && usageInfoToken.Type == JTokenType.Object && usageInfoToken.HasValues)
            {
                if (usageInfoToken is JObject usageInfo)
                {
                    // Missing counts default to 0, so a partial usage_info shows zero instead of
                    // unknown. For example, {"tokens_used": 5} gives 5 used and 0 allotted.
                    int tokensUsed = usageInfo["tokens_used"]?.Value<int>() ?? 0;
                    int tokensAllotted = usageInfo["tokens_allotted"]?.Value<int>() ?? 0;
                    string subscriptionPeriodEnd = usageInfo["subscription_current_period_end"]?.ToString();
                    
                    UsageTokensUsed = tokensUsed;
                    UsageTokensAllotted = tokensAllotted;
                    
                    // TryParse fails on a null or unparsable string, which clears the period end.
                    // ToLocalTime treats a parsed value without zone information as UTC when
                    // converting to local time.
                    if (DateTime.TryParse(subscriptionPeriodEnd, out var parsedDate))
                    {
                        UsagePeriodEnd = parsedDate.ToLocalTime();
                    }
                    else
                    {
                        UsagePeriodEnd = null;
                    }
                    
                    // Logs the raw period-end text as received, not the converted local value.
                    _log.LogDebug($"{context} - Tokens used: {tokensUsed}; Tokens Allotted: {tokensAllotted}; Subscription period ends: {subscriptionPeriodEnd}");
                }
            }
            else
            {
                // Clearing here means a reply without usage data shows the usage as unknown rather
                // than keeping stale numbers.
                UsageTokensUsed = null;
                UsageTokensAllotted = null;
                UsagePeriodEnd = null;
            }
        }
    }
}
