namespace Pseudorandom.Common.SnapshotManagement
{
    /// <summary>
    /// Optional timing measurements recorded while capturing and preprocessing a snapshot.
    /// </summary>
    public sealed class TimingsInfo
    {
        /// <summary>
        /// Total capture/preprocessing time in milliseconds.
        /// </summary>
        public double? TotalMs { get; }

        /// <summary>
        /// Semantic pipeline stage time in milliseconds (optional).
        /// </summary>
        public double? SemanticMs { get; }

        /// <summary>
        /// Depth pipeline stage time in milliseconds (optional).
        /// </summary>
        public double? DepthMs { get; }

        /// <summary>
        /// Edge pipeline stage time in milliseconds (optional).
        /// </summary>
        public double? EdgeMs { get; }

        /// <summary>
        /// Postprocessing time in milliseconds (optional).
        /// </summary>
        public double? PostprocessMs { get; }

        /// <summary>
        /// Every stage defaults to null, so a caller passes only the timings it measured; null
        /// means not recorded, not zero. The stage values are not required to sum to TotalMs.
        /// </summary>
        public TimingsInfo(
            double? totalMs = null,
            double? semanticMs = null,
            double? depthMs = null,
            double? edgeMs = null,
            double? postprocessMs = null)
        {
            // Values are stored exactly as given, with no range check, so negative or NaN inputs
            // pass through unchanged and the instance stays immutable afterwards.
            TotalMs = totalMs;
            SemanticMs = semanticMs;
            DepthMs = depthMs;
            EdgeMs = edgeMs;
            PostprocessMs = postprocessMs;
        }
    }
}
