using System.Collections.Generic;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Interface for timing visualization operations providing phase-level timing information
    /// in a consistent, nullable format for UI display and performance metrics.
    /// </summary>
    public interface IJobTimingsVisualization
    {
        /// <summary>
        /// Gets phase 1 total time from payload generation (milliseconds)
        /// </summary>
        double? GetPhase1TotalMs();

        /// <summary>
        /// Gets phase 2 total time from API request (milliseconds)
        /// </summary>
        double? GetPhase2TotalMs();

        /// <summary>
        /// Gets phase 3 total time from response processing (milliseconds)
        /// </summary>
        double? GetPhase3TotalMs();

        /// <summary>
        /// Gets phase 1 detailed breakdown (create_job, await_payload, etc.)
        /// </summary>
        Dictionary<string, double?> GetPhase1Breakdown();

        /// <summary>
        /// Gets phase 2 detailed breakdown (multipart, submit, validate, parse_response, combine_results, etc.)
        /// </summary>
        Dictionary<string, double?> GetPhase2Breakdown();

        /// <summary>
        /// Gets phase 3 detailed breakdown (json_deserialization, results_setup)
        /// </summary>
        Dictionary<string, double?> GetPhase3Breakdown();

        /// <summary>
        /// Gets endpoint execution time (milliseconds)
        /// </summary>
        double? GetEndpointExecutionMs();

        /// <summary>
        /// Gets whether endpoint timing data is available
        /// </summary>
        bool HasEndpointTiming();

        /// <summary>
        /// Gets total job duration (milliseconds) - calculated sum of available phases
        /// </summary>
        double? GetTotalJobMs();
    }

   
}
