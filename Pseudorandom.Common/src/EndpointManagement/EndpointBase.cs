/*
 * Defines the common base for endpoints that run a workflow on a snapshot, plus a compatibility
 * report holder and a response type. The abstract methods chain by their types:
 * PrepareEndpointPayload builds a StringContent, InitializeEndpointTask sends it and yields a task
 * id, AwaitEndpointTaskCompletion takes that id, and RetrieveEndpointTaskResult returns the final
 * EndpointResponse with any images. Connection health comes from the time of the last successful
 * ping, shared with subclasses in the assembly through an internal field.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Pseudorandom.Capture.Win;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Rhino.Geometry;
using System.Threading.Tasks;
using System.Net.Http;
using System;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using Newtonsoft.Json;
using Rhino;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Report of whether an endpoint can run a workflow, with what the workflow needs, what the
    /// endpoint offers and what is missing.
    /// </summary>
    public class CompatibilityData
    {
        public string EndpointName { get; set; }
        public string WorkflowName { get; set; }
        public string IncompatibilityMessage { get; set; }
        public Dictionary<string, List<string>> WorkflowRequirements { get; set; }
        public Dictionary<string, List<string>> EndpointAffordances { get; set; }
        public Dictionary<string, List<string>> MissingRequirements { get; set; }

        public bool HasAffordances { get; set; }
        public bool AffordsAllWorkflows { get; set; }
        public bool AffordsNullWorkflows { get; set; }
        public string ServerAffordancesUrl { get; set; }
        public Dictionary<string, EndpointRequirement> UnmetRequirementDetails { get; set; }

        /// <summary>
        /// The dictionaries start empty, not null, so callers can add or look up entries straight
        /// away.
        /// </summary>
        public CompatibilityData()
        {
            WorkflowRequirements = new Dictionary<string, List<string>>();
            EndpointAffordances = new Dictionary<string, List<string>>();
            MissingRequirements = new Dictionary<string, List<string>>();
            UnmetRequirementDetails = new Dictionary<string, EndpointRequirement>();
        }
    }

    public abstract class EndpointBase : BaseManaged
    {
        // Required implementations
        public abstract Guid ID { get; }

        /// <summary>
        /// By default this reports success without fetching anything, and subclasses that need
        /// remote affordance data can override it.
        /// </summary>
        public virtual async Task<bool> FetchAffordances() => true;


        // Runtime-provided properties 
        public virtual string Name { get; } = "unnamed endpoint";
        public virtual string Description { get; } = "undescribed endpoint";
        public virtual bool AffordsAllWorkflows { get; }
        public virtual bool AffordsNullWorkflows { get; }

        // Networking
        internal DateTime? lastSuccessfulPingTime = null;
        /// <summary>
        /// Thirty seconds: a successful ping counts as healthy only while it is younger than this.
        /// </summary>
        TimeSpan pingTimeout = new TimeSpan(0, 0, 0, 30);

        // Logging
        internal ILogger _log;

        // Abstract methods
        public abstract Task<bool> Ping();
        /// <summary>
        /// Returns whether the workflow's needs are met, with a message that can explain a failure.
        /// </summary>
        public abstract Task<(bool present, string message)> ProvidesRequiredAffordances(Workflow workflow);
        public abstract Task<(EndpointResponse response, StringContent content)> PrepareEndpointPayload(Snapshot snapshot, Workflow workflow, int seed);
        public abstract Task<(EndpointResponse response, string endpointTaskId)> InitializeEndpointTask(StringContent endpointPayload);
        public abstract Task<(EndpointResponse response, string endpointTaskId)> AwaitEndpointTaskCompletion(string endpointTaskId, Job job);
        public abstract Task<EndpointResponse> RetrieveEndpointTaskResult(string endpointRetrieveId);

        public virtual bool IsPackageExportEndpoint { get; }

        public DateTime? LastSuccessfulPingTime => lastSuccessfulPingTime;
        /// <summary>
        /// When no ping has succeeded, TimeSinceLastPing gives TimeSpan.MaxValue, so the result is
        /// false.
        /// </summary>
        public bool IsConnectionHealthy => TimeSinceLastPing() < pingTimeout;

        internal Dictionary<string, List<string>> affordances = new Dictionary<string, List<string>>();

        /// <summary>
        /// Both branches return a value, so the result is not null in practice; the subtraction
        /// uses DateTime.Now, so the stored time must come from the same local clock.
        /// </summary>
        private TimeSpan? TimeSinceLastPing()
        {
            if (lastSuccessfulPingTime.HasValue)
            {
                return DateTime.Now - lastSuccessfulPingTime.Value;
            }

            return TimeSpan.MaxValue;
        }

        /// <summary>
        /// Clearing the timestamp makes IsConnectionHealthy false until a new successful ping is
        /// recorded.
        /// </summary>
        internal void RequirePingAtNextRender()
        {
            lastSuccessfulPingTime = null;
        }
    }

    public class EndpointResponse
    {
        public bool Success { get; }
        public string InfoMessage { get; }
        public string ErrorMessage { get; }
        public List<SKBitmap> Images { get; set; }

        public EndpointResponse(bool success, string infoMessage, string errorMessage, List<SKBitmap> imgs)
        {
            Success = success;
            InfoMessage = infoMessage;
            ErrorMessage = errorMessage;
            // A null image list becomes an empty list, so callers can iterate Images without a
            // null check.
            Images = imgs ?? new List<SKBitmap>();
        }

        /// <summary>
        /// A success carries only the info message: the error message is empty and there are no
        /// images.
        /// </summary>
        public static EndpointResponse SuccessResponse(string message)
        {
            return new EndpointResponse(true, message, string.Empty, null);
        }

        /// <summary>
        /// A failure puts the text in ErrorMessage, leaving InfoMessage empty and Images empty.
        /// </summary>
        public static EndpointResponse FailureResponse(string message)
        {
            return new EndpointResponse(false, string.Empty, message, null);
        }
    }
}
