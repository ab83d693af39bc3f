using Pseudorandom.Common.SnapshotManagement;
using System;
using System.Collections.Generic;

namespace Pseudorandom.Common.EndpointManagement
{
	/// <summary>
	/// Tracks timing information for a job across all phases of execution.
	/// Maintains timeline checkpoints and computes execution durations.
	/// </summary>
	public sealed class JobTimingsInfo : IJobTimingsVisualization
	{
		// ===== Snapshot Phase Timings (pre-job) =====
		/// <summary>
		/// Detailed timings from snapshot creation (capture, inference, mask prep)
		/// </summary>
		public CaptureTimingsInfo SnapshotTimings { get; private set; }

		// ===== Phase 1: Local Preparation =====
		public DateTime? SnapshotCreatedAt { get; private set; }
		/// <summary>
		/// Each checkpoint is null until recorded. Durations are only computed when both ends of a
		/// segment exist.
		/// </summary>
		public DateTime? JobInitializedAt { get; private set; }
		public DateTime? PayloadPreparedAt { get; private set; }

		// ===== Phase 2: Endpoint Contact/Execution =====
		public DateTime? TaskInitializedAt { get; private set; }
		public DateTime? QueuedAt { get; private set; }
		public DateTime? RunningAt { get; private set; }
		public DateTime? CompletedAt { get; private set; }

		// ===== Phase 3: Result Retrieval =====
		public DateTime? ResultsRetrievedAt { get; private set; }
		public DateTime? ResultsSavedAt { get; private set; }

		// ===== External/Endpoint-Provided Timing =====
		/// <summary>
		/// Endpoint's internal creation timestamp (if provided)
		/// </summary>
		public DateTime? EndpointCreatedAt { get; private set; }

		/// <summary>
		/// Endpoint's internal completion/resolution timestamp (if provided)
		/// </summary>
		public DateTime? EndpointResolvedAt { get; private set; }

		/// <summary>
		/// Actual execution time reported by the endpoint (in seconds)
		/// </summary>
		public double? EndpointExecutionSeconds { get; private set; }

		/// <summary>
		/// Initializes a new JobTimingsInfo instance
		/// </summary>
		public JobTimingsInfo(DateTime jobInitializedAt, CaptureTimingsInfo snapshotTimings = null)
		{
			JobInitializedAt = jobInitializedAt;
			SnapshotTimings = snapshotTimings;
		}

		// ===== Recording Methods =====

		/// <summary>
		/// Records when the snapshot was created
		/// </summary>
		public void RecordSnapshotCreated(DateTime timestamp, CaptureTimingsInfo snapshotTimings)
		{
			// Replaces any snapshot timings passed to the constructor.
			SnapshotCreatedAt = timestamp;
			SnapshotTimings = snapshotTimings;
		}

		/// <summary>
		/// Records when the payload was prepared
		/// </summary>
		public void RecordPayloadPrepared(DateTime timestamp)
		{
			PayloadPreparedAt = timestamp;
		}

		/// <summary>
		/// Records when the task was initialized (uploaded to endpoint)
		/// </summary>
		public void RecordTaskInitialized(DateTime timestamp)
		{
			TaskInitializedAt = timestamp;
		}

		/// <summary>
		/// Records when the endpoint queued the task
		/// </summary>
		public void RecordQueued(DateTime timestamp)
		{
			QueuedAt = timestamp;
		}

		/// <summary>
		/// Records when the task started running
		/// </summary>
		public void RecordRunning(DateTime timestamp)
		{
			RunningAt = timestamp;
		}

		/// <summary>
		/// Records when the task completed
		/// </summary>
		public void RecordCompleted(DateTime timestamp)
		{
			CompletedAt = timestamp;
		}

		/// <summary>
		/// Records when results were retrieved from endpoint
		/// </summary>
		public void RecordResultsRetrieved(DateTime timestamp)
		{
			ResultsRetrievedAt = timestamp;
		}

