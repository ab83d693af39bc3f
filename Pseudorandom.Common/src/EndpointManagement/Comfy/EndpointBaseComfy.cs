using System;
using System.Collections.Concurrent;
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
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;

namespace Pseudorandom.Common.EndpointManagement.Comfy
{
	public abstract class EndpointBaseComfy : EndpointBase
	{
		#region URL Stuff
		internal string _urlHostname;
		internal int _urlPort;

		// AuthToken represents a sort of Authentication Bearer. It's all we have to match
		// we do for authenticating Intent into some downstream Endpoint that isn't us (Comfy is one of them.)
		public abstract string AuthToken { get; set; }

		// return the "image" value. Which is the command string wrapped in the Comfy JSON API.
		internal abstract Task<string> ExportSnapshot(Snapshot snapshot);
		#endregion

		#region URL Getters/Setters
		public virtual string UrlHostname
		{
			get
			{
				return _urlHostname;
			}
			set
			{
				if (_urlHostname != value)
				{
					if (value.EndsWith("/"))
					{
						value = value.TrimEnd('/');
					}
					_urlHostname = value;
					// Hostname and port are not bound on their own; listeners are told that the
					// combined UrlAPI changed.
					OnPropertyChanged(nameof(UrlAPI));
				}
			}
		}

		public virtual int UrlPort
		{
			get
			{
				return _urlPort;
			}
			set
			{
				if (_urlPort != value)
				{
					_urlPort = value;
					OnPropertyChanged(nameof(UrlAPI));
				}
			}
		}

		public string UrlAPI
		{
			get
			{
				if (UrlPort > 0)
				{
					return string.Format("{0}:{1}", _urlHostname, _urlPort);
				}
				else
				{
					return _urlHostname ?? "";
				}
			}
		}
		#endregion

		#region Methods

		public override async Task<bool> Ping()
		{
			var testResult = await ComfyEndpointTester.TestForHealthCheck(this, UrlHostname, UrlPort, AuthToken, _log);
			if (testResult.Success)
				_log.LogTrace("Pinging '" + Name + "' successful: " + testResult.DetailedError);
			else
				_log.LogError("Pinging '" + Name + "' failed: " + testResult.Message + ". " + testResult.DetailedError);
			return testResult.Success;
		}

		public override async Task<bool> FetchAffordances()
		{
			try
			{
				// The HttpClient is static and shared by every instance, so the token is set
				// on each request rather than on the client.
				HttpResponseMessage response = await SendWithAuthAsync(HttpMethod.Get, UrlAPI + "/api/pseudorandom/affordances");

				if (response.IsSuccessStatusCode)
				{
					var responseData = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(await response.Content.ReadAsStringAsync());

					if (responseData != null)
					{
						// Copy the keys and values to the local dictionary
						foreach (var key in responseData.Keys)
						{
							// Keys are merged into the existing dictionary; categories the server
							// no longer reports stay from earlier fetches.
							affordances[key] = responseData[key];
						}
						_log.LogTrace($"Fetching affordances for {Name} succeeded: {responseData}");
						return true;
					}
					else
					{
						_log.LogError($"Fetching affordances for {Name} failed. Server responded but did not provided expected affordances: {responseData}");
					}
				}
				else
				{
					if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
					{
						_log.LogError("Fetching affordances for " + Name + " failed. Ensure that the ComfyUI server has Pseudocomfy installed.");
					}
					else
					{
						_log.LogError($"Fetching affordances for {Name} failed. Server responded with status code: {response.StatusCode}");
					}
				}
			}
			catch (HttpRequestException)
			{
				// A network error is logged at Debug, not Error, so an unreachable server does not
				// fill the log.
				_log.LogDebug($"Fetching affordances for " + Name + " failed. A network error occurred - no response from " + UrlAPI + ".");
			}
			catch (Exception ex)
			{
				_log.LogError(ex, $"Fetching affordances for " + Name + " failed. unexpectedly: " + ex.Message);
			}

			return false;
		}
		private readonly SemaphoreSlim _affordancesFetchSemaphore = new(1,1);

