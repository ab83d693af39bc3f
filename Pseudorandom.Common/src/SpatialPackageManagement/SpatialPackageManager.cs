using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Pseudorandom.Capture.Win;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.Util;
using Rhino;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;

namespace Pseudorandom.Common.SpatialPackageManagement
{
    public class SpatialPackageManager : BaseManagerSingleton<SpatialPackageManager>
    {
        private SpatialPackage _spatialPackage = null;

        /// <summary>
        /// Must name an existing named view in the active document for capture to succeed.
        /// </summary>
        private string _viewname = "PR_Current_View";
        private bool _updateCaptureAtRenderTime = true;

        private bool _isCapturing = false;
        private readonly ILogger _log;

        /// <summary>
        /// Currently active *data* SpatialPackage.
        /// </summary>
        public SpatialPackage CurrentSpatialPackage => _spatialPackage;

        /// <summary>
        /// Named viewpoint (view) to capture.
        /// </summary>
        public string Viewname
        {
            get => _viewname;
            set
            {
                if (_viewname != value)
                {
                    _viewname = value;
                    OnPropertyChanged(nameof(Viewname));
                    _log.LogTrace("Viewname changed to " + _viewname);
                }
            }
        }

        /// <summary>
        /// Property to determine whether a fresh model-based capture should be done at runtime.
        /// This incurs the overhead of rendering the model twice, once for the capture and once for the output,
        /// and can potentially be a lot of overhead when it happens.
        /// 
        /// To use an already captured package after initially using Capture mode, just set this False.
        /// To always use the most recently captured SpatialPackage, set this True (by default.)
        /// To load a SpatialPackage from disk, set this False.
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
        /// Property to indicate whether the manager is currently capturing a package.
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
        /// Initializes SpatialPackageManager.
        /// </summary>
        public static new void Initialize()
        {
            BaseManagerSingleton<SpatialPackageManager>.Initialize(new SpatialPackageManager());
        }

        /// <summary>
        /// Private constructor for SpatialPackageManager.
        /// </summary>
        private SpatialPackageManager() : base()
        {
            _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<SpatialPackageManager>();
            _log.LogTrace("SpatialPackageManager initialized.");
        }

        // CLASS FUNCTIONS: 
        internal (bool, SpatialPackage) GetPackageForRender()
        {
            try
            {
                // A fresh capture is taken when asked for each render or when no package exists
                // yet.
                if (this.UpdateCaptureAtRenderTime || _spatialPackage == null)
                {
                    this.CapturePackageFrom3dModel();
                }
                return (true, _spatialPackage);
            }
            catch (Exception ex)
            {
                // Capture errors are reported as (false, null) instead of propagating to the
                // renderer.
                _log.LogError(ex, "Spatial package could not be captured. " +
                    "CapturePackageFrom3dModel returned an error.");
                return (false, null);
            }
        }

        /// <summary>
        /// Capture semantic depth using the CaptureSemanticDepth from Pseudorandom.Capture.Win.
        /// Sets the resulting package as the reference spatial package for future renders.
        /// </summary>
        public void CapturePackageFrom3dModel()
        {
            // Set before capture; the finally block clears it on both success and failure.
            IsCapturing = true;
            _log.LogTrace("Initializing CapturePackageFrom3dModel.");
            var capturer = new CaptureSemanticDepth();

            try
            {
                // Captures from whichever document is active at call time.
                var doc = RhinoDoc.ActiveDoc;
                var depthBitmap = new SKBitmap();
                var semanticCaptureResult = new List<Tuple<Guid, string, float>>();
                int width = -1;
                int height = -1;

                // On success the ref arguments are filled with the depth image, per-object masks
                // and the image size.
                if (
                    capturer.DoCapture(
                        Viewname, 
                        doc, 
                        PromptManager.Instance.MaterialPromptGuids, 
                        PromptManager.RhinoObjectAttributeKey,
                        ref depthBitmap,
                        ref semanticCaptureResult,
                        ref width,
                        ref height
                        )
                    )
                {
                    // Replaced only on success, so a failed capture keeps the previous package.
                    _spatialPackage = SpatialPackage.FromCapture(
                        semanticCaptureResult,
                        depthBitmap,
                        PromptManager.Instance.EnvironmentalPrompts,
                        PromptManager.Instance.MaterialPrompts,
                        width,
                        height
                        );
                    _log.LogTrace("CapturePackageFrom3dModel successful. Package: " + _spatialPackage.GetSimpleDescription());
                }
                else
                {
                    throw new Exception("Capture failed.");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error during CapturePackageFrom3dModel: {message}", ex.Message);
                // Logs and rethrows wrapped; callers such as GetPackageForRender catch it again.
                throw new Exception($"Error in CapturePackageFrom3dModel: {ex.Message}", ex);
            }
            finally // Ensure IsCapturing is reset and OnPropertyChanged is called
            {
                IsCapturing = false;
                // Raised even on failure so listeners re-read the unchanged package.
                OnPropertyChanged(nameof(CurrentSpatialPackage));
            }
        }

        /// <summary>
        /// Load a SpatialPackage from a JSON file
        /// </summary>
        public (bool, SpatialPackage) LoadSpatialPackageFromJSONFile(string jsonFilePath)
        {
            try
            {
                _spatialPackage = SpatialPackageSerializer.Deserialize(File.ReadAllText(jsonFilePath));
                // A loaded package would be overwritten by the next render, so automatic capture
                // is switched off.
                UpdateCaptureAtRenderTime = false;
                OnPropertyChanged(nameof(CurrentSpatialPackage));
                return (true, _spatialPackage);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Spatial package could not be loaded from file. JSON deserialization failed on file: {jsonFilePath}", jsonFilePath);
                // Raised on failure too; the current package is left unchanged.
                OnPropertyChanged(nameof(CurrentSpatialPackage));
                return (false, null);
            }
        }

        /// <summary>
        /// Load a SpatialPackage from a RenderResult.
        /// </summary>
        public bool LoadSpatialPackageFromRenderResult(RenderResult rr)
        {
            if (rr != null)
            {
                _spatialPackage = rr.SpatialPackage;
                OnPropertyChanged(nameof(CurrentSpatialPackage));
                // Same reason as file loading: keep the loaded package for later renders.
                UpdateCaptureAtRenderTime = false;
                return true;
            }
            _log.LogWarning("Attempted to load a null render result.");
            return false;
        }

        /// <summary>
        /// Clears the current SpatialPackage and resets the UpdateCaptureAtRenderTime to True.
        /// </summary>
        public void ClearSpatialPackage()
        {
            _spatialPackage = null;
            OnPropertyChanged(nameof(CurrentSpatialPackage));
            // With no package, the next render captures anew.
            UpdateCaptureAtRenderTime = true;
        }
    }
}
