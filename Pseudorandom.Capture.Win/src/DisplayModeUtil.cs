/*
 * Creates a temporary display mode, applies it to the given view and returns its id, which
 * DeleteDisplayMode later takes to remove it. The id can be stored for teardown. A "semantic" mode
 * is built by DisplayModeHelper, and every other kind is made as a copy of the Technical mode.
 */
using System;
using Microsoft.Extensions.Logging;
using Rhino.Display;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Temporary display modes for the captures: "semantic" is the hidden flat-colour mode of
    /// DisplayModeHelper; "edges-technical" is a copy of the host's Technical mode.
    /// </summary>
    internal static class DisplayModeUtil
    {
        internal static Guid CreateAndApplyDisplayMode(RhinoView view, string kind, ILogger log = null)
        {
            if (kind == "semantic")
            {
                Guid semanticId = DisplayModeHelper.ApplyDisplayMode(view);
                // DisplayModeHelper reports failure as Guid.Empty, and that is turned into an
                // exception here.
                if (semanticId == Guid.Empty)
                {
                    throw new PseudorandomCaptureException("Could not create the semantic display mode.");
                }
                return semanticId;
            }

            // Any kind other than "semantic" is built by copying Technical and naming the copy
            // after the kind string.
            var technical = DisplayModeDescription.FindByName("Technical")
                ?? throw new PseudorandomCaptureException($"No display mode to derive '{kind}' from.");
            var copy = DisplayModeDescription.CopyDisplayMode(technical.Id, kind);
            copy.InMenu = false;
            // The copy is hidden from the menus, and UpdateDisplayMode saves that change before
            // the copy is applied to the viewport.
            DisplayModeDescription.UpdateDisplayMode(copy);
            view.ActiveViewport.DisplayMode = copy;
            view.Redraw();
            log?.LogTrace("DisplayModeUtil created display mode '{Kind}' ({Id})", kind, copy.Id);
            return copy.Id;
        }

        internal static void DeleteDisplayMode(Guid displayModeId, ILogger log = null)
        {
            // A failed delete is only logged, so a teardown that calls this carries on.
            if (!DisplayModeDescription.DeleteDisplayMode(displayModeId))
            {
                log?.LogWarning("DisplayModeUtil could not delete display mode {Id}", displayModeId);
            }
        }
    }
}
