namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Represents the status of a job throughout its lifecycle.
    /// </summary>
    public enum JobStatus
    {
        /// <summary>
        /// Job created but payload not yet generated (initial state).
        /// </summary>
        Initialized,

        /// <summary>
        /// Payload generation complete, sent to API endpoints.
        /// </summary>
        Sent,

        /// <summary>
        /// Job acknowledged and queued by API.
        /// </summary>
        Queued,

        /// <summary>
        /// Job actively being processed (optional state).
        /// </summary>
        Running,

        /// <summary>
        /// All endpoints complete, basic results available.
        /// </summary>
        Complete,

        /// <summary>
        /// Results fully processed and ready for consumer use.
        /// </summary>
        Resolved,

        /// <summary>
        /// Job failed due to network error, API error, or payload error.
        /// </summary>
        Failed,

        /// <summary>
        /// Job cancelled by user or timeout.
        /// </summary>
        Cancelled
    }
} 
