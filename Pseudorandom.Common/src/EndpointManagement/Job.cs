/*
 * Represents one generation request sent to an endpoint. The constructor assigns an id, a per-job
 * logger and the local start time, sets the status to Initialized, and builds an analytics
 * dictionary from the endpoint, snapshot, workflow and seed. Changes to status and message raise
 * both PropertyChanged and OnStatusChanged, so observers see every update. GetAnalyticsJsonString
 * should run after the timing and environmental trackers have been filled in. It adds execution
 * time, per-phase timings, endpoint timing, environmental figures and the final status to that
 * same dictionary, then serializes it to compact JSON.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Pseudorandom.Common.EndpointManagement
{
	public class Job : INotifyPropertyChanged
	{
		public delegate void StatusChangedHandler(Job job);
		public event StatusChangedHandler OnStatusChanged;

		public Guid Id { get; private set; }

		private EndpointBase _endpoint;
		public EndpointBase Endpoint
		{
			get => _endpoint;
			private set => _endpoint = value;
		}

		private JobStatus _status;
		public JobStatus Status
		{
			get => _status;
			// Each assignment fires both notifications, even when the value does not change. The
			// constructor's assignment fires before anything outside the object can have
			// subscribed.
			private set
			{
				_status = value;
				OnPropertyChanged(nameof(Status));
				OnStatusChanged?.Invoke(this);
			}
		}

		private string _statusMessage = string.Empty;
		public string StatusMessage
		{
			get => _statusMessage;
			private set
			{
				_statusMessage = value;
				OnPropertyChanged(nameof(StatusMessage));
				OnStatusChanged?.Invoke(this);
			}
		}

		private readonly ILogger _log;

		private DateTime _initializedAt;
		public DateTime InitializedAt 
		{ 
			get => _initializedAt; 
			private set => _initializedAt = value;
		}
		/// <summary>
		/// Both sides use local time, like InitializedAt. GetAnalyticsJsonString falls back to this
		/// value when no phase timing has been recorded.
		/// </summary>
		public TimeSpan TimeSinceInitialized => DateTime.Now - _initializedAt;

		/// <summary>
		/// Gets the detailed timing information for this job
		/// </summary>
		public JobTimingsInfo Timings { get; private set; }

		/// <summary>
		/// Gets the environmental impact information for this job
		/// </summary>
		public JobEnvironmentalInfo Environmental { get; private set; }

		public Job(EndpointBase endpoint, WorkflowManagement.Workflow workflow, SnapshotManagement.Snapshot snapshot, int seed)
		{
			Id = Guid.NewGuid();
			// Id must be assigned first because the logger is built from it.
			_log = LoggerHelper.CreateLoggerWithJobId(Id);

			Endpoint = endpoint;
			InitializedAt = DateTime.Now;
			// Status and StatusMessage go through their setters, so each of these assignments
			// raises both events.
			Status = JobStatus.Initialized;
			StatusMessage = string.Empty;
			
			// Initialize timing tracker
			Timings = new JobTimingsInfo(InitializedAt, snapshot?.Metadata?.Timings);

			// Initialize environmental metrics
			Environmental = new JobEnvironmentalInfo();

			// Initialize analytics object
			InitializeAnalytics(endpoint, workflow, snapshot, seed);
		}

		/// <summary>
		/// The status is set before the message, so OnStatusChanged fires twice per call and the
		/// first firing still carries the previous message. A failure is logged only at debug
		/// level.
		/// </summary>
		public void SetStatus(JobStatus status, string message)
		{
			Status = status;
			StatusMessage = message;

			if (status == JobStatus.Failed)
			{
				_log.LogDebug($"Job failed: {message}");
			}
		}

		public Dictionary<string, object> Analytics { get; private set; }

		/// <summary>
		/// Runs once from the constructor, after Id and _initializedAt are set, because both go
		/// into the top-level entries. Endpoint and snapshot must be non-null here. The
		/// date_completed written now is replaced by GetAnalyticsJsonString.
		/// </summary>
		private void InitializeAnalytics(EndpointBase endpoint, WorkflowManagement.Workflow workflow, SnapshotManagement.Snapshot snapshot, int seed)
		{
			// Endpoint analytics object
			object GetEndpointUrlAPI(EndpointBase ept)
			{
				// The property is looked up by reflection, so endpoint types without UrlAPI still
				// work. A missing property and a null or empty value both give false, so url_api
				// is either a non-empty string or false.
				var urlApiProp = ept.GetType().GetProperty("UrlAPI");
				if (urlApiProp != null)
				{
					var urlApiValue = urlApiProp.GetValue(ept) as string;
					return !string.IsNullOrEmpty(urlApiValue) ? (object)urlApiValue : false;
				}
				return false; // Property does not exist
			}
			var endpointAnalytics = new Dictionary<string, object>
			{
				{ "name", endpoint.Name },
				{ "id", endpoint.ID.ToString() },
				{ "is_package_export", endpoint.IsPackageExportEndpoint },
				{ "url_api", GetEndpointUrlAPI(endpoint) }
			};

			// Snapshot analytics object
			var snapshotAnalytics = new Dictionary<string, object>
			{
				{ "width", snapshot.Width },
				{ "height", snapshot.Height },
				{ "scene_prompt", snapshot.ScenePrompt },
				{ "style_prompt", snapshot.StylePrompt },
				{ "negative_prompt", snapshot.NegativePrompt },
				{ "map_count", snapshot.RegionalGuidanceCount },
				{ "map_prompts", snapshot.GetRegionalGuidanceTextPrompts() }
			};

			// Workflow analytics object
			List<KeyValuePair<string, string>> GetWorkflowVariables(WorkflowManagement.Workflow wkflw)
			{
				var wkflwVariables = new List<KeyValuePair<string, string>>();

				var wkflwBindingStrings = wkflw.GetVariableBindingStrings();
				foreach (var bindingString in wkflwBindingStrings)
				{
					var bindingVariable = wkflw.GetVariable(bindingString);
					// Each binding string is resolved to its variable, and the value is rendered
					// as text according to its type. For example, Int 3 becomes "3" and Float 0.5
					// becomes "0.5"; unrecognised types get a fixed marker string.
					var bindingString_Value = bindingVariable.Type switch
					{
						WorkflowManagement.VariableType.Int => $"{bindingVariable.IntValue}",
						WorkflowManagement.VariableType.Float => bindingVariable.FloatValue.ToString("G"), // "G" removes unnecessary trailing zeros but allow exponent
						WorkflowManagement.VariableType.String => bindingVariable.StringValue,
						_ => "Unknown VariableType",
					};

					// A list of pairs keeps the binding order and allows repeated binding strings.
					wkflwVariables.Add(new KeyValuePair<string, string>(bindingString, bindingString_Value));
				}

				return wkflwVariables;
			}
			// A null workflow becomes false rather than null, so the key always carries a value.
			object workflowAnalytics = workflow is null ? (object)false : new Dictionary<string, object>
			{
				{ "name", workflow.Name },
				{ "unique_id", workflow.UniqueId },
				{ "variables", GetWorkflowVariables(workflow) }
			};

			// Top level analytics object
			Analytics = new Dictionary<string, object>
			{
				{ "id", Id.ToString() },
				{ "date_initialized", _initializedAt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss.ffffff+00") },
				{ "date_completed", DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00") },
				{ "endpoint", endpointAnalytics },
				{ "snapshot", snapshotAnalytics },
				{ "workflow", workflowAnalytics },
				{ "seed", seed }
			};
		}

		/// <summary>
		/// Analytics is changed in place, so repeated calls add or replace keys rather than
		/// rebuilding the dictionary. For this reason status_message is removed explicitly further
		/// down.
		/// </summary>
		public string GetAnalyticsJsonString()
		{
			// Add computed execution time
			var totalMs = Timings?.GetTotalJobMs();
			// The summed phase timings are preferred and converted from milliseconds to seconds;
			// for example, 12500 ms gives 12.5. With no phase data, the wall-clock time since
			// construction is used instead.
			if (totalMs.HasValue)
			{
				Analytics["execution_time"] = totalMs.Value / 1000.0; // Convert to seconds
			}
			else
			{
				Analytics["execution_time"] = TimeSinceInitialized.TotalSeconds;
			}

			// Add timing analytics if available
			if (Timings != null)
			{
				var timingsAnalytics = new Dictionary<string, object>();

				// Phase 1: Preparation
				var phase1Breakdown = Timings.GetPhase1Breakdown();
				// GetPhase1Breakdown always returns both keys, so this test always passes and the
				// indexers below cannot throw. Steps that were never recorded appear as null in
				// the JSON.
				if (phase1Breakdown.Count > 0)
				{
					timingsAnalytics["phase1_preparation"] = new Dictionary<string, object>
					{
						{ "total_ms", Timings.GetPhase1TotalMs() },
						{ "snapshot_creation_ms", phase1Breakdown["SnapshotCreation"] },
						{ "prepare_payload_ms", phase1Breakdown["PreparePayload"] }
					};
				}

				// Phase 2: Endpoint execution
				var phase2Breakdown = Timings.GetPhase2Breakdown();
				if (phase2Breakdown.Count > 0)
				{
					var phase2Value = new Dictionary<string, object>
					{
						{ "total_ms", Timings.GetPhase2TotalMs() },
						{ "initialize_task_ms", phase2Breakdown["InitializeTask"] },
						{ "queued_ms", phase2Breakdown["Queued"] },
						{ "running_ms", phase2Breakdown["Running"] }
					};

					// Add endpoint execution from external timing if available
					if (Timings.HasEndpointTiming())
					{
						// The endpoint-reported time sits alongside the locally measured segments,
						// while total_ms above already uses it in preference when it is present.
						phase2Value["endpoint_execution_ms"] = Timings.GetEndpointExecutionMs();
					}

					timingsAnalytics["phase2_endpoint_execution"] = phase2Value;
				}

				// Phase 3: Result processing
				var phase3Breakdown = Timings.GetPhase3Breakdown();
				if (phase3Breakdown.Count > 0)
				{
					timingsAnalytics["phase3_result_processing"] = new Dictionary<string, object>
					{
						{ "total_ms", Timings.GetPhase3TotalMs() },
						{ "retrieve_result_ms", phase3Breakdown["RetrieveResult"] },
						{ "save_result_ms", phase3Breakdown["SaveResult"] }
					};
				}

				// Only add if we have data
				if (timingsAnalytics.Count > 0)
				{
					Analytics["timings"] = timingsAnalytics;
				}

				// Add endpoint-specific timing if available (raw timestamps and execution)
				if (Timings.HasEndpointTiming())
				{
					var endpointTiming = new Dictionary<string, object>();
					
					// Each field is written only when it was reported, so endpoint_timing can hold
					// any subset of the three.
					if (Timings.EndpointCreatedAt.HasValue)
						endpointTiming["date_created"] = Timings.EndpointCreatedAt.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00");
					
					if (Timings.EndpointResolvedAt.HasValue)
						endpointTiming["date_resolved"] = Timings.EndpointResolvedAt.Value.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00");
					
					if (Timings.EndpointExecutionSeconds.HasValue)
						endpointTiming["time_execution_seconds"] = Timings.EndpointExecutionSeconds.Value;
					
					if (endpointTiming.Count > 0)
					{
						Analytics["endpoint_timing"] = endpointTiming;
					}
				}
			}

			// Add environmental analytics if available
			if (Environmental != null && Environmental.HasEnvironmentalData())
			{
				var envAnalytics = new Dictionary<string, object>();

				// The pattern binds the nullable result, so each metric is written only when it
				// has a value. For example, energy 0.002 with no carbon or water data yields only
				// energy_kwh.
				if (Environmental.GetEnergyKwh() is var energy && energy != null)
					envAnalytics["energy_kwh"] = energy.Value;

				if (Environmental.GetCarbonKgco2e() is var carbon && carbon != null)
					envAnalytics["carbon_kgco2e"] = carbon.Value;

				if (Environmental.GetWaterLiters() is var water && water != null)
					envAnalytics["water_l"] = water.Value;

				if (envAnalytics.Count > 0)
				{
					Analytics["environmental"] = envAnalytics;
				}
			}

			// Update status info
			Analytics["date_completed"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffff+00");
			// Only Resolved counts as success; any other status, including one still in progress,
			// gives false.
			var isSuccessful = Status == JobStatus.Resolved;
			Analytics["is_successful"] = isSuccessful;

			// The message is kept only for failed or cancelled jobs and removed otherwise, because
			// the dictionary persists between calls.
			if (Status == JobStatus.Failed || Status == JobStatus.Cancelled)
			{
				Analytics["status_message"] = StatusMessage;
			}
			else
			{
				Analytics.Remove("status_message");
			}

			// Convert Analytics dictionary to a JSON string
			return JsonConvert.SerializeObject(Analytics, Formatting.None);
		}

		// ---- PROPERTY CHANGED ----

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Raised by the Status and StatusMessage setters for bound views.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}