		/// <summary>
		/// Double-checked locking: the unlocked check skips the semaphore once affordances exist,
		/// and the check inside the lock stops concurrent validators from fetching twice.
		/// </summary>
		private async Task<bool> GuardedFetchAffordances()
		{
			// fast path
			if (affordances != null && affordances.Count > 0) return true;

			await _affordancesFetchSemaphore.WaitAsync();
			try
			{
				// re-check after acquiring lock
				if (affordances != null && affordances.Count > 0)
				{
					_log.LogTrace("Affordances for endpoint '{Endpoint}' were populated by another thread while waiting for semaphore.", Name);
					return true;
				}

				_log.LogDebug($"Attempting to fetch affordances for endpoint '{Name}' (triggered by validator).", Name);
				var fetched = await FetchAffordances();
				if (!fetched)
				    _log.LogWarning("FetchAffordances returned false for endpoint '{Endpoint}'.", Name);
			    return fetched;
			}
			finally
			{
				_affordancesFetchSemaphore.Release();
			}
		}

		/// <summary>
		/// Checks run in order: the AffordsAllWorkflows flag, then a null workflow, then empty
		/// requirements; only after that is the server asked for affordances.
		/// </summary>
		public override async Task<(bool present, string message)> ProvidesRequiredAffordances(Workflow workflow)
		{
			if (AffordsAllWorkflows)
			{
				_log.LogTrace("Endpoint '{Endpoint}' declares all workflows supported via AffordsAllWorkflows flag.", Name);
				return (true, "declares all workflows supported");
			}

			if (workflow == null)
			{
				_log.LogTrace("Endpoint '{Endpoint}': workflow is null, returning success.", Name);
				return (true, "no workflow provided");
			}

			if (workflow._endpointRequirements == null || workflow._endpointRequirements.Count == 0)
			{
				_log.LogTrace("Endpoint '{Endpoint}': workflow has no requirements, returning success.", Name);
				return (true, "no requirements");
			}

			// Ensure we have affordances; try a best-effort fetch first
			if (affordances == null || affordances.Count == 0)
			{
				_log.LogDebug("Affordances empty for endpoint '{Endpoint}'; attempting best-effort fetch.", Name);
				await GuardedFetchAffordances();

				// still empty after attempt -> cannot satisfy concrete requirements
				if (affordances == null || affordances.Count == 0)
				{
					string message = $"Server reports no affordances; cannot satisfy workflow requirements. Set AffordsAllWorkflows or call FetchAffordances manually.";
					_log.LogWarning("Endpoint '{Endpoint}': {Msg}", Name, message);
					return (false, message);
				}
			}

			// Snapshot keys and normalize lists
			var serverAffordances = new Dictionary<string, List<string>>();
			// The lists are copied so a concurrent fetch that changes affordances cannot alter
			// them mid-check; null lists become empty ones.
			foreach (var kv in affordances)
			{
				serverAffordances[kv.Key] = kv.Value != null ? new List<string>(kv.Value) : new List<string>();
			}

			// Build workflow requirement set (only concrete download urls count)
			var requirements = new Dictionary<string, List<string>>();
			foreach (var req in workflow._endpointRequirements)
			{
				// Requirements with no provenance or an empty DownloadUrl are skipped and never
				// cause a failure.
				if (req.Provenance != null && !string.IsNullOrEmpty(req.Provenance.DownloadUrl))
				{
					if (!requirements.ContainsKey(req.Category))
						requirements[req.Category] = new List<string>();
					requirements[req.Category].Add(req.Requirement);
				}
			}

			int verifiedCount = 0;
			// Returns at the first unmet requirement, so the message names only that one.
			foreach (var category in requirements.Keys)
			{
				if (!serverAffordances.ContainsKey(category))
				{
					_log.LogDebug($"Endpoint '{Name}': workflow requirement '{category}' is not supported by this server.");
					return (false, $"The Workflow requirement '{category}' is not supported by this server.");
				}

				var requiredIds = requirements[category];
				var providedList = serverAffordances[category];
				bool isCustomNodes = string.Equals(category, "custom_nodes", StringComparison.OrdinalIgnoreCase);

				foreach (var requiredId in requiredIds)
				{
					bool foundMatch;

					// Only custom_nodes is matched case-insensitively, with null on either side
					// treated as an empty string; other categories need an exact ordinal match.
					if (isCustomNodes)
					{
						// case-insensitive comparison only for custom_nodes
						foundMatch = providedList.Any(affordance => string.Equals(affordance?.ToLowerInvariant() ?? string.Empty, requiredId?.ToLowerInvariant() ?? string.Empty, StringComparison.Ordinal));
					}
					else
					{
						// exact match for other categories (keeps things conservative)
						foundMatch = providedList.Contains(requiredId);
					}

					if (!foundMatch)
					{
						_log.LogDebug($"Endpoint '{Name}': workflow requirement '{category}:{requiredId}' is not supported by this server.");
						return (false, $"The Workflow requirement '{category}:{requiredId}' is not supported by this server.");
					}

					verifiedCount++;
				}
			}

			_log.LogTrace($"Endpoint '{Name}': all {verifiedCount} workflow requirements are supported by this server.");
			return (true, $"{verifiedCount} workflow requirements are supported by this server.");
		}


