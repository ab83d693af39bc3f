using Rhino;
using Rhino.Display;
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.DocObjects;
using SkiaSharp;
using SkiaSharp.Views;
using SkiaSharp.Views.Desktop;
using NumSharp;

namespace Pseudorandom.Capture.Win
{
    public class CaptureSemanticDepth : Base
    {
        /// <summary>
        /// To locate the depth and semantic map we turn a specified collection of prompts
        /// into a dictionary of colors.
        /// Each of these colors is the base color of a specific prompt, which means that
        /// the colors are unique to each prompt. It also means that the user cannot specify colors.
        /// </summary>
        /// <returns></returns>
        public bool DoCapture(string viewName,
                              RhinoDoc doc,
                              List<Guid> promptGuids,
                              string promptKey,
                              ref SKBitmap depthBitmap,
                              ref List<Tuple<Guid, string, float>> semanticMap,
                              ref int width,
                              ref int height)
        {
            // A null view is possible when neither the named view nor an active view exists.
            var view = GetView(viewName);
            
            // We don't want the user to see anything passing by.
            Rhino.RhinoDoc.ActiveDoc.Views.RedrawEnabled = false;

            if (view is null)
            {
                // Redraw has to be turned back on for every early exit, or the viewports stay
                // frozen.
                Rhino.RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
                return false;
            }
            // Setup stores state before the temporary mode is applied, so teardown can return to
            // the user's mode.
            GeneralSetup(doc, view);
            Guid temporaryDisplayModeId = DisplayModeHelper.ApplyDisplayMode(view);

            try
            {
                // If ApplyDisplayMode returned Guid.Empty, the depth capture is still attempted with
                // that id.
                depthBitmap = CaptureDepth(view, temporaryDisplayModeId);
                // Width and height are taken after resizing, so they are multiples of 64.
                width = depthBitmap.Width;
                height = depthBitmap.Height;

                // We want a semantic map from the same exact point of view as the depth map.
                PromptDict promptDict = null;
                // The same view and camera are used for the depth and mask captures, so their pixels
                // line up.
                SKBitmap maskBitmap = CaptureSemantic(view, doc, promptGuids, promptKey, ref promptDict, temporaryDisplayModeId);

                if (promptDict is null)
                {
                    return false;
                }
                // This expects promptDict to have been filled by the conduit.
                semanticMap = SemanticImageToSemanticMap(maskBitmap, promptDict);
            }
            finally
            {
                GeneralTeardown(doc, view, temporaryDisplayModeId);

                // Restore the fun stuff!
                Rhino.RhinoDoc.ActiveDoc.Views.RedrawEnabled = true;
            }
            return true;
        }
        /// <summary>
        /// Capturing the depth map is relatively straightforward,
        /// using rhino's ZBufferCapture class.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="tempDisplayModeId"></param>
        /// <returns></returns>
        public SKBitmap CaptureDepth(RhinoView view, Guid tempDisplayModeId)
        {
            var viewport = view.ActiveViewport;
            // The depth capture uses the temporary mode, so the grid and other overlays are left
            // out.
            var zBufferCapture = new ZBufferCapture(viewport);
            zBufferCapture.SetDisplayMode(tempDisplayModeId);
            var dib = zBufferCapture.GrayscaleDib();
            var bmp = dib.ToSKBitmap();
            return Base.ResizeToDimension(bmp, captureResizeDimension);
        }
        /// <summary>
        /// Produce bitmap with each pixel corresponding to randomly generated base color of each prompt.
        /// Create dictionary from prompt to base color of that prompt.
        /// </summary>
        /// <param name="view"></param>
        /// <param name="doc"></param>
        /// <param name="promptGuids"></param>
        /// <param name="promptKey"></param>
        /// <param name="promptDict"></param>
        /// <param name="temporaryDisplayModeId"></param>
        /// <returns></returns>
        public SKBitmap CaptureSemantic(RhinoView view, RhinoDoc doc, List<Guid> promptGuids, string promptKey, ref PromptDict promptDict, Guid temporaryDisplayModeId)
        {
            SKBitmap semanticBitmap = null;
            MyConduit conduit = new MyConduit();
            // Without the temporary mode, semanticBitmap stays null and is then passed to
            // ResizeToDimension.
            if (temporaryDisplayModeId != Guid.Empty)
            {
                try
                {
                    // This is where the magic happens!
                    conduit.RunConduit(doc, promptGuids, promptKey, ref promptDict);

                    // This is how we go from a scene of random objects with random colors
                    // into an image that we can display on the screen and then snapshot.
                    DisplayModeDescription displayMode = DisplayModeDescription.GetDisplayMode(temporaryDisplayModeId);
                    // The capture uses the view's full size; resizing happens afterwards.
                    Bitmap maskBitmap = view.CaptureToBitmap(view.Size, displayMode);

                    if (maskBitmap != null)
                    {
                        semanticBitmap = maskBitmap.ToSKBitmap();
                    }
                    else
                    {
                        throw new PseudorandomCaptureException("Semantic bitmap is null.");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure inside the try block is rethrown here with only its message
                    // kept.
                    throw new PseudorandomCaptureException("Could not capture semantic map: " + ex.Message);
                }
                finally
                {
                    // The conduit is closed and the state restored even when the capture throws,
                    // so the viewport keeps the user's settings.
                    conduit.CloseConduit();
                    GeneralTeardown(doc, view, temporaryDisplayModeId);
                }
            }
            else
            {
                conduit.CloseConduit();
            }
            
            // keep in mind that:
            // 1. there could be precision boundary issues, as pixel sampling follows NN.
            // 2. we are not safeguarding for ambiguous coloring - if a prompt writes to
            //    exact same color as another, we might think the other has been selected
            SKBitmap resizedBmp = Base.ResizeToDimension(semanticBitmap, captureResizeDimension);
            return resizedBmp ?? new SKBitmap();
        }
        /// <summary>
        /// To understand how this method works, let's walk through an example.
        /// First, we read the number of pixels in the semantic depth map (H x W) 
        /// Then we note that each prompt has a unique base color for its objects.
        /// Take black, for example. The black region of the semantic map bitmap 
        /// has some number of pixels. We count these, encode them into a compressed mask and store
        /// the prompt, the mask and the fraction of the area covered.
        /// If a prompt has no pixels, this means that its not there,
        /// so we skip it.
        /// Eventually we have one entry for each visible prompt.
        /// Each of them has the fraction of area covered. We sort by this value
        /// so that prompts are ordered by how much screen real-estate they take.
        /// This value will be used as a heuristic to calculate the importance of a prompt
        /// when constructing a resulting image.
        /// </summary>
        /// <param name="semanticBitmap"></param>
        /// <param name="promptDict"></param>
        /// <returns></returns>
        public List<Tuple<Guid, string, float>> SemanticImageToSemanticMap(SKBitmap semanticBitmap, PromptDict promptDict)
        {
            var colorPromptObjectDict = promptDict.ColorPromptObjectDict;
            List<Color> colors = new List<Color>();
            foreach (var item in colorPromptObjectDict)
            {
                colors.Add(item.Key);
            }
            NDArray arr = NumSharpUtil.ConvertBitmapToNdArray(semanticBitmap);
            // The area fraction is measured against the resized mask, not the original view size.
            int numpixels = (int)(arr.shape[0] * arr.shape[1]);

            // Convert NDArray to Base64 representation of compressed NDArray.
            // Feed to our construct.
            Dictionary<Color, string> maskMap = new Dictionary<Color, string>();
            List<Tuple<Color, float>> percentList = new List<Tuple<Color, float>>();
            foreach (var color in colors)
            {
                // Colors must match exactly; pixels blended at object edges match no prompt and
                // are not counted.
                NDArray mask = NumSharpUtil.CalculateMask(arr, color);
                int colorSum = NumSharpUtil.ColorSum(mask);
                // For example, 26,214 matching pixels out of 512 x 512 = 262,144 gives 0.1.
                float percentArea = (float)colorSum / numpixels;
                // Prompts with no visible pixels are left out, so the result can be shorter than
                // the prompt list, or empty.
                if (colorSum != 0)
                {
                    maskMap[color] = NumSharpUtil.ConvertMaskToCompressedBase64(mask);
                    percentList.Add(new Tuple<Color, float>(color, percentArea));
                }
            }
            // Sorted by coverage, largest first.
            percentList.Sort((x, y) => y.Item2.CompareTo(x.Item2));

            List<Tuple<Guid, string, float>> semanticMap = new List<Tuple<Guid, string, float>>();
            int priority = 0;
            foreach (var tup in percentList)
            {
                Color color = tup.Item1;
                // The color comes from this dictionary, so the lookup always succeeds.
                Guid promptGuid = colorPromptObjectDict[color].Item1;
                string base64numpyarray = maskMap[color];
                float percentAreaCovered = tup.Item2;
                semanticMap.Add(Tuple.Create(promptGuid, base64numpyarray, percentAreaCovered));
                priority++;
            }
            return semanticMap;
        }
    }
}
