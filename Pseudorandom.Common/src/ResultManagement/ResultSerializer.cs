/*
 * Declares the JSON shapes for a job result's timing and environmental figures, each property
 * bound to a snake_case key through JsonProperty so Newtonsoft.Json reads and writes those exact
 * names. TimingDataDto nests one SnapshotTimingsDto under snapshot_timings, while
 * EnvironmentalDataDto stands alone. The classes hold data only and carry no logic.
 */
using Newtonsoft.Json;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.Util;
using Rhino;
using System.Collections.Generic;

namespace Pseudorandom.Common.ResultManagement
{
    /// <summary>
    /// DTO for timing breakdown data.
    /// </summary>
    public class TimingDataDto
    {
        /// <summary>
        /// Nullable, so an absent phase total stays distinct from a measured 0 ms.
        /// </summary>
        [JsonProperty("phase1_total_ms")]
        public double? Phase1TotalMs { get; set; }

        [JsonProperty("phase2_total_ms")]
        public double? Phase2TotalMs { get; set; }

        [JsonProperty("phase3_total_ms")]
        public double? Phase3TotalMs { get; set; }

        [JsonProperty("total_job_ms")]
        public double? TotalJobMs { get; set; }

        /// <summary>
        /// Maps a step label to its duration, and the value type allows a step to be listed with no
        /// measurement (null).
        /// </summary>
        [JsonProperty("phase1_breakdown")]
        public Dictionary<string, double?> Phase1Breakdown { get; set; }

        [JsonProperty("phase2_breakdown")]
        public Dictionary<string, double?> Phase2Breakdown { get; set; }

        [JsonProperty("phase3_breakdown")]
        public Dictionary<string, double?> Phase3Breakdown { get; set; }

        [JsonProperty("endpoint_execution_ms")]
        public double? EndpointExecutionMs { get; set; }

        /// <summary>
        /// Plain bool, so it stays false when the key is absent on read.
        /// </summary>
        [JsonProperty("has_endpoint_timing")]
        public bool HasEndpointTiming { get; set; }

        [JsonProperty("snapshot_timings")]
        public SnapshotTimingsDto SnapshotTimings { get; set; }
    }

    /// <summary>
    /// DTO for snapshot capture timings from SnapshotMetadata v0.5.
    /// </summary>
    public class SnapshotTimingsDto
    {
        /// <summary>
        /// Uses the same five key names as the timings block that SnapshotSerializer writes inside
        /// a snapshot's metadata.
        /// </summary>
        [JsonProperty("total_ms")]
        public double? TotalMs { get; set; }

        [JsonProperty("semantic_ms")]
        public double? SemanticMs { get; set; }

        [JsonProperty("depth_ms")]
        public double? DepthMs { get; set; }

        [JsonProperty("edge_ms")]
        public double? EdgeMs { get; set; }

        [JsonProperty("postprocess_ms")]
        public double? PostprocessMs { get; set; }
    }

    /// <summary>
    /// DTO for environmental data.
    /// </summary>
    public class EnvironmentalDataDto
    {
        [JsonProperty("energy_kwh")]
        public double? EnergyKwh { get; set; }

        [JsonProperty("carbon_kgco2e")]
        public double? CarbonKgco2e { get; set; }

        [JsonProperty("water_l")]
        public double? WaterLiters { get; set; }

        [JsonProperty("worker_location")]
        public string WorkerLocation { get; set; }

        /// <summary>
        /// Like HasEndpointTiming, this is a non-nullable flag that defaults to false when the key
        /// is missing.
        /// </summary>
        [JsonProperty("has_environmental_data")]
        public bool HasEnvironmentalData { get; set; }
    }
}