		// returns "image" the workflow commands as a string of raw JSON which should be passed to Comfy
		public override async Task<(EndpointResponse response, StringContent content)> PrepareEndpointPayload(Snapshot snapshot, Workflow? workflow, int seed)
		{
			_log.LogTrace("PrepareEndpointPayload initiated.");

			// This will look in the snapshot and serialize it to make it compatible with Comfy
			string exportedSnapshot = await ExportSnapshot(snapshot);
			if (exportedSnapshot == null)
			{
				return (EndpointResponse.FailureResponse("Failed to upload snapshot."), null);
			}
			// This will take the exported snapshot, and merge it into the workflow. The result is a compatible set of
			// instructions for Comfy and calling it "raw json" payload.
			string workflowJson = workflow.ToComfyWorkflowJsonString(exportedSnapshot, seed);

			// The server expects the workflow wrapped as {"prompt": ...}; Parse throws if the
			// workflow string is not valid JSON.
			var jsonObject = new Newtonsoft.Json.Linq.JObject
			{
				["prompt"] = Newtonsoft.Json.Linq.JToken.Parse(workflowJson)
			};

			string json = jsonObject.ToString(Newtonsoft.Json.Formatting.None);

			var content = new StringContent(json, Encoding.UTF8, "application/json");
			return (EndpointResponse.SuccessResponse("Payload prepared"), content);
		}

