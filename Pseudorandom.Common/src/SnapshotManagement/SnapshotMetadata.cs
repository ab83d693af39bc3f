/*
 * Groups the metadata recorded for one snapshot into six optional sections: capture view, stage
 * timings, counts, guided coverage, scene camera and model bounds in Rhino geometry types, and
 * host environment strings. Each section is a small class whose properties are set only through
 * its constructor and cannot be changed afterwards. Every property is nullable, so a whole section
 * or a single value can be left out when it is unknown. Nothing is validated or derived; values
 * are kept exactly as passed.
 */
using System;
using Rhino.Geometry;

namespace Pseudorandom.Common.SnapshotManagement
{
    /// <summary>
    /// Immutable root object; a null section means that group of facts was not supplied.
    /// </summary>
    public sealed class SnapshotMetadata
    {
        public CaptureInfo Capture { get; }
        public CaptureTimingsInfo Timings { get; }
        public CountsInfo Counts { get; }
        public CoverageInfo Coverage { get; }
        public SceneInfo Scene { get; }
        public EnvironmentInfo Environment { get; }

        /// <summary>
        /// All parameters default to null, so callers can name only the sections they have; readers
        /// must null-check each section before use.
        /// </summary>
        public SnapshotMetadata(
            CaptureInfo capture = null,
            CaptureTimingsInfo timings = null,
            CountsInfo counts = null,
            CoverageInfo coverage = null,
            SceneInfo scene = null,
            EnvironmentInfo environment = null)
        {
            Capture = capture;
            Timings = timings;
            Counts = counts;
            Coverage = coverage;
            Scene = scene;
            Environment = environment;
        }
    }

    public sealed class CaptureInfo
    {
        public string ViewName { get; }
        /// <summary>
        /// Nullable so a capture can record a view name without knowing its size.
        /// </summary>
        public int? ViewportWidth { get; }
        public int? ViewportHeight { get; }

        public CaptureInfo(string viewName, int? viewportWidth, int? viewportHeight)
        {
            ViewName = viewName;
            ViewportWidth = viewportWidth;
            ViewportHeight = viewportHeight;
        }
    }

    public sealed class CaptureTimingsInfo
    {
        /// <summary>
        /// TotalMs is stored on its own; nothing ties it to the sum of the four stage timings
        /// below.
        /// </summary>
        public double? TotalMs { get; }
        public double? SemanticMs { get; }
        public double? DepthMs { get; }
        public double? EdgeMs { get; }
        public double? PostprocessMs { get; }

        public CaptureTimingsInfo(
            double? totalMs = null,
            double? semanticMs = null,
            double? depthMs = null,
            double? edgeMs = null,
            double? postprocessMs = null)
        {
            TotalMs = totalMs;
            SemanticMs = semanticMs;
            DepthMs = depthMs;
            EdgeMs = edgeMs;
            PostprocessMs = postprocessMs;
        }
    }

    public sealed class CountsInfo
    {
        /// <summary>
        /// Each count is independent and optional; no relation between them is enforced.
        /// </summary>
        public int? DocObjectCount { get; }
        public int? PromptCount { get; }
        public int? RegionalGuidanceCount { get; }

        public CountsInfo(
            int? docObjectCount = null,
            int? promptCount = null,
            int? regionalGuidanceCount = null)
        {
            DocObjectCount = docObjectCount;
            PromptCount = promptCount;
            RegionalGuidanceCount = regionalGuidanceCount;
        }
    }

    public sealed class CoverageInfo
    {
        /// <summary>
        /// Both values are kept as given, with no check that they are complementary or within any
        /// range.
        /// </summary>
        public double? OverallGuidedPct { get; }
        public double? UnguidedPct { get; }

        public CoverageInfo(double? overallGuidedPct = null, double? unguidedPct = null)
        {
            OverallGuidedPct = overallGuidedPct;
            UnguidedPct = unguidedPct;
        }
    }

    public sealed class SceneInfo
    {
        /// <summary>
        /// Stored as free text, not as a Rhino unit enum, so the reader must interpret it.
        /// </summary>
        public string UnitSystem { get; }
        /// <summary>
        /// BoundingBox and Point3d are structs in RhinoCommon, so they are wrapped in Nullable to
        /// allow an absent value.
        /// </summary>
        public BoundingBox? ModelBboxWorld { get; }
        public Point3d? CameraPosition { get; }
        public Point3d? CameraTarget { get; }
        /// <summary>
        /// The field of view is in degrees. The frustum distances below are optional and not
        /// checked to satisfy near less than far.
        /// </summary>
        public double? CameraFovDeg { get; }
        public double? FrustumNear { get; }
        public double? FrustumFar { get; }

        public SceneInfo(
            string unitSystem = null,
            BoundingBox? modelBboxWorld = null,
            Point3d? cameraPosition = null,
            Point3d? cameraTarget = null,
            double? cameraFovDeg = null,
            double? frustumNear = null,
            double? frustumFar = null)
        {
            UnitSystem = unitSystem;
            ModelBboxWorld = modelBboxWorld;
            CameraPosition = cameraPosition;
            CameraTarget = cameraTarget;
            CameraFovDeg = cameraFovDeg;
            FrustumNear = frustumNear;
            FrustumFar = frustumFar;
        }
    }

    public sealed class EnvironmentInfo
    {
        /// <summary>
        /// Free-form descriptive strings; no format is imposed on any of them.
        /// </summary>
        public string PluginVersion { get; }
        public string HardwareGraphics { get; }
        public string HardwareRam { get; }
        public string HardwareProcessor { get; }

        public EnvironmentInfo(
            string pluginVersion = null,
            string hardwareGraphics = null,
            string hardwareRam = null,
            string hardwareProcessor = null)
        {
            PluginVersion = pluginVersion;
            HardwareGraphics = hardwareGraphics;
            HardwareRam = hardwareRam;
            HardwareProcessor = hardwareProcessor;
        }
    }
}