		/// <summary>
		/// Records when results were saved to disk
		/// </summary>
		public void RecordResultsSaved(DateTime timestamp)
		{
			ResultsSavedAt = timestamp;
		}

		/// <summary>
		/// Records external timing information from the endpoint
		/// </summary>
		public void RecordEndpointTiming(DateTime? createdAt, DateTime? resolvedAt, double? executionSeconds)
		{
			// All three values are overwritten together, so passing null clears a previously
			// recorded value.
			EndpointCreatedAt = createdAt;
			EndpointResolvedAt = resolvedAt;
			EndpointExecutionSeconds = executionSeconds;
		}

		// ===== Computed Properties =====

		/// <summary>
		/// Total snapshot creation time (monotonic, may be null)
		/// </summary>
		public double? SnapshotCreationMs => SnapshotTimings?.TotalMs;

		/// <summary>
		/// Time spent preparing the payload (monotonic)
		/// </summary>
		public double? PreparePayloadMs =>
			PayloadPreparedAt.HasValue && JobInitializedAt.HasValue
				? (PayloadPreparedAt.Value - JobInitializedAt.Value).TotalMilliseconds
				: (double?)null;

		/// <summary>
		/// Time spent initializing the task (monotonic)
		/// </summary>
		public double? InitializeTaskMs =>
			TaskInitializedAt.HasValue && PayloadPreparedAt.HasValue
				? (TaskInitializedAt.Value - PayloadPreparedAt.Value).TotalMilliseconds
				: (double?)null;

		/// <summary>
		/// Time waiting in queue (monotonic)
		/// </summary>
		public double? QueuedMs =>
			QueuedAt.HasValue && RunningAt.HasValue
				? (RunningAt.Value - QueuedAt.Value).TotalMilliseconds
				: (QueuedAt.HasValue && CompletedAt.HasValue && !RunningAt.HasValue)
					? (CompletedAt.Value - QueuedAt.Value).TotalMilliseconds
					: (double?)null;

		/// <summary>
		/// Time the task was actually running (monotonic)
		/// </summary>
		public double? RunningMs =>
			RunningAt.HasValue && CompletedAt.HasValue
				? (CompletedAt.Value - RunningAt.Value).TotalMilliseconds
				: (double?)null;

		/// <summary>
		/// Time to retrieve results from endpoint (monotonic)
		/// </summary>
		public double? RetrieveResultMs =>
			ResultsRetrievedAt.HasValue && CompletedAt.HasValue
				? (ResultsRetrievedAt.Value - CompletedAt.Value).TotalMilliseconds
				: (double?)null;

		/// <summary>
		/// Time to save results to disk (monotonic)
		/// </summary>
		public double? SaveResultMs =>
			ResultsSavedAt.HasValue && ResultsRetrievedAt.HasValue
				? (ResultsSavedAt.Value - ResultsRetrievedAt.Value).TotalMilliseconds
				: (double?)null;

		/// <summary>
		/// Total Phase 1 (preparation) time (monotonic)
		/// </summary>
		public double? GetPhase1TotalMs()
		{
			double total = 0;
			bool hasAnyValue = false;

			// Missing segments are skipped, so a partial record gives a partial total instead of
			// null. Null is returned only when every segment is missing.
			if (SnapshotCreationMs.HasValue)
			{
				total += SnapshotCreationMs.Value;
				hasAnyValue = true;
			}
			
			if (PreparePayloadMs.HasValue)
			{
				total += PreparePayloadMs.Value;
				hasAnyValue = true;
			}

			return hasAnyValue ? total : (double?)null;
		}

		/// <summary>
		/// Total Phase 2 (endpoint execution) time (monotonic)
		/// </summary>
		public double? GetPhase2TotalMs()
		{
			// Prefer endpoint-provided execution time if available
			if (HasEndpointTiming() && EndpointExecutionSeconds.HasValue)
				return EndpointExecutionSeconds.Value * 1000.0;

			// Otherwise sum the monotonic measurements
			double total = 0;
			bool hasAnyValue = false;

			if (InitializeTaskMs.HasValue)
			{
				total += InitializeTaskMs.Value;
				hasAnyValue = true;
			}
			
			if (QueuedMs.HasValue)
			{
				total += QueuedMs.Value;
				hasAnyValue = true;
			}
			
			if (RunningMs.HasValue)
			{
				total += RunningMs.Value;
				hasAnyValue = true;
			}

			return hasAnyValue ? total : (double?)null;
		}