		public override async Task<(EndpointResponse response, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload)
		{
			_log.LogTrace("InitializeEndpointTask initiated.");

			try
			{
				// Perform the HTTP POST request
				HttpResponseMessage response = await SendWithAuthAsync(HttpMethod.Post, UrlAPI + "/prompt", endpointPayload);

				// Check if the request was successful
				if (!response.IsSuccessStatusCode)
				{
					// ComfyUI did not successfully queue the request, usually this is because the workflow was garbage, or has malformed data, etc.
					var responseBody = await response.Content.ReadAsStringAsync();

					// Only a 400 whose body contains "invalid_prompt" is parsed for error.message
					// and error.details; any other 400 falls through to the generic text below.
					if (response.StatusCode == HttpStatusCode.BadRequest && responseBody.Contains("invalid_prompt"))
					{
						try
						{
							var errorJson = Newtonsoft.Json.Linq.JObject.Parse(responseBody);
							string errorMessage = errorJson["error"]?["message"]?.ToString();
							string errorDetails = errorJson["error"]?["details"]?.ToString();

							if (string.IsNullOrEmpty(errorMessage)) errorMessage = "None provided.";
							if (string.IsNullOrEmpty(errorDetails)) errorDetails = "None provided.";

							return (EndpointResponse.FailureResponse($"Comfy refused this workflow with the message '{errorMessage}: {errorDetails}'"), "");
						}
						catch (Newtonsoft.Json.JsonException)
						{
							// Failed to parse, fall back to the raw string
							return (EndpointResponse.FailureResponse("Comfy refused this workflow for some reason: " + responseBody), "");
						}
					}

					string errorMessageStr = "";
					switch (response.StatusCode)
					{
						case HttpStatusCode.NotFound:
							errorMessageStr = "Endpoint not found (404). The URL or route might be incorrect: " + responseBody;
							break;
						case HttpStatusCode.BadRequest:
							errorMessageStr = "Bad request (400). The request might be malformed: " + responseBody;
							break;
						case HttpStatusCode.Unauthorized:
							errorMessageStr = "Unauthorized (401). Authentication is required or credentials are invalid: " + responseBody;
							break;
						case HttpStatusCode.Forbidden:
							errorMessageStr = "Forbidden (403). The server understood the request, but is refusing to fulfill it: " + responseBody;
							break;
						case HttpStatusCode.InternalServerError:
							errorMessageStr = "Internal server error (500). The server encountered an unexpected condition: " + responseBody;
							break;
						case HttpStatusCode.ServiceUnavailable:
							errorMessageStr = "Service unavailable (503). The server is currently unable to handle the request: " + responseBody;
							break;
						default:
							errorMessageStr = $"Request failed with status code {response.StatusCode}: {responseBody}";
							break;
					}

					return (EndpointResponse.FailureResponse(errorMessageStr), "");
				}

				// get the prompt_id from response
				string jsonResponse = await response.Content.ReadAsStringAsync();
				// On success the body must hold prompt_id; that id is the task id used for queue
				// polling and the history lookup.
				var jsonObject = Newtonsoft.Json.Linq.JObject.Parse(jsonResponse);
				string promptId = jsonObject["prompt_id"]?.ToString();
				if (string.IsNullOrEmpty(promptId))
				{
					// Could not find prompt_id in the parsed JSON
					return (EndpointResponse.FailureResponse("Failed to fetch 'prompt_id' in Comfy API response."), "");
				}

				return (EndpointResponse.SuccessResponse($"Comfy API task initialized with id: " + promptId), promptId);
			}
			catch (HttpRequestException httpEx)
			{
				// Handle specific HTTP request-related exceptions
				if (httpEx.InnerException is SocketException socketEx)
				{
					switch (socketEx.SocketErrorCode)
					{
						case SocketError.ConnectionRefused:
							return (EndpointResponse.FailureResponse("Server is not running at the specified address and port: " + UrlAPI), "");

						case SocketError.TimedOut:
							return (EndpointResponse.FailureResponse("Server request timed out. It may not be running at the specified address and port: " + UrlAPI), "");

						case SocketError.HostNotFound:
							return (EndpointResponse.FailureResponse("Could not connect to server. The host name could not be resolved: " + UrlAPI), "");

						default:
							return (EndpointResponse.FailureResponse("Could not connect to server. Socket exception occurred: " + socketEx.Message), "");
					}
				}
				else
				{
					// For other HTTP request exceptions
					return (EndpointResponse.FailureResponse("HTTP request failed: " + httpEx.Message), "");
				}
			}
			catch (Exception ex)
			{
				// General exception handling for unexpected errors
				return (EndpointResponse.FailureResponse("An unexpected error occurred in InitializeEndpointTask: " + ex.Message), "");
			}
		}

		private static readonly HttpClient client = new HttpClient();

