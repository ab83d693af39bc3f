namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Every value is nullable, so a capture can record only the fields it has; null means not
    /// recorded, while zero is a real measurement.
    /// </summary>
    public class CaptureMetadata
    {
        /// <summary>Which view was captured.</summary>
        public string ViewName { get; set; }
        public int? ViewportWidth { get; set; }
        public int? ViewportHeight { get; set; }

        /// <summary>Wall-clock durations for the whole capture and each pipeline stage (ms).</summary>
        public double? TotalMs { get; set; }
        /// <summary>
        /// The stage timings are recorded separately from TotalMs, so their sum need not equal it.
        /// </summary>
        public double? SemanticMs { get; set; }
        public double? DepthMs { get; set; }
        public double? EdgeMs { get; set; }
        public double? PostprocessMs { get; set; }

        /// <summary>Scene-content context at capture time.</summary>
        public int? DocObjectCount { get; set; }
        public int? PromptCount { get; set; }
        public int? RegionalGuidanceCount { get; set; }
        /// <summary>
        /// These are percentages, so a fully guided view would read 100, not 1.
        /// </summary>
        public double? OverallGuidedPct { get; set; }
        public double? UnguidedPct { get; set; }

        /// <summary>Document unit system name (e.g. "Millimeters") at capture time.</summary>
        public string UnitSystem { get; set; }

        /// <summary>The Rhino camera at capture time.</summary>
        public double? CameraPositionX { get; set; }
        public double? CameraPositionY { get; set; }
        public double? CameraPositionZ { get; set; }
        public double? CameraTargetX { get; set; }
        public double? CameraTargetY { get; set; }
        public double? CameraTargetZ { get; set; }
        public double? CameraFovDeg { get; set; }    // vertical FOV, degrees
        public double? FrustumNear { get; set; }     // near plane distance
        public double? FrustumFar { get; set; }      // far plane distance

        /// <summary>Document geometry bounding box at capture time (world units).</summary>
        public double? ModelBboxMinX { get; set; }
        public double? ModelBboxMinY { get; set; }
        public double? ModelBboxMinZ { get; set; }
        public double? ModelBboxMaxX { get; set; }
        public double? ModelBboxMaxY { get; set; }
        public double? ModelBboxMaxZ { get; set; }
    }
}