		/// <summary>
		/// Total Phase 3 (result processing) time (monotonic)
		/// </summary>
		public double? GetPhase3TotalMs()
		{
			double total = 0;
			bool hasAnyValue = false;

			if (RetrieveResultMs.HasValue)
			{
				total += RetrieveResultMs.Value;
				hasAnyValue = true;
			}
			
			if (SaveResultMs.HasValue)
			{
				total += SaveResultMs.Value;
				hasAnyValue = true;
			}

			return hasAnyValue ? total : (double?)null;
		}

		// ===== Analysis/Breakdown Methods =====

		/// <summary>
		/// Gets a detailed breakdown of Phase 1 (Local Preparation)
		/// </summary>
		public Dictionary<string, double?> GetPhase1Breakdown()
		{
			return new Dictionary<string, double?>
			{
				["SnapshotCreation"] = SnapshotCreationMs,
				["PreparePayload"] = PreparePayloadMs
			};
		}

		/// <summary>
		/// Gets a detailed breakdown of Phase 2 (Endpoint Execution)
		/// </summary>
		public Dictionary<string, double?> GetPhase2Breakdown()
		{
			var breakdown = new Dictionary<string, double?>();

			breakdown["InitializeTask"] = InitializeTaskMs;

			// Include critical segments
			breakdown["Queued"] = QueuedMs;
			breakdown["Running"] = RunningMs;
			
			// Include endpoint-provided execution time if available
			if (HasEndpointTiming())
				breakdown["EndpointExecution"] = GetEndpointExecutionMs();

			return breakdown;
		}

		/// <summary>
		/// Gets a detailed breakdown of Phase 3 (Result Processing)
		/// </summary>
		public Dictionary<string, double?> GetPhase3Breakdown()
		{
			return new Dictionary<string, double?>
			{
				["RetrieveResult"] = RetrieveResultMs,
				["SaveResult"] = SaveResultMs
			};
		}


		// ===== Helper Methods =====

		/// <summary>
		/// Gets endpoint execution time in milliseconds (from the execution time reported by the endpoint)
		/// </summary>
		public double? GetEndpointExecutionMs()
		{
			if (EndpointExecutionSeconds.HasValue)
				return EndpointExecutionSeconds.Value * 1000.0;
			
			return null;
		}

		/// <summary>
		/// Checks if endpoint-provided timing is available
		/// </summary>
		public bool HasEndpointTiming()
		{
			// True if any one endpoint field exists. GetPhase2TotalMs therefore also checks
			// EndpointExecutionSeconds before using it.
			return EndpointCreatedAt.HasValue || EndpointResolvedAt.HasValue || EndpointExecutionSeconds.HasValue;
		}

		/// <summary>
		/// Gets total elapsed time for the entire job (monotonic)
		/// </summary>
		public double? GetTotalJobMs()
		{
			double total = 0;
			bool hasAnyValue = false;

			// The sum of available phases only. Gaps between phases, such as the time from
			// snapshot creation to job initialization, are not counted.
			var phase1 = GetPhase1TotalMs();
			var phase2 = GetPhase2TotalMs();
			var phase3 = GetPhase3TotalMs();

			if (phase1.HasValue)
			{
				total += phase1.Value;
				hasAnyValue = true;
			}
			if (phase2.HasValue)
			{
				total += phase2.Value;
				hasAnyValue = true;
			}
			if (phase3.HasValue)
			{
				total += phase3.Value;
				hasAnyValue = true;
			}

			return hasAnyValue ? total : (double?)null;
		}
	}
}