		private Task<HttpResponseMessage> SendWithAuthAsync(HttpMethod method, string url, HttpContent content = null)
		{
			var request = new HttpRequestMessage(method, url) { Content = content };
			if (AuthToken != null)
			{
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AuthToken);
			}
			return client.SendAsync(request);
		}

		// 360 seconds is 6 minutes which is a reasonable timeout for an image generation task
		private static readonly int awaitTaskCompletionUpdateDelay = 1000;
		/// <summary>
		/// Polls once a second for up to 360000 ms; the timeout is measured by the stopwatch, so
		/// slow requests count against it.
		/// </summary>
		private static readonly int awaitTaskCompletionTimeout = 360000;

		public override async Task<(EndpointResponse response, string endpointTaskId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();

			try
			{
				while (stopwatch.ElapsedMilliseconds < awaitTaskCompletionTimeout)
				{
					HttpResponseMessage response;
					try
					{
						response = await SendWithAuthAsync(HttpMethod.Get, UrlAPI + "/queue");
						response.EnsureSuccessStatusCode();
					}
					catch (Exception ex)
					{
						// Any failed queue request ends the wait at once rather than retrying on
						// the next tick.
						return (EndpointResponse.FailureResponse("Error checking queue status: " + ex.Message), endpointTaskId);
					}

					string queueJsonStr = await response.Content.ReadAsStringAsync();
					Newtonsoft.Json.Linq.JObject queueObj = Newtonsoft.Json.Linq.JObject.Parse(queueJsonStr);

					// Check if the specified prompt_id is in queue_running or queue_pending
					var queueRunning = queueObj["queue_running"];
					var queuePending = queueObj["queue_pending"];

					// try finding by endpointTaskId
					bool foundInRunning = queueRunning.Any(item => item[1]?.ToString() == endpointTaskId);
					bool foundInPending = queuePending.Any(item => item[1]?.ToString() == endpointTaskId);
					if (foundInPending)
					{
						job.SetStatus(JobStatus.Queued, "in the queue");
						// Only record the timestamp the first time this becomes true
						if (job.Timings.QueuedAt == null) { job.Timings.RecordQueued(DateTime.Now); }

					}
					if (foundInRunning)
					{
						job.SetStatus(JobStatus.Running, "Task is running on Comfy");
						// Only record the timestamp the first time this becomes true
						if (job.Timings.RunningAt == null) { job.Timings.RecordRunning(DateTime.Now); }
					}

					// the endpointTaskId which was defined as the Comfy prompt_id no longer exists in either queue, the render must be done!
					if (!foundInRunning && !foundInPending)
					{
						return (EndpointResponse.SuccessResponse("Comfy API task has completed."), endpointTaskId);
					}

					await Task.Delay(awaitTaskCompletionUpdateDelay); // Wait X second before checking again
				}

				return (EndpointResponse.FailureResponse("Timeout waiting for endpoint task completion."), endpointTaskId);
			}
			catch (Exception ex)
			{
				return (EndpointResponse.FailureResponse($"An unexpected error occurred in AwaitEndpointTaskCompletion with 'prompt_id' {endpointTaskId}: {ex.Message}"), endpointTaskId);
			}
		}


