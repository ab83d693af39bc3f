using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using System.Drawing;
using Pseudorandom.Common.CentralManagement;
using Rhino.Geometry;
using Pseudorandom.Common.ResultManagement;
using Newtonsoft.Json;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.PromptManagement;
using Rhino.Render;
using System.IO;
using Pseudorandom.Capture.Win;
using Rhino;
using Rhino.DocObjects;
namespace Pseudorandom.Common.SnapshotManagement
{
    /// <summary>
    /// This singleton holds at most one current snapshot. Capture, file load, render-result load
    /// and clear all replace it and raise a CurrentSnapshot change notification.
    /// </summary>
    public class SnapshotManager: BaseManagerSingleton<SnapshotManager>, IStartupService
    {

        /// <summary>
        /// This default view name is used unless Viewname is set, and it is passed to DoCapture
        /// as-is.
        /// </summary>
        private string _viewname = "PR_Current_View";
        private Snapshot? _snapshot;
        private bool _isCapturing = false;
        /// <summary>
        /// True means every render takes a fresh capture. The two load methods turn it off so
        /// imported data is not overwritten, and ClearSnapshot turns it back on.
        /// </summary>
        private bool _updateCaptureAtRenderTime = true;
        /// <summary>
        /// _log stays null until InitializeService runs. Setting a property to a new value before
        /// then throws when the setter logs.
        /// </summary>
        ILogger _log;

        /// <summary>
        /// Gets the current snapshot, if available.
        /// </summary>
        public Snapshot? CurrentSnapshot => _snapshot;

