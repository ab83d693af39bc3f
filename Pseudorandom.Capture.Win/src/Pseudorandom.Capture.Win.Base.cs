using Rhino;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using SkiaSharp;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Holds the user's display mode and selection across a capture, so GeneralSetup must run
    /// before GeneralTeardown on the same instance.
    /// </summary>
    public class Base
    {
        /// <summary>
        /// When we are capturing an image, we only care about the width and the height as far
        /// as the neural network is concerned. As such, we can shrink the dimensions of the image
        /// to save space and compute. We keep the image as close to 512 x 512
        /// as it can be while making sure that both dimensions are divisible by 64, as most neural networks
        /// expect that.
        /// </summary>
        public const int captureResizeDimension = 512;

        public const int minAllowableViewportDimension = 128;
        int currentWidth;
        int currentHeight;
        Guid userDisplayModeId;
        List<Guid> selectedObjectIds;
        Dictionary<Guid, Tuple<Color, ObjectColorSource>> colorSettings;

        /// <summary>
        /// Returns a RhinoView with name specified by the user.
        /// If no view exists with the specified name, we return the active view.
        /// </summary>
        /// <param name="viewName"></param>
        /// <returns></returns>
        public static RhinoView GetView(string viewName)
        {
            // Assumes an active document; the lookup below fails if there is none.
            var rhinoDoc = RhinoDoc.ActiveDoc;
            RhinoView view = null;
            foreach (var v in rhinoDoc.Views)
            {
                // Matching ignores case, so "top" and "Top" pick the same viewport, and the first
                // match wins.
                if (v.MainViewport.Name.Equals(viewName, StringComparison.CurrentCultureIgnoreCase))
                {
                    view = v;
                    break;
                }
            }
            if (view != null)
            {
                return view;
            }
            else
            {
                // If we can't find the view, we fall back to the ActiveView.
                var activeView = rhinoDoc.Views.ActiveView;
                if (activeView is null)
                {
                    RhinoApp.WriteLine(string.Format(
                        "Pseudorandom - Critical error: we could not find your view, and could not find ActiveView."));
                    return null;
                }
                else
                {
                    return activeView;
                }
            }
        }

        /// <summary>
        /// Resize SKBitmap, almost square. Maintains aspect ratio. Implicitly this means that the resized bitmap will have side lengths that are close to dimension.
        ///  
        /// To maintain aspect ratio regardless dimensions of passed bitmap, 
        /// set min(bitmap.Width, bitmap.Height) to dimension and resize other side of
        /// bitmap to maintain aspect ratio.
        /// 
        /// Additionally, to make the neural network happy, we crop the resized image such that both dimensions
        /// are divisible by 64. 
        /// 
        /// Standard resolution. "standard" resolution refers to image dimensions that are
        /// evenly divisible by 64, as required by Stable Diffusion models.
        /// </summary>
        /// <param name="bmp"></param>
        /// <param name="dimension"></param>
        /// <returns></returns>
        public static SKBitmap ResizeToDimension(SKBitmap bmp, int dimension = captureResizeDimension)
        {
            // The shorter side is scaled to the given dimension. For example, 1000 x 600 with 512
            // gives a scale of about 0.853 and a size of 853 x 512.
            int minDimension = Math.Min(bmp.Width, bmp.Height);
            float scale = (float)dimension / minDimension;

            int newWidth = (int)Math.Round(bmp.Width * scale);
            int newHeight = (int)Math.Round(bmp.Height * scale);

            // The first pass scales the whole bitmap, so the aspect ratio is kept before cropping.
            var resizedBmp = new SKBitmap(newWidth, newHeight, false);
            using (var canvas = new SKCanvas(resizedBmp))
            {
                canvas.DrawBitmap(bmp, new SKRect(0, 0, newWidth, newHeight));
            }

            // Round down to the nearest multiple of 64
            int finalWidth = newWidth - newWidth % 64;
            // Continuing the example, 853 x 512 becomes 832 x 512. Any side below 64 after scaling
            // would become zero.
            int finalHeight = newHeight - newHeight % 64;

            var finalResizedBmp = new SKBitmap(finalWidth, finalHeight, false);
            using (var canvas = new SKCanvas(finalResizedBmp))
            {
                // Source and destination are the same size, so this crops the top-left region and
                // does not rescale it.
                SKRect sourceRect = new SKRect(0, 0, finalWidth, finalHeight);
                SKRect destinationRect = new SKRect(0, 0, finalWidth, finalHeight);
                canvas.DrawBitmap(resizedBmp, sourceRect, destinationRect);
            }

            return finalResizedBmp;
        }

        void StoreDisplayMode(RhinoView view)
        {
            userDisplayModeId = view.ActiveViewport.DisplayMode.Id;
        }

        /// <summary>
        /// The temporary mode id is not used; the mode stored by StoreDisplayMode is always the one
        /// restored.
        /// </summary>
        void RestoreDisplayMode(RhinoView view, Guid temporaryDisplayModeId)
        {
            view.ActiveViewport.DisplayMode = DisplayModeDescription.GetDisplayMode(userDisplayModeId);
        }

        void StoreSelection(RhinoDoc doc)
        {
            selectedObjectIds = new List<Guid>();
            // Selection is cleared after it is recorded, so selection highlights stay out of the
            // captured images.
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false);
            foreach (var obj in selectedObjects)
            {
                selectedObjectIds.Add(obj.Id);
            }
            doc.Objects.UnselectAll();
        }

        void RestoreSelection(RhinoDoc doc)
        {
            foreach (var objectId in selectedObjectIds)
            {
                // Objects deleted during the capture are skipped, not treated as an error.
                var obj = doc.Objects.Find(objectId);
                if (obj != null)
                {
                    obj.Select(true);
                }
            }
        }

        public void GeneralSetup(RhinoDoc doc, RhinoView view)
        {
            // The selection and the display mode must be stored before ApplyDisplayMode replaces
            // the mode.
            StoreSelection(doc);
            StoreDisplayMode(view);
        }

        public void GeneralTeardown(RhinoDoc doc, RhinoView view, Guid temporaryDisplayModeId)
        {
            // This runs once inside CaptureSemantic and again from DoCapture. Repeating it only
            // reapplies the same stored state.
            RestoreDisplayMode(view, temporaryDisplayModeId);
            RestoreSelection(doc);
            // A redraw is needed so the restored mode and selection become visible.
            doc.Views.Redraw();
        }

        static Color promptlessColor = Color.FromArgb(255, 10, 10, 10);
    }

}