		public override async Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId)
		{
			try
			{
				// Fetch the history
				HttpResponseMessage response = await SendWithAuthAsync(HttpMethod.Get, UrlAPI + "/history");
				response.EnsureSuccessStatusCode();

				string historyJsonStr = await response.Content.ReadAsStringAsync();
				Newtonsoft.Json.Linq.JToken jobResults = null;

				// Parse the history to check for the prompt_id (via the endpointRetrieveId which should be that Id by now)
				try
				{
					var historyJsonObject = Newtonsoft.Json.Linq.JObject.Parse(historyJsonStr);

					// Check if the prompt_id is a key in the history
					if (!historyJsonObject.ContainsKey(endpointRetrieveId))
					{
						return EndpointResponse.FailureResponse("A completed task was not found in Comfy's history, and may have failed to run properly. Check your Comfy console for details. 'prompt_id' " + endpointRetrieveId);
					}
					jobResults = historyJsonObject[endpointRetrieveId];
				}
				catch (Exception ex)
				{
					return EndpointResponse.FailureResponse($"Failed to parse Comfy's history data for 'prompt_id' {endpointRetrieveId}: {ex.Message}");
				}

				// Download the image
				try
				{
					var imageResults = await GetImagesFromComfyJobResults(jobResults);
					EndpointResponse result = EndpointResponse.SuccessResponse($"Comfy successfully ran the workflow and produced {imageResults.Count} images.");
					result.Images = imageResults;

					// An empty result counts as a failure; throwing here routes it through the
					// download-failure message below.
					if (result.Images.Count == 0)
					{
						throw new InvalidOperationException("No images were found in the Comfy job results.");
					}

					return result;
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

		private async Task<List<SkiaSharp.SKBitmap>> GetImagesFromComfyJobResults(Newtonsoft.Json.Linq.JToken jobResults)
		{
			var results = new List<SkiaSharp.SKBitmap>();
			var outputs = jobResults["outputs"] as Newtonsoft.Json.Linq.JObject;

			if (outputs == null)
			{
				throw new InvalidOperationException("Invalid JSON structure: 'outputs' is missing or not an object.");
			}

			foreach (var outputItem in outputs)
			{
				var outputObj = outputItem.Value as Newtonsoft.Json.Linq.JObject;
				if (outputObj != null)
				{
					var images = outputObj["images"] as Newtonsoft.Json.Linq.JArray;
					if (images != null)
					{
						foreach (var image in images)
						{
							var imageObj = image as Newtonsoft.Json.Linq.JObject;
							if (imageObj == null)
							{
								throw new InvalidOperationException("Invalid JSON structure: An item in 'images' is not an object.");
							}

							string filename = imageObj["filename"]?.ToString();
							string type = imageObj["type"]?.ToString();

							// Only entries of type "output" are downloaded; other types, or
							// entries missing a filename, are skipped without error.
							if (type == "output" && !string.IsNullOrEmpty(filename))
							{
								SkiaSharp.SKBitmap skBmp = await DownloadImage(filename, type);
								results.Add(skBmp);
							}
						}
					}
				}
			}

			return results;
		}



		private async Task<SkiaSharp.SKBitmap> DownloadImage(string filename, string type)
		{
			try
			{
				// Create the query string with escaped values
				var queryParams = new Dictionary<string, string>
				{
					{ "filename", filename },
					{ "type", type }
				};

				// Values are escaped with Uri.EscapeDataString, so file names with spaces or '&'
				// survive in the query string.
				string queryString = string.Join("&", queryParams.Select(kvp =>
					kvp.Key + "=" + Uri.EscapeDataString(kvp.Value)));

				// Construct the URL
				string url = UrlAPI + "/view?" + queryString;

				// Make the HTTP GET request
				HttpResponseMessage response = await SendWithAuthAsync(HttpMethod.Get, url);
				response.EnsureSuccessStatusCode(); // Ensure the response is successful

				// read the raw bytes and convert them to an Image preferring SKBitmap, 
				// which is cross platform (PNG bytes) and easily convertible to Bitmap for WinForms
				return SkiaSharp.SKBitmap.Decode(await response.Content.ReadAsByteArrayAsync());
			}
			catch (HttpRequestException httpEx)
			{
				// Handle HTTP request-related exceptions (e.g., network errors)
				throw new HttpRequestException($"Failed to download image '{filename}' of type '{type}': {httpEx.Message}", httpEx);
			}
			catch (Exception ex)
			{
				// Handle other exceptions (e.g., parsing errors)
				throw new InvalidOperationException($"An error occurred while processing image '{filename}' of type '{type}': {ex.Message}", ex);
			}
		}
		#endregion
	}
}