        /// <summary>
        /// Gets or sets the name of the render view to capture from.
        /// </summary>
        public string Viewname
        {
            get => _viewname;
            set
            {
                // Notifications and trace logs fire only when the value actually changes, so
                // setting the same value again does not cause UI updates.
                if (_viewname != value)
                {
                    _viewname = value;
                    OnPropertyChanged(nameof(Viewname));
                    _log.LogTrace($"Viewname changed to {_viewname}");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether to update the capture at render time.
        /// </summary>
        public bool UpdateCaptureAtRenderTime
        {
            get => _updateCaptureAtRenderTime;
            set
            {
                if (_updateCaptureAtRenderTime != value)
                {
                    _updateCaptureAtRenderTime = value;
                    OnPropertyChanged(nameof(UpdateCaptureAtRenderTime));
                    _log.LogTrace($"UpdateCaptureAtRenderTime changed to {_updateCaptureAtRenderTime}");
                }
            }
        }

        /// <summary>
        /// Gets or sets whether a capture operation is currently in progress.
        /// </summary>
        public bool IsCapturing
        {
            get => _isCapturing;
            set
            {
                if (_isCapturing != value)
                {
                    _isCapturing = value;
                    OnPropertyChanged(nameof(IsCapturing));
                    _log.LogTrace($"IsCapturing changed to {_isCapturing}");
                }
            }
        }

        /// <summary>
        /// Initialize singleton.
        /// </summary>
        public static void Initialize()
        {
            Initialize(new SnapshotManager());
        }

        /// <summary>
        /// The constructor is private, so the only instance is the one made by Initialize.
        /// </summary>
        private SnapshotManager() { }

        // -------------------------------------------------------------------------
        //  IStartupService implementation
        // -------------------------------------------------------------------------

        /// <summary>Foundation layer.</summary>
        public StartupPhase Phase => StartupPhase.Foundation;

        /// <summary>
        /// Resolves typed logger — no dependencies on other services.
        /// </summary>
        public void InitializeService()
        {
            // This is the only place _log is set. ActivateService and every other method that logs
            // depend on this running first.
            _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<SnapshotManager>();
            _log.LogDebug("SnapshotManager initialization completed");
        }

        /// <summary>No cross-service wiring needed.</summary>
        public void ActivateService()
        {
            _log.LogDebug("SnapshotManager activation completed");
        }

        /// <summary>No explicit disposal needed.</summary>
        public void ShutdownService() { }

        /// <summary>
        /// Returns the snapshot for rendering, capturing the current 3D model state first when required.
        /// </summary>
        internal (bool Success, Snapshot Snapshot) GetPackageForRender()
        {
            try
            {
                // Redo capture
                if (UpdateCaptureAtRenderTime || _snapshot == null)
                {
                    var previousSnapshot = _snapshot;
                    CapturePackageFrom3dModel();
                    if (_snapshot == null || ReferenceEquals(_snapshot, previousSnapshot))
                    {
                        _log.LogDebug("Capture for render did not produce a new snapshot (cancelled).");
                        return (false, null);
                    }
                }

                // Return data
                return (true, _snapshot);
            }
            catch (Exception ex)
            {
                // CapturePackageFrom3dModel rethrows real failures wrapped in Exception. This
                // catch turns them into a (false, null) result for the render path.
                _log.LogError(ex, $"Snapshot could not be captured. CapturePackageFrom3dModel returned an error.");
                return (false, null);
            }
        }

        /// <summary>
        /// Captures the current 3D model state and generates a Snapshot.
        /// </summary>
        public void CapturePackageFrom3dModel()
        {
            // The finally block sets IsCapturing back to false and ends the cancellation scope on
            // every exit, including the early returns for cancellation.
            IsCapturing = true;
            _log.LogTrace($"Initializing CapturePackageFrom3dModel.");

            // Start a new cancellation token for this operation
            var cancellationToken = CaptureCancellationManager.Instance.StartCapture();

            // Initialize Capture Manager
            var capture = new CaptureManager();

            try
            {
                // Get main doc
                var mainDoc = RhinoDoc.ActiveDoc;

                // Initialize variables for returned data
                SKBitmap depthMap = new SKBitmap();
                SKBitmap edgeMap = new SKBitmap();
                var semanticCaptureResult = new List<Tuple<Guid, System.Drawing.Color, SKBitmap, float>>();
                // -1 marks values that DoCapture has not filled in. If a capture succeeded and
                // still left them at -1, the Snapshot constructor would reject the size.
                var captureWidth = -1;
                var captureHeight = -1;
                
                // Get semantic-to-object color mappings
                var promptMaterialMappings = BaseManagerSingleton<PromptManager>.Instance.GetPromptMaterialMappings();

                // WARNING: If prompt material mappings is empty, capture will proceed but semantic results might be incomplete
                if(promptMaterialMappings.Count == 0)
                {
                    _log.LogWarning($"No prompts found. Capture may not produce semantic results.");
                }
                else
                {
                    _log.LogDebug("Found {MappingCount} prompt material mappings for capture", promptMaterialMappings.Count);
                }
                        

                // Capture data
                var logger = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<CaptureManager>();
                var captureMetadata = new CaptureMetadata();
                bool capturedOk = capture.DoCapture(
                    _viewname,
                    mainDoc,
                    promptMaterialMappings,
                    ref depthMap,
                    ref edgeMap,
                    ref semanticCaptureResult,
                    ref captureWidth,
                    ref captureHeight,
                    logger,
                    ref captureMetadata,
                    cancellationToken);

                // Check if the operation actually succeeded
                if (capturedOk)
                {
                    // Initialize style image if provided
                    SKBitmap? styleImageCopy = null;
                    // The style image is copied so that later changes in PromptManager do not
                    // reach the stored snapshot.
                    var styleImage = BaseManagerSingleton<PromptManager>.Instance.StyleImage;
                    if (styleImage != null)
                    {
                        styleImageCopy = styleImage.Copy();
                    }

                    // Convert CaptureMetadata to SnapshotMetadata
                    var snapshotMetadata = ConvertCaptureMetadataToSnapshotMetadata(captureMetadata);

                    // Serialize
                    _snapshot = Snapshot.FromCapture(
                        semanticCaptureResult,
                        depthMap,
                        edgeMap,
                        BaseManagerSingleton<PromptManager>.Instance.EnvironmentalPromptsCopy,
                        BaseManagerSingleton<PromptManager>.Instance.MaterialPrompts,
                        captureWidth,
                        captureHeight,
                        styleImageCopy,
                        snapshotMetadata);

                    // Final notes
                    _log.LogTrace($"CapturePackageFrom3dModel successful. Package: {_snapshot.GetSimpleDescription()}");
                    
                }
                else
                {
                    // Check if this was a cancellation (user ESC or external cancellation like Rhino's technical rendering)
                    // BUT only if the operation actually exited early due to cancellation
                    if (cancellationToken.IsCancellationRequested)
                    {
                        _log.LogDebug("CapturePackageFrom3dModel was cancelled by user (ESC pressed or cancellation requested)");
                        return;
                    }
                    else if (CaptureCancellationManager.Instance.IsCapturing && CaptureCancellationManager.Instance.CurrentCancellationSource?.Token.IsCancellationRequested == true)
                    {
                        _log.LogDebug("CapturePackageFrom3dModel was cancelled externally (e.g., Rhino's technical rendering ESC)");
                        return;
                    }
                    else
                    {
                        _log.LogWarning($"CapturePackageFrom3dModel failed - capture returned false");
                        // This throw is caught by the general catch below. That catch checks for
                        // cancellation again and then wraps the error a second time.
                        throw new Exception("Capture failed.");
                    }
                }
            }
            catch (OperationCanceledException cancelEx)
            {
                // User-initiated cancellation (ESC key or external cancellation)
                _log.LogDebug("CapturePackageFrom3dModel was cancelled by user: {Message}", cancelEx.Message);
                // Don't throw - just return gracefully like a successful cancellation
            }
            catch (PseudorandomCaptureException ex)
            {
                
                // Check if this is actually a cancellation exception that was wrapped incorrectly
                // BUT only if the operation actually exited early due to cancellation
                if (cancellationToken.IsCancellationRequested ||
                    (CaptureCancellationManager.Instance.IsCapturing && 
                     CaptureCancellationManager.Instance.CurrentCancellationSource?.Token.IsCancellationRequested == true))
                {
                    _log.LogDebug("CapturePackageFrom3dModel was cancelled (detected from capture exception): {Message}", ex.Message);
                    // Don't wrap cancellations, just return gracefully
                    return;
                }
                
                _log.LogError(ex, "Error during CapturePackageFrom3dModel: {message}", ex.Message);
                throw new Exception($"Error in CapturePackageFrom3dModel: {ex.Message}", ex);
            }
            catch (Exception ex)
            {
                
                // Check if this is actually a cancellation exception that was wrapped incorrectly
                // BUT only if the operation actually exited early due to cancellation
                if (cancellationToken.IsCancellationRequested ||
                    (CaptureCancellationManager.Instance.IsCapturing && 
                     CaptureCancellationManager.Instance.CurrentCancellationSource?.Token.IsCancellationRequested == true))
                {
                    _log.LogDebug("CapturePackageFrom3dModel was cancelled (detected from exception): {Message}", ex.Message);
                    // Don't wrap cancellations, just return gracefully
                    return;
                }
                
                _log.LogError(ex, "Error during CapturePackageFrom3dModel: {message}", ex.Message);
                throw new Exception($"Error in CapturePackageFrom3dModel: {ex.Message}", ex);
            }
            finally
            {
                // End capture and cleanup
                CaptureCancellationManager.Instance.EndCapture();
                IsCapturing = false;
                OnPropertyChanged(nameof(CurrentSnapshot));
            }
        }

        /// <summary>
        /// Loads a snapshot from a JSON file using the SnapshotSerializer.
        /// </summary>
        /// <param name="jsonFilePath">Path to the JSON file to load.</param>
        /// <returns>A success flag and the loaded snapshot, or null on failure.</returns>
        public (bool Success, Snapshot? Snapshot) LoadSnapshotFromJSONFile(string jsonFilePath)
        {
            try
            {

                // Deserialize using SnapshotSerializer
                // Set as current snapshot
                _snapshot = SnapshotSerializer.Deserialize(System.IO.File.ReadAllText(jsonFilePath));

                // Disable real-time capture since we're using imported data
                UpdateCaptureAtRenderTime = false;

                OnPropertyChanged(nameof(CurrentSnapshot));

                return (true, _snapshot);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Snapshot could not be loaded from file. JSON deserialization failed on file: {jsonFilePath}", jsonFilePath);
                OnPropertyChanged(nameof(CurrentSnapshot));
                return (false, null);
            }
        }

        /// <summary>
        /// Loads a snapshot from a RenderResult.
        /// </summary>
        /// <param name="rr">The RenderResult to load the snapshot from.</param>
        /// <returns>True if loading was successful, false otherwise.</returns>
        public bool LoadSnapshotFromRenderResult(RenderResult rr)
        {

            if (rr != null)
            {
                // The render result's snapshot is stored as the same reference. A null Snapshot
                // inside a non-null result still counts as success and clears the current one.
                _snapshot = rr.Snapshot;
                OnPropertyChanged(nameof(CurrentSnapshot));
                UpdateCaptureAtRenderTime = false;
                return true;
            }

            _log.LogWarning("Attempted to load a null render result.");
            return false;
        }
        


        /// <summary>
        /// Clears the current snapshot and re-enables real-time capture.
        /// </summary>
        public void ClearSnapshot()
        {

            _snapshot = null;
            OnPropertyChanged(nameof(CurrentSnapshot));

            // Re-enable real-time capture when clearing
            UpdateCaptureAtRenderTime = true;
        }



        /// <summary>
        /// Replaces the current snapshot with a copy holding the given prompts: one material prompt
        /// per regional guidance entry, in order (its mask and coverage are kept), and the scene,
        /// style and negative prompts. Does nothing without a current snapshot.
        /// </summary>
        public void EditCurrentSnapshotPrompts(IList<MaterialPrompt> regionalPrompts, string scenePrompt, string stylePrompt, string negativePrompt)
        {
            if (_snapshot == null) return;
            var regionalGuidance = _snapshot.RegionalGuidance.Select((entry, i) => new SemanticMapEntry(regionalPrompts[i].TextPrompt, regionalPrompts[i].ImagePrompt, entry.Mask, entry.CoveragePercent)).ToList();
            var environmentalPrompts = new Dictionary<string, string> { { "pmt_scene", scenePrompt }, { "pmt_style", stylePrompt }, { "pmt_negative", negativePrompt } };
            _snapshot = new Snapshot(regionalGuidance, _snapshot.DepthMap, _snapshot.EdgeMap, environmentalPrompts, _snapshot.Width, _snapshot.Height, _snapshot.StyleImage, _snapshot.Metadata);
            OnPropertyChanged(nameof(CurrentSnapshot));
        }

        /// <summary>
        /// Serializes the current snapshot to JSON string.
        /// </summary>
        /// <returns>JSON string representation of the current snapshot.</returns>
        /// <exception cref="InvalidOperationException">Thrown when no current snapshot exists.</exception>
        public string SerializeCurrentSnapshot()
        {
            if(_snapshot == null)
            {
                throw new InvalidOperationException("No current snapshot to serialize.");
            }
            return SnapshotSerializer.Serialize(_snapshot);
        }

        /// <summary>
        /// Converts CaptureMetadata (from capture engine) to SnapshotMetadata (for serialization).
        /// </summary>
        /// <param name="captureMetadata">The capture metadata to convert.</param>
        /// <returns>A new SnapshotMetadata object containing all the capture information.</returns>
        private SnapshotMetadata? ConvertCaptureMetadataToSnapshotMetadata(CaptureMetadata captureMetadata)
        {
            // A null input gives null metadata. Every non-null input always gives non-null
            // capture, timing, count and coverage sections.
            if (captureMetadata == null)
            {
                return null;
            }

            // Convert CaptureInfo
            var captureInfo = new CaptureInfo(
                captureMetadata.ViewName,
                captureMetadata.ViewportWidth,
                captureMetadata.ViewportHeight);

            // Convert TimingsInfo
            var timingsInfo = new CaptureTimingsInfo(
                captureMetadata.TotalMs,
                captureMetadata.SemanticMs,
                captureMetadata.DepthMs,
                captureMetadata.EdgeMs,
                captureMetadata.PostprocessMs);

            // Convert CountsInfo
            var countsInfo = new CountsInfo(
                captureMetadata.DocObjectCount,
                captureMetadata.PromptCount,
                captureMetadata.RegionalGuidanceCount);

            // Convert CoverageInfo
            var coverageInfo = new CoverageInfo(
                captureMetadata.OverallGuidedPct,
                captureMetadata.UnguidedPct);

            // Convert SceneInfo (may be null if unit system is not set)
            SceneInfo? sceneInfo = null;
            // Scene info is built only when a unit system is present. Without it, the bounding box
            // and camera data are dropped even if they exist.
            if (!string.IsNullOrEmpty(captureMetadata.UnitSystem))
            {
                BoundingBox? boundingBox = null;
                // Only the min and max X values are checked. The Y and Z values are assumed to be
                // filled in whenever X is, and the ! operators reflect that. A missing Y or Z
                // would throw InvalidOperationException.
                if (captureMetadata.ModelBboxMinX.HasValue && captureMetadata.ModelBboxMaxX.HasValue)
                {
                    boundingBox = new BoundingBox(
                        new Point3d(captureMetadata.ModelBboxMinX.Value, captureMetadata.ModelBboxMinY!.Value, captureMetadata.ModelBboxMinZ!.Value),
                        new Point3d(captureMetadata.ModelBboxMaxX.Value, captureMetadata.ModelBboxMaxY!.Value, captureMetadata.ModelBboxMaxZ!.Value));
                }

                Point3d? cameraPosition = null;
                // The camera position and target follow the same rule: X present means Y and Z are
                // present too.
                if (captureMetadata.CameraPositionX.HasValue)
                {
                    cameraPosition = new Point3d(
                        captureMetadata.CameraPositionX.Value,
                        captureMetadata.CameraPositionY!.Value,
                        captureMetadata.CameraPositionZ!.Value);
                }

                Point3d? cameraTarget = null;
                if (captureMetadata.CameraTargetX.HasValue)
                {
                    cameraTarget = new Point3d(
                        captureMetadata.CameraTargetX.Value,
                        captureMetadata.CameraTargetY!.Value,
                        captureMetadata.CameraTargetZ!.Value);
                }

                sceneInfo = new SceneInfo(
                    captureMetadata.UnitSystem,
                    boundingBox,
                    cameraPosition,
                    cameraTarget,
                    captureMetadata.CameraFovDeg,
                    captureMetadata.FrustumNear,
                    captureMetadata.FrustumFar);
            }

            // Convert EnvironmentInfo from unified API signature (optional tier)
            EnvironmentInfo? environment = null;
            // Environment info is optional. Any failure reading the signature, such as a missing
            // key or an uninitialised manager, leaves it null and does not fail the capture.
            try
            {
                var sig = BaseManagerSingleton<CentralManager>.Instance.EnvironmentAPISignature;
                environment = new EnvironmentInfo(
                    sig["plugin_version"]?.ToString(),
                    sig["hardware_graphics"]?.ToString(),
                    sig["hardware_ram"]?.ToString(),
                    sig["hardware_processor"]?.ToString());
            }
            catch (Exception)
            {
                // Hardware detection failed; omit environment info
            }

            // Create and return the complete SnapshotMetadata object
            return new SnapshotMetadata(
                captureInfo,
                timingsInfo,
                countsInfo,
                coverageInfo,
                sceneInfo,
                environment);
        }




    }
}
