/*
 * Captures semantic, depth and optional edge images of a Rhino view for a set of prompt-colored
 * materials, then puts the scene back the way it was. DoCapture drives the sequence. It resolves
 * the view, shows a progress dialog and turns redraw off. It then calls GeneralSetup to record the
 * selection and display mode and to swap materials in. Finally it captures through temporary
 * display modes that DisplayModeUtil creates. SemanticImageToSemanticMap splits the semantic
 * capture into per-color masks, the depth buffer is read under the same semantic mode, and edges
 * use a second mode. Everything that must be undone goes into a CaptureTeardownState, which
 * GeneralTeardown replays from DoCapture's finally block on success, error and cancellation alike.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using NumSharp;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Render.ChangeQueue;
using Rhino.Render.Fields;
using SkiaSharp.Views.Desktop;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using SkiaSharp;
using System.Linq;
using Rhino.FileIO;
using Rhino.DocObjects;
using System.Threading;
using Eto.Forms;

namespace Pseudorandom.Capture.Win;

/// <summary>
/// Each DoCapture call keeps its working state in locals and in a fresh CaptureTeardownState.
/// Separate calls therefore share only the Rhino document, its views and the global redraw flag.
/// </summary>
public class CaptureManager
{
    /// <summary>
    /// Target pixel size. It is passed to ImageUtil.ResizeToDimension for the depth image and to
    /// ImageUtil.CalculateResizeDimensions for the color captures. Semantic captures then run at
    /// half of the sizes derived from it.
    /// </summary>
    public const int captureResizeDimension = 1024;
    public const int minAllowableViewportDimension = 512;

    int currentWidth;
    int currentHeight;
    Dictionary<Guid, Tuple<Color, Rhino.DocObjects.ObjectColorSource>> colorSettings;

    public CaptureManager()
    {
    }

    /// <summary>
    /// Returns the scale factor as a double value.
    /// </summary>
    /// <param name="useHalfScale">Whether to use half scale (0.5) or full scale (1.0).</param>
    /// <returns>Scale factor as double.</returns>
    private static double GetScaleFactorValue(bool useHalfScale)
    {
        return useHalfScale ? 0.5 : 1.0;
    }

    /// <summary>
    /// Returns true only when every enabled stage finished. On false, the ref outputs may hold
    /// partial results, for example semanticMap set while depthBitmap is unchanged. edgeBitmap
    /// works as an opt-in flag: any non-null bitmap requests an edge capture and is replaced by the
    /// captured image, while null skips that stage and stays null. width and height come from the
    /// resized depth bitmap. metadata may be null, and then no camera or timing fields are written.
    /// </summary>
    public bool DoCapture(
        string viewName,
        RhinoDoc doc,
        List<Tuple<Guid, Color, RenderMaterial>> promptMaterialMappings,
        ref SKBitmap depthBitmap,
        ref SKBitmap edgeBitmap,
        ref List<Tuple<Guid, Color, SKBitmap, float>> semanticMap,
        ref int width,
        ref int height,
        ILogger log,
        ref CaptureMetadata metadata,
        CancellationToken cancellationToken = default
    )
    {
        // One clock for the whole call. Each stage notes ElapsedMilliseconds at its start and
        // subtracts that afterwards, so the stage times are slices of this single stopwatch.
        Stopwatch stopwatch = Stopwatch.StartNew();
        int objectsInDoc = doc.Objects.Count;
        log?.LogDebug("CaptureManager.DoCapture() started with {PromptCount} material prompts. Document contains {ObjectCount} objects.", 
            promptMaterialMappings.Count, objectsInDoc);
        
        // Initialize metadata if provided
        if (metadata != null)
        {
            // This first gets the requested name. It is overwritten below with the resolved
            // viewport's name, which differs when GetRhinoView falls back to the active view.
            metadata.ViewName = viewName;
            metadata.DocObjectCount = objectsInDoc;
            metadata.PromptCount = promptMaterialMappings.Count;
            metadata.UnitSystem = doc.ModelUnitSystem.ToString();
        }
        
        // Track state for proper teardown
        CaptureTeardownState? teardownState = null;

        // Initialize progress dialog early for smooth transition
        CaptureProgressDialog? progressDialog = null;

        // Everything from here sits inside try/finally, so teardown runs on success, cancellation
        // and error. Both catch blocks turn a failure into a false return instead of letting it
        // propagate to the caller.
        try
        {
            // Step 0: Discovery
            cancellationToken.ThrowIfCancellationRequested();

            // GetRhinoView already falls back to the active view, so false here means no view was
            // available at all. The finally block still runs: with no teardown state yet, it
            // forces RedrawEnabled to true.
            if (!(GetRhinoView(viewName) is RhinoView view))
            {
                return false;
            }
            
            // Populate viewport metadata if provided
            if (metadata != null)
            {
                // Viewport size is the view's current client size in pixels, before any resizing
                // or half-scaling applied to the captures.
                metadata.ViewName = view.ActiveViewport.Name;
                var viewportSize = view.Size;
                metadata.ViewportWidth = viewportSize.Width;
                metadata.ViewportHeight = viewportSize.Height;
                
                // Capture camera information
                try
                {
                    var viewport = view.ActiveViewport;
                    var cameraLocation = viewport.CameraLocation;
                    var cameraTarget = viewport.CameraTarget;
                    // Worked example of the conversion below. A 50 mm lens gives 36 / 100 = 0.36,
                    // and atan(0.36) ≈ 0.3455 rad. Doubled, that is ≈ 0.691 rad, which is ≈ 39.6°.
                    // A longer lens gives a smaller angle.
                    var lens35mm = viewport.Camera35mmLensLength;
                    // Compute horizontal FOV from 35mm-equivalent lens: HFOV = 2 * atan(36 / (2*lens))
                    double fovDeg = 2.0 * System.Math.Atan(36.0 / (2.0 * lens35mm)) * (180.0 / System.Math.PI);

                    metadata.CameraPositionX = cameraLocation.X;
                    metadata.CameraPositionY = cameraLocation.Y;
                    metadata.CameraPositionZ = cameraLocation.Z;
                    metadata.CameraTargetX = cameraTarget.X;
                    metadata.CameraTargetY = cameraTarget.Y;
                    metadata.CameraTargetZ = cameraTarget.Z;
                    metadata.CameraFovDeg = fovDeg;
                    double l, r, b, t, n, f;
                    // GetFrustum reports success through its return value. When it fails,
                    // FrustumNear and FrustumFar keep whatever the metadata object already held.
                    // Any exception in this block is only logged as a warning, so a metadata
                    // problem never stops the capture.
                    bool hasFrustum = new ViewportInfo(viewport).GetFrustum(out l, out r, out b, out t, out n, out f);
                    if (hasFrustum)
                    {
                        metadata.FrustumNear = n;
                        metadata.FrustumFar = f;
                    }
                }
                catch (Exception ex)
                {
                    log?.LogWarning("Failed to collect viewport metadata: {Error}", ex.Message);
                }
            }
            
            // Step 1: Setup the semantic display mode.
            // We suspend redraw to prevent our temporary display mode changes from repainting.

            bool userRedrawEnabled = RhinoDoc.ActiveDoc.Views.RedrawEnabled;
            
            // Initialize progress dialog BEFORE disabling redraw for smooth transition
            progressDialog = new CaptureProgressDialog(log);
            
            // Total steps: 1=setup, 2=materials, 3=semantic display, 4=semantic capture, 5=depth, 6-7=edges (optional)
            int totalProgressSteps = edgeBitmap != null ? 7 : 5;
            // 5 steps without edges and 7 with edges. This matches the highest step index passed
            // to UpdateStatus in each path below.
            progressDialog.SetTotalSteps(totalProgressSteps);
            
            log?.LogDebug("CaptureManager: Created progress dialog, Width={Width}, Height={Height}", progressDialog.Width, progressDialog.Height);
            
            // Show the dialog centered on the viewport
            RhinoView viewRef = view; // Capture for use in closure
            // The dialog is created on this thread but shown through Invoke, so every window
            // operation runs on the UI thread. Eto's Invoke is synchronous, so the dialog is
            // owned, positioned and shown before this thread continues.
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                log?.LogDebug("CaptureManager: Invoking Show() on UI thread");
                // Set Owner BEFORE showing, otherwise the window may be hidden behind Rhino
                if (progressDialog.Owner == null)
                {
                    try
                    {
                        // If setting Owner fails, the error is logged and ignored. The dialog is
                        // still shown, just without an owner window.
                        progressDialog.Owner = Rhino.UI.RhinoEtoApp.MainWindow;
                        log?.LogDebug("CaptureManager: Set Owner before Show()");
                    }
                    catch (Exception ownerEx)
                    {
                        log?.LogWarning(ownerEx, "CaptureManager: Failed to set Owner before Show(): {Error}", ownerEx.Message);
                    }
                }
                
                // Ensure position is set before show
                progressDialog.CenterOnViewport(viewRef);
                log?.LogDebug("CaptureManager: Set position before Show(), Location={Location}", progressDialog.Location);
                
                progressDialog.Show();
                log?.LogDebug("CaptureManager: Show() called, Visible={Visible}, Location={Location}, Owner={Owner}, Content={Content}",
                    progressDialog.Visible, progressDialog.Location, progressDialog.Owner != null ? "Set" : "null", progressDialog.Content != null ? "Set" : "null");
                
                // Force visibility and layout
                progressDialog.Invalidate();
                progressDialog.UpdateLayout();
                
                // Update status BEFORE any rendering occurs
                progressDialog.UpdateStatus("setting up", "", 1);

                progressDialog.BringToFront();

                progressDialog.Invalidate();
                
                log?.LogDebug("CaptureManager: BringToFront() called, Visible={Visible}, Location={Location}, BackgroundColor={BgColor}",
                    progressDialog.Visible, progressDialog.Location, progressDialog.BackgroundColor);
            });

            // Give the dialog time to visibly appear on screen before the capture starts
            System.Threading.Thread.Sleep(300);

            // Force a repaint and verify dialog is still visible
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                // After the pause, the dialog is repainted and its visibility, position and size
                // are logged. This records whether it stayed on screen after the first show.
                progressDialog.Invalidate();
                log?.LogDebug("CaptureManager: After sleep, dialog Visible={Visible}, Location={Location}, Size={Width}x{Height}, BackgroundColor={BgColor}",
                    progressDialog.Visible, progressDialog.Location, progressDialog.Width, progressDialog.Height, progressDialog.BackgroundColor);
            });
            
            log?.LogDebug("CaptureManager: Progress dialog shown and centered");
            
            // Redraw goes off only after the dialog is visible and after the user's value was
            // saved in userRedrawEnabled. From here on, the display-mode and material changes do
            // not repaint the viewports until GeneralTeardown restores that saved value.
            RhinoDoc.ActiveDoc.Views.RedrawEnabled = false;

            // Repaint the dialog now that redraw is disabled
            Eto.Forms.Application.Instance.Invoke(() =>
            {
                progressDialog.Invalidate();
            });

            log?.LogTrace(
            "CaptureManager.DoCapture() completed view setup for view '{viewname}'. Progress dialog shown, redraw disabled.",
            view.MainViewport.Name
            );

            // General setup
            cancellationToken.ThrowIfCancellationRequested();
            // The status text is pluralized on the count: 1 gives "1 material", while 0 or 3 give
            // "0 materials" or "3 materials".
            progressDialog?.UpdateStatus("setting up materials", $"configuring {promptMaterialMappings.Count} material{(promptMaterialMappings.Count != 1 ? "s" : "")} for capture", 2);
            
            // Let UI update before heavy work
            Eto.Forms.Application.Instance.Invoke(() => { });
            // The empty Invoke waits for the UI thread to run a no-op, and the short sleep then
            // gives the dialog time to paint before GeneralSetup blocks this thread. The same
            // pairing recurs before each heavy stage below.
            System.Threading.Thread.Sleep(100);
            
            // GeneralSetup records the selection, display mode and material data. The view,
            // document and saved redraw flag are filled in here, and GeneralTeardown needs Doc to
            // restore selection, materials and redraw. If GeneralSetup throws, teardownState stays
            // null and the finally block takes its fallback path.
            teardownState = GeneralSetup(doc, view, promptMaterialMappings, log);
            // Store the initial state for cleanup at the end
            teardownState.View = view;
            teardownState.Doc = doc;
            teardownState.RedrawEnabled = userRedrawEnabled;
            
            log?.LogTrace("CaptureManager.DoCapture() completed general setup.");

            // Step 1: Capture semantic map
            cancellationToken.ThrowIfCancellationRequested();
            progressDialog?.UpdateStatus("setting up semantic display", $"creating display mode for {promptMaterialMappings.Count} material{(promptMaterialMappings.Count != 1 ? "s" : "")}", 3);
            
            // Let UI update before heavy work
            Eto.Forms.Application.Instance.Invoke(() => { });
            System.Threading.Thread.Sleep(100);
            
            long semanticStart = stopwatch.ElapsedMilliseconds;
            // The semantic mode id goes into teardownState right after creation, so the mode is
            // deleted even if a later stage fails. The same mode is reused for the depth capture.
            Guid semanticDisplayModeId = DisplayModeUtil.CreateAndApplyDisplayMode(view, "semantic", log);
            
            // Store display mode ID for cleanup
            teardownState.SemanticDisplayModeId = semanticDisplayModeId;
            
            log?.LogDebug(
                "CaptureManager.DoCapture() created semantic display mode: {DisplayModeId}",
                semanticDisplayModeId
            );
            
            // Initialize edge display mode code (will be used later for edge map)
            Guid edgeDisplayModeId = Guid.Empty;
            cancellationToken.ThrowIfCancellationRequested();
            
            // Update: capturing semantic map
            progressDialog?.UpdateStatus("capturing semantic map", $"rendering viewport with {promptMaterialMappings.Count} material{(promptMaterialMappings.Count != 1 ? "s" : "")}", 4);
            
            // Let UI update before heavy capture
            Eto.Forms.Application.Instance.Invoke(() => { progressDialog?.Invalidate(); });
            System.Threading.Thread.Sleep(150);
            
            // Capture semantic bitmap (half-scale)
            var semanticBitmap = CaptureViewWithDisplayMode(view, semanticDisplayModeId, doc, true, log, cancellationToken);
            
            // The half-scale semantic capture is split into one mask per prompt color that appears
            // in it. A null render from Rhino never reaches this call, because
            // CaptureViewWithDisplayMode turns it into an OperationCanceledException.
            semanticMap = SemanticImageToSemanticMap(semanticBitmap, promptMaterialMappings, log, cancellationToken);
            // semanticTime covers display-mode creation, the UI pauses, the capture and the mask
            // split, since semanticStart is taken before the mode is created.
            long semanticTime = stopwatch.ElapsedMilliseconds - semanticStart;
            
            // Update metadata
            if (metadata != null)
            {
                metadata.SemanticMs = semanticTime;
            }
            
            log?.LogTrace(
            "CaptureManager.DoCapture() captured semantic map with dimensions: {Width}x{Height} in {ElapsedSeconds:F3}s.",
            semanticBitmap.Width,
            semanticBitmap.Height,
            semanticTime / 1000.0
            );
            
            // Update progress after capture completes
            cancellationToken.ThrowIfCancellationRequested();
            progressDialog?.UpdateStatus("capturing depth map", "rendering depth information from viewport", 5);
            
            // Let the dialog repaint before doing heavy capture work
            Eto.Forms.Application.Instance.Invoke(() => { progressDialog?.Invalidate(); });
            
            // Give the dialog time to update before Rhino's capture processes
            System.Threading.Thread.Sleep(150);
            
            // Step 2: Capture depthmap
            long depthStart = stopwatch.ElapsedMilliseconds;
            // Depth is read from the Z buffer while the semantic display mode is applied. The
            // width and height returned to the caller come from this resized depth bitmap, not
            // from the semantic or edge images.
            depthBitmap = CaptureDepth(view, semanticDisplayModeId, log, cancellationToken);
            width = depthBitmap.Width;
            height = depthBitmap.Height;
            long depthTime = stopwatch.ElapsedMilliseconds - depthStart;
            
            // Update metadata
            if (metadata != null)
            {
                metadata.DepthMs = depthTime;
            }
            
            log?.LogTrace(
            "CaptureManager.DoCapture() captured depthmap with dimensions: {Width}x{Height} in {ElapsedSeconds:F3}s.",
            width,
            height,
            depthTime / 1000.0
            );

            // Step 3: Capture edge map
            cancellationToken.ThrowIfCancellationRequested();
            // edgeStart is taken before the null check. In the edge path, the edge timing
            // therefore also includes creating the edges-technical mode and the UI pauses.
            long edgeStart = stopwatch.ElapsedMilliseconds;
            if (edgeBitmap != null)
            {
                // Step: Setup edge display mode
                progressDialog?.UpdateStatus("setting up edge display", $"creating edge display mode for {objectsInDoc} object{(objectsInDoc != 1 ? "s" : "")}", 6);
                
                // UI pause before the edges-technical display mode is created and applied to the
                // view. Its id is stored in teardownState straight away, so GeneralTeardown
                // deletes it even if the edge capture then fails.
                Eto.Forms.Application.Instance.Invoke(() => { });
                System.Threading.Thread.Sleep(100);
                
                // Create and apply edges-technical display mode
                edgeDisplayModeId = DisplayModeUtil.CreateAndApplyDisplayMode(view, "edges-technical", log);
                
                // Store edge display mode ID for cleanup
                teardownState.EdgeDisplayModeId = edgeDisplayModeId;
                
                log?.LogDebug(
                    "CaptureManager.DoCapture() created edges-technical display mode: {DisplayModeId}",
                    edgeDisplayModeId
                );
                
                // Step: Capture edge bitmap
                progressDialog?.UpdateStatus("capturing edge map", $"rendering edges for {objectsInDoc} object{(objectsInDoc != 1 ? "s" : "")}", 7);
                
                // Let UI update before heavy capture
                Eto.Forms.Application.Instance.Invoke(() => { progressDialog?.Invalidate(); });
                System.Threading.Thread.Sleep(150);
                
                // Full-scale capture (useHalfScale false), unlike the semantic pass. The caller's
                // placeholder bitmap is replaced by the result.
                edgeBitmap = CaptureViewWithDisplayMode(view, edgeDisplayModeId, doc, false, log, cancellationToken);
                
                long edgeTime = stopwatch.ElapsedMilliseconds - edgeStart;
                
                // Update metadata
                if (metadata != null)
                {
                    metadata.EdgeMs = edgeTime;
                }
                
                log?.LogTrace(
                "CaptureManager.DoCapture() captured edge map with dimensions: {Width}x{Height} in {ElapsedSeconds:F3}s.",
                edgeBitmap.Width,
                edgeBitmap.Height,
                edgeTime / 1000.0
                );
            }
            else
            {
                // edgeBitmap stays null here, which the summary log and the caller can both use to
                // tell that no edge image exists.
                log?.LogTrace("CaptureManager.DoCapture() skipping edge capture as edgeBitmap parameter is null");
            }

            stopwatch.Stop();
        
            long totalTime = stopwatch.ElapsedMilliseconds;
            
            // Update metadata
            if (metadata != null)
            {
                metadata.TotalMs = totalTime;
                // Counts only prompt colors that had at least one pixel, because
                // SemanticImageToSemanticMap leaves the others out of the map.
                metadata.RegionalGuidanceCount = semanticMap?.Count ?? 0;
                
                // Calculate guided and unguided percentages
                if (semanticMap != null)
                {
                    // Guided share is the sum of each mask's share of the quarter-scale pixels.
                    // Example: masks at 60 and 25 give 85 guided and 15 unguided. If the shares
                    // add up past 100, the Max keeps unguided at 0.
                    double totalGuidedPct = semanticMap.Sum(tuple => tuple.Item4); // Item4 is the percentage
                    metadata.OverallGuidedPct = totalGuidedPct;
                    // Calculate unguided as the complement of guided (ensure >= 0)
                    metadata.UnguidedPct = System.Math.Max(0.0, 100.0 - totalGuidedPct);
                }
            }
            
            // Determine if edge was captured based on whether we have an edge bitmap
            if (edgeBitmap != null)
            {
                // Recomputed from the stopped stopwatch. It equals the earlier edgeTime plus the
                // little time spent on metadata and logging in between.
                long edgeTime = stopwatch.ElapsedMilliseconds - edgeStart;
                log?.LogDebug(
                    "CaptureManager.DoCapture() completed. Captured dimensions: {Width}x{Height}. Total time: {TotalTime:F3}s (Semantic Capture: {SemanticTime:F3}s, Depthmap Capture: {DepthTime:F3}s, Edge Capture: {EdgeTime:F3}s). Document contains {ObjectCount} objects.",
                    width,
                    height,
                    totalTime / 1000.0,
                    semanticTime / 1000.0,
                    depthTime / 1000.0,
                    edgeTime / 1000.0,
                    objectsInDoc
                );
            }
            else
            {
                log?.LogDebug(
                    "CaptureManager.DoCapture() completed. Captured dimensions: {Width}x{Height}. Total time: {TotalTime:F3}s (Semantic Capture: {SemanticTime:F3}s, Depthmap Capture: {DepthTime:F3}s, Edge Capture: skipped). Document contains {ObjectCount} objects.",
                    width,
                    height,
                    totalTime / 1000.0,
                    semanticTime / 1000.0,
                    depthTime / 1000.0,
                    objectsInDoc
                );
            }
            
            // Reached only when every stage finished. Teardown still runs in finally before the
            // caller sees true.
            return true;
        }
        catch (OperationCanceledException)
        {
            // User cancelled - this is expected, don't log as error
            log?.LogDebug("CaptureManager.DoCapture() was cancelled by user");
            // Comes from the token checks in this method and its helpers, or from
            // CaptureViewWithDisplayMode when Rhino returns no bitmap. All of these end as false
            // with only a debug log.
            return false;
        }
        catch (Exception error)
        {
            // Log error at appropriate levels
            log?.LogError(
               error,
               "CaptureManager.DoCapture() encountered an error: {Error}",
                error.Message
               );
            // Any other failure, such as the color mismatch check in SemanticImageToSemanticMap,
            // is logged as an error and also becomes false.
            return false;
        }
        finally
        {
            // CRITICAL: Restore user settings
            if (teardownState != null)
            {
                // With a teardown state, the user's own redraw setting is restored along with
                // materials, selection and display modes.
                GeneralTeardown(teardownState, log);
            }
            else
            {
                // Fallback: Always re-enable redraw, even if exception occurred
                try
                {
                    // Without a teardown state, the failure came before GeneralSetup returned.
                    // Redraw is then set to true rather than to the user's saved value.
                    RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
                }
                catch (Exception redrawEx)
                {
                    log?.LogWarning("Failed to restore RedrawEnabled in finally block: {Error}", redrawEx.Message);
                }
            }
            
            // Close progress dialog
            if (progressDialog != null)
            {
                try
                {
                    // The dialog closes only after teardown, so it stays up while materials and
                    // display modes are being restored.
                    progressDialog.CloseDialog();
                    log?.LogDebug("CaptureManager: Progress dialog closed");
                }
                catch (Exception dialogEx)
                {
                    log?.LogWarning(dialogEx, "Failed to close progress dialog: {Error}", dialogEx.Message);
                }
            }
        }
    }


    /// <summary>
    /// Reads the viewport's depth buffer as a grayscale image while the given display mode is
    /// applied. The image is converted to SkiaSharp and resized with captureResizeDimension. The
    /// token is checked only before and after GrayscaleDib; the call itself is not interrupted by
    /// it.
    /// </summary>
    private SKBitmap CaptureDepth(RhinoView view, Guid tempDisplayModeId, ILogger log = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Create a ZBufferCapture object for capturing the depth buffer (grayscale)
        ZBufferCapture zBufferCapture = new(view.ActiveViewport);
        // We use the same display mode, which will enable depth-buffer rendering
        zBufferCapture.SetDisplayMode(tempDisplayModeId);

        // Capture the bitmap using GrayscaleDib
        // See https://developer.rhino3d.com/api/rhinocommon/rhino.display.zbuffercapture/grayscaledib
        var grayscaleBitmap = zBufferCapture.GrayscaleDib();

        cancellationToken.ThrowIfCancellationRequested();
        
        // Convert and resize bitmap to standard dimension
        var depthBitmap = grayscaleBitmap.ToSKBitmap();
        // ResizeToDimension receives 1024. DoCapture reports whatever width and height come back
        // from it.
        SKBitmap resized = ImageUtil.ResizeToDimension(depthBitmap, captureResizeDimension);
        
        if (log != null)
        {
            log.LogTrace("CaptureManager.CaptureDepth() successfully captured depth with resized dimensions: {Width}x{Height}",
                resized.Width, resized.Height);
        }

        return resized;
    }

    /// <summary>
    /// Renders the view through a given display mode and crops the result. Both the render size and
    /// the crop size come from ImageUtil.CalculateResizeDimensions applied to the view's current
    /// size. For half-scale requests both are multiplied by 0.5, so a half-scale result is half the
    /// full-scale one in each direction. A null render is always turned into an
    /// OperationCanceledException.
    /// </summary>
    private SKBitmap CaptureViewWithDisplayMode(
        RhinoView view,
        Guid displayModeId,
        RhinoDoc _,
        bool useHalfScale = false,
        ILogger log = null,
        CancellationToken cancellationToken = default
    )
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Yields 0.5 for the semantic pass and 1.0 for the edge pass, and is applied to both the
        // render size and the crop size below.
        double scaleFactorValue = GetScaleFactorValue(useHalfScale);
        Stopwatch stopwatch = Stopwatch.StartNew();

        DisplayModeDescription displayMode = DisplayModeDescription.GetDisplayMode(displayModeId);


        log?.LogTrace(
            "CaptureManager.CaptureViewWithDisplayMode() started for view '{ViewName}' with display mode: '{DisplayModeName}' with scale factor {ScaleFactor}",
            view.MainViewport.Name,
            displayMode.EnglishName,
            scaleFactorValue
        );

        // Use shared helper to calculate resize dimensions
        var (originalSize, cropSize) = ImageUtil.CalculateResizeDimensions(view.Size, captureResizeDimension);
        // The int cast truncates: an original width of 1001 at half scale becomes (int)500.5 =
        // 500, not 501.
        var size = new Size((int)(originalSize.Width * scaleFactorValue), (int)(originalSize.Height * scaleFactorValue));
        var scaledCropSize = new Size((int)(cropSize.Width * scaleFactorValue), (int)(cropSize.Height * scaleFactorValue));

        cancellationToken.ThrowIfCancellationRequested();
        
        // Capture RhinoView to bitmap (viewport only)
        Bitmap capturedBitmap = view.CaptureToBitmap(size, displayMode);
        // CaptureToBitmap returns null rather than throwing when the render does not complete. The
        // three branches below differ only in their log message and in whether the shared
        // CaptureCancellationManager is asked to cancel. Every branch throws
        // OperationCanceledException, so DoCapture treats each as a cancellation.
        if (capturedBitmap == null)
        {
            stopwatch.Stop();
            // Check if cancellation was requested (e.g., user pressed ESC during technical rendering)
            if (cancellationToken.IsCancellationRequested)
            {
                log?.LogDebug("CaptureManager.CaptureViewWithDisplayMode() cancelled - bitmap is null (ESC pressed during technical rendering)");
                throw new OperationCanceledException("Capture was cancelled (ESC pressed during technical rendering)");
            }
            
            // Also check CaptureCancellationManager - Rhino might cancel internally
            // If we're capturing, bitmap null likely means cancellation occurred
            if (CaptureCancellationManager.Instance.IsCapturing && 
                CaptureCancellationManager.Instance.CurrentCancellationSource?.Token.IsCancellationRequested == true)
            {
                log?.LogDebug("CaptureManager.CaptureViewWithDisplayMode() cancelled externally - bitmap is null");
                throw new OperationCanceledException("Capture was cancelled externally");
            }
            
            // Treat null bitmap as cancellation - likely Rhino cancelled internally
            // We should throw to cancel the entire operation, not skip this stage
            log?.LogWarning("CaptureManager.CaptureViewWithDisplayMode() bitmap is null - treating as cancellation (may be Rhino's ESC during technical rendering)");
            // Trigger cancellation through the manager
            CaptureCancellationManager.Instance.CancelCapture();
            throw new OperationCanceledException("Capture was cancelled (bitmap returned null, likely ESC pressed during technical rendering)");
        }
        
        cancellationToken.ThrowIfCancellationRequested();
        
        log?.LogTrace(
           "CaptureManager.CaptureViewWithDisplayMode() successfully captured bitmap with dimensions: {Width}x{Height}",
           capturedBitmap.Width,
           capturedBitmap.Height
        );
        
        var skBitmap = capturedBitmap.ToSKBitmap();
        // Cropping uses the scaled crop size, so the crop rectangle matches the half- or
        // full-scale render it is applied to.
        SKBitmap resized = ImageUtil.CropBitmap(skBitmap, scaledCropSize);
        
        log?.LogTrace(
            "CaptureManager.CaptureViewWithDisplayMode() resizing bitmap from {OriginalWidth}x{OriginalHeight} to {TargetDimension}x{TargetDimension}",
            skBitmap.Width,
            skBitmap.Height,
            resized.Width,
            resized.Height
        );
        
        stopwatch.Stop();

        log?.LogTrace(
            "CaptureManager.CaptureViewWithDisplayMode() completed in {ElapsedSeconds:F3}s.",
            stopwatch.ElapsedMilliseconds / 1000.0
        );
        return resized;
    }


    /// <summary>
    /// Turns a semantic render into one grayscale mask per prompt color that has pixels in it. Work
    /// is done on a copy at half the input size, which is a quarter of the full view for a
    /// half-scale capture, to cut the pixel count. Each mask is then scaled back up by 2.
    /// Percentages are of the reduced pixel count, and the list is ordered by largest share first.
    /// </summary>
    private List<Tuple<Guid, Color, SKBitmap, float>> SemanticImageToSemanticMap(SKBitmap semanticBitmap, List<Tuple<Guid, Color, RenderMaterial>> promptMaterialMappings, ILogger log = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Stopwatch totalStopwatch = Stopwatch.StartNew();
        log?.LogTrace("SemanticImageToSemanticMap() started processing bitmap {Width}x{Height} with {MaterialCount} material mappings", 
            semanticBitmap.Width, semanticBitmap.Height, promptMaterialMappings.Count);

        var semanticMap = new List<Tuple<Guid, Color, SKBitmap, float>>();

        // Step 1: Scale the (already half-scale) semantic bitmap down by half to quarter scale for processing
        Stopwatch step1Stopwatch = Stopwatch.StartNew();
        // Halving each side quarters the pixel count; for example, a 1024x768 capture becomes
        // 512x384 for mask work.
        SKBitmap quarterScaleBitmap = ImageUtil.ScaleBitmap(semanticBitmap, 0.5f, false);
        step1Stopwatch.Stop();
        log?.LogTrace("SemanticImageToSemanticMap() Step 1 - Quarter-scale scaling: scaled from {OriginalWidth}x{OriginalHeight} to {QuarterWidth}x{QuarterHeight} in {ElapsedSeconds:F3}s", 
            semanticBitmap.Width, semanticBitmap.Height, quarterScaleBitmap.Width, quarterScaleBitmap.Height, step1Stopwatch.ElapsedMilliseconds / 1000.0);

        cancellationToken.ThrowIfCancellationRequested();
        
        // Step 2: Mapping prompt colors to materials
        Stopwatch step2Stopwatch = Stopwatch.StartNew();
        Dictionary<Color, Guid> colorToPromptMap = new Dictionary<Color, Guid>();
        // Before any mask work, each prompt color must equal its material's diffuse color by ARGB.
        // Otherwise the whole capture fails with InvalidOperationException, which DoCapture logs
        // before returning false. Alpha is part of the comparison, so the same RGB with a
        // different alpha also fails.
        foreach (var (promptId, color , material) in promptMaterialMappings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            // Always assume the material is an AP assigned material with diffuse color set
            // Defensive check: verify that the color we're using for mapping matches the material's diffuse color
            var materialDiffuseColor = material.ToMaterial(RenderTexture.TextureGeneration.Allow).DiffuseColor;
            if (color.ToArgb() != materialDiffuseColor.ToArgb())
            {
                throw new InvalidOperationException(
                    $"Color mismatch detected for material {material.Id}. " +
                    $"Prompt color {color} does not match material diffuse color {materialDiffuseColor}. " +
                    $"This indicates a synchronization issue between prompt colors and material colors."
                );
            }
            
            // With duplicate colors, the indexer overwrites earlier entries, so the last prompt id
            // wins.
            colorToPromptMap[color] = promptId;
        }
        step2Stopwatch.Stop();
        log?.LogTrace("SemanticImageToSemanticMap() Step 2 - Material mapping: created {MappingCount} color-to-prompt mappings in {ElapsedSeconds:F3}s", 
            colorToPromptMap.Count, step2Stopwatch.ElapsedMilliseconds / 1000.0);

        cancellationToken.ThrowIfCancellationRequested();
        
        // Step 3: NDArray conversion
        Stopwatch step3Stopwatch = Stopwatch.StartNew();
        // The NDArray is built once here and only read by the parallel loop below.
        NDArray semanticArray = NumSharpUtil.ConvertBitmapToNdArray(quarterScaleBitmap);
        step3Stopwatch.Stop();
        log?.LogTrace("SemanticImageToSemanticMap() Step 3 - NDArray conversion: converted bitmap to NDArray with shape {Shape} in {ElapsedSeconds:F3}s", 
            string.Join("x", semanticArray.shape), step3Stopwatch.ElapsedMilliseconds / 1000.0);

        cancellationToken.ThrowIfCancellationRequested();
        
        // Step 4: Process each material (parallelized with cancellation support)
        Stopwatch step4Stopwatch = Stopwatch.StartNew();
        int processedMaterials = 0;
        var semanticMapLock = new object(); // Lock for thread-safe access to shared collections

        // Execute the body of the foreach loop, in parallel with cancellation support.
        var parallelOptions = new System.Threading.Tasks.ParallelOptions
        {
            CancellationToken = cancellationToken
        };
        // One body per mapping runs in parallel. Each body reads the shared semanticArray and
        // quarterScaleBitmap but writes only under the lock. The options' token lets
        // Parallel.ForEach stop starting new bodies once cancellation is requested.
        System.Threading.Tasks.Parallel.ForEach(promptMaterialMappings, parallelOptions, (mapping) =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            
            Stopwatch materialStopwatch = Stopwatch.StartNew();
            var (promptId, color, material) = mapping;

            // Calculate a mask for the color
            NDArray maskArray = NumSharpUtil.CalculateMask(semanticArray, color);
            int colorSum = NumSharpUtil.ColorSum(maskArray);

            cancellationToken.ThrowIfCancellationRequested();
            
            // Colors with no pixels produce no entry. The output can therefore hold fewer items
            // than promptMaterialMappings, or none at all.
            if (colorSum > 0)
            {
                // Example: 1000 matching pixels in a 256x256 image give 1000 / 65536 * 100 ≈ 1.53.
                // Casting colorSum to float avoids integer division, which would give 0 here.
                float pctPixels = (float)colorSum / (quarterScaleBitmap.Width * quarterScaleBitmap.Height) * 100;
                
                // Convert mask array to grayscale SKBitmap and scale up to final size
                SKBitmap maskBitmap = NumSharpUtil.ConvertMaskToBitmap(maskArray);
                // Scaling by 2 reverses the earlier halving, bringing the mask back to about the
                // size of the semantic bitmap that was passed in.
                SKBitmap scaledMaskBitmap = ImageUtil.ScaleBitmap(maskBitmap, 2f, true);
                
                // Add result to semanticMap (thread-safe access)
                lock (semanticMapLock)
                {
                    semanticMap.Add(Tuple.Create(promptId, color, scaledMaskBitmap, pctPixels));
                    processedMaterials++;
                }
                
                materialStopwatch.Stop();
                log?.LogTrace("SemanticImageToSemanticMap() processed material {MaterialGuid} with {PixelCount} pixels ({Percentage:F2}%) at quarter-scale dimensions {QuarterMaskWidth}x{QuarterMaskHeight}, scaled up to {FinalMaskWidth}x{FinalMaskHeight} in {ElapsedSeconds:F3}s", 
                    promptId, colorSum, pctPixels, maskArray.shape[1], maskArray.shape[0], scaledMaskBitmap.Width, scaledMaskBitmap.Height, materialStopwatch.ElapsedMilliseconds / 1000.0);
            }
            else
            {
                materialStopwatch.Stop();
                log?.LogTrace("SemanticImageToSemanticMap() material {MaterialGuid} has no pixels in semantic bitmap (processed in {ElapsedSeconds:F3}s)", promptId, materialStopwatch.ElapsedMilliseconds / 1000.0);
            }
        });
        step4Stopwatch.Stop();
        log?.LogTrace("SemanticImageToSemanticMap() Step 4 - Material processing: processed {MaterialCount} materials in parallel in {ElapsedSeconds:F3}s", 
            processedMaterials, step4Stopwatch.ElapsedMilliseconds / 1000.0);

        // Step 5: Sort results
        Stopwatch step5Stopwatch = Stopwatch.StartNew();
        // Sorting by percentage fixes the order no matter which body finished first.
        // OrderByDescending is stable, so only equal percentages keep their timing-dependent
        // order.
        semanticMap = semanticMap.OrderByDescending(x => x.Item4).ToList();
        step5Stopwatch.Stop();
        log?.LogTrace("SemanticImageToSemanticMap() Step 5 - Result sorting: sorted {MapCount} results in {ElapsedSeconds:F3}s", 
            semanticMap.Count, step5Stopwatch.ElapsedMilliseconds / 1000.0);

        totalStopwatch.Stop();
        long totalTime = totalStopwatch.ElapsedMilliseconds;
        
        log?.LogTrace("SemanticImageToSemanticMap() completed in {TotalTime:F3}s. Generated {MapCount} semantic mappings at quarter-scale processing, final dimensions {FinalWidth}x{FinalHeight}. Step breakdown: QuarterScaling={Step1Time:F3}s, Mapping={Step2Time:F3}s, Conversion={Step3Time:F3}s, Processing={Step4Time:F3}s, Sorting={Step5Time:F3}s", 
            totalTime / 1000.0, semanticMap.Count, semanticBitmap.Width, semanticBitmap.Height,
            step1Stopwatch.ElapsedMilliseconds / 1000.0, step2Stopwatch.ElapsedMilliseconds / 1000.0, step3Stopwatch.ElapsedMilliseconds / 1000.0, step4Stopwatch.ElapsedMilliseconds / 1000.0, step5Stopwatch.ElapsedMilliseconds / 1000.0);
        
        return semanticMap;  
    }

    /// <summary>
    /// Resolves a view by main viewport name, compared case-insensitively under the current
    /// culture, and takes the first match in the document's view list. Without a match it returns
    /// the active view. Only when that is missing too does it print a message to the Rhino command
    /// line and return null. It reads RhinoDoc.ActiveDoc rather than a passed-in document.
    /// </summary>
    private static RhinoView GetRhinoView(string viewName)
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        RhinoView rhinoView = null;
        foreach (var v in doc.Views)
        {
            if (v.MainViewport.Name.Equals(viewName, StringComparison.CurrentCultureIgnoreCase))
            {
                rhinoView = v;
                break;
            }
        }
        
        if (rhinoView != null)
        {
            return rhinoView;
        } 

        RhinoView activeView = doc.Views.ActiveView;
        if (activeView == null)
        {
            RhinoApp.WriteLine(
                $"Calleria - Critical error: we could not find your view, and could not find ActiveView."
            );
            return null;
        }
        else
        {
            return activeView;
        }
    }

    /// <summary>
    /// Performs general setup for capture operations, including materials setup and display mode creation
    /// </summary>
    /// <param name="doc">The Rhino document</param>
    /// <param name="view">The Rhino view to capture</param>
    /// <param name="promptMaterialMappings">List of prompt material mappings</param>
    /// <param name="log">Logger instance, defaults to null</param>
    /// <returns>CaptureTeardownState containing all state that needs to be restored</returns>
    private CaptureTeardownState GeneralSetup(RhinoDoc doc, RhinoView view, List<Tuple<Guid, Color, RenderMaterial>> promptMaterialMappings, ILogger log = null)
    {
        var teardownState = new CaptureTeardownState();
        
        // Force discard of any lingering selection. It messes up captures.
        var objects = doc.Objects.GetSelectedObjects(false, false);
        foreach (var obj in objects)
        {
            teardownState.SelectedObjectIds.Add(obj.Id);
        }
        
        // Selected objects are recorded by id first, so GeneralTeardown can look them up again
        // with Find and reselect them after the capture.
        doc.Objects.UnselectAll();

        // Store user's current display mode for later restoration
        teardownState.UserDisplayModeId = view.ActiveViewport.DisplayMode.Id;
        
        // Setup materials and get original material data for teardown
        var originalMaterialContent = teardownState.OriginalMaterialContent;
        // A property cannot be passed by ref, so the collection is copied into a local, filled by
        // SetupMaterials, and then written back to the state.
        MaterialUtil.SetupMaterials(doc, promptMaterialMappings, ref originalMaterialContent, log);
        teardownState.OriginalMaterialContent = originalMaterialContent;
        
        return teardownState;
    }

    /// <summary>
    /// Performs general teardown for capture operations, restoring all state to pre-capture condition
    /// </summary>
    /// <param name="teardownState">The state captured during setup that needs to be restored</param>
    /// <param name="log">Logger instance, defaults to null</param>
    private void GeneralTeardown(CaptureTeardownState teardownState, ILogger log = null)
    {
        if (teardownState == null)
        {
            if (log is not null)
                log.LogWarning("CaptureManager.GeneralTeardown() called with null teardownState - skipping teardown");
            return;
        }

        if (log is not null)
            log.LogDebug("CaptureManager.GeneralTeardown() started. Semantic display mode: {SemanticDisplayModeId}, Edge display mode: {EdgeDisplayModeId}",
                teardownState.SemanticDisplayModeId, teardownState.EdgeDisplayModeId);

        // Each restore step has its own try/catch, so a failure in one does not skip the rest. The
        // outer catch only logs, so an error here never escapes DoCapture's finally block to
        // replace its return value.
        try
        {
            // Restore view to original display mode
            if (teardownState.View != null && teardownState.UserDisplayModeId != Guid.Empty)
            {
                try
                {
                    teardownState.View.ActiveViewport.DisplayMode = DisplayModeDescription.GetDisplayMode(teardownState.UserDisplayModeId);
                    if (log is not null)
                        log.LogDebug("CaptureManager.GeneralTeardown() restored view to original display mode: {OriginalDisplayModeId}", teardownState.UserDisplayModeId);
                }
                catch (Exception displayModeEx)
                {
                    if (log is not null)
                        log.LogWarning("Failed to restore display mode: {Error}", displayModeEx.Message);
                }
            }

            // Delete temporary semantic display mode
            if (teardownState.SemanticDisplayModeId != Guid.Empty)
            {
                try
                {
                    if (log is not null)
                        log.LogDebug("CaptureManager.GeneralTeardown() deleting semantic display mode: {DisplayModeId}", teardownState.SemanticDisplayModeId);
                    DisplayModeUtil.DeleteDisplayMode(teardownState.SemanticDisplayModeId, log);
                }
                catch (Exception deleteEx)
                {
                    if (log is not null)
                        log.LogWarning("Failed to delete semantic display mode: {Error}", deleteEx.Message);
                }
            }

            // Delete edges-technical display mode
            if (teardownState.EdgeDisplayModeId != Guid.Empty)
            {
                try
                {
                    if (log is not null)
                        log.LogDebug("CaptureManager.GeneralTeardown() deleting edges-technical display mode: {DisplayModeId}", teardownState.EdgeDisplayModeId);
                    DisplayModeUtil.DeleteDisplayMode(teardownState.EdgeDisplayModeId, log);
                }
                catch (Exception deleteEx)
                {
                    if (log is not null)
                        log.LogWarning("Failed to delete edge display mode: {Error}", deleteEx.Message);
                }
            }

            // Restore original selection state
            if (teardownState.Doc != null && teardownState.SelectedObjectIds != null)
            {
                try
                {
                    foreach (var objectId in teardownState.SelectedObjectIds)
                    {
                        // Objects deleted since setup are not found and are skipped; the others
                        // are selected again.
                        var obj = teardownState.Doc.Objects.Find(objectId);
                        if (obj != null)
                        {
                            obj.Select(true);
                        }
                    }
                }
                catch (Exception selectionEx)
                {
                    if (log is not null)
                        log.LogWarning("Failed to restore selection: {Error}", selectionEx.Message);
                }
            }

            // Restore original materials
            if (teardownState.Doc != null && teardownState.OriginalMaterialContent != null)
            {
                try
                {
                    // Uses the material data that MaterialUtil.SetupMaterials saved during
                    // GeneralSetup.
                    MaterialUtil.TeardownMaterials(teardownState.Doc, teardownState.OriginalMaterialContent, log);
                }
                catch (Exception materialsEx)
                {
                    if (log is not null)
                        log.LogWarning("Failed to teardown materials: {Error}", materialsEx.Message);
                }
            }

            // Restore user redraw settings and perform final redraw
            try
            {
                if (teardownState.Doc != null)
                {
                    // Restores the value DoCapture read before it turned redraw off, which may
                    // itself be false.
                    teardownState.Doc.Views.RedrawEnabled = teardownState.RedrawEnabled;
                }
            }
            catch (Exception redrawEx)
            {
                if (log is not null)
                    log.LogWarning("Failed to restore RedrawEnabled: {Error}", redrawEx.Message);
            }

            try
            {
                if (teardownState.Doc != null)
                {
                    // Runs after every restore step, so any repaint reflects the restored
                    // materials, selection and display mode.
                    teardownState.Doc.Views.Redraw();
                }
            }
            catch (Exception redrawEx)
            {
                if (log is not null)
                    log.LogWarning("Failed to redraw views: {Error}", redrawEx.Message);
            }
            
            if (log is not null)
                log.LogDebug("CaptureManager.GeneralTeardown() completed");
        }
        catch (Exception error)
        {
            // Log any errors during teardown but don't rethrow to avoid masking the original exception
            if (log is not null)
                log.LogError(error, "Error during GeneralTeardown: {Error}", error.Message);
        }
    }

}
