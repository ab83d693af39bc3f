/*
 * Holds one prompt's text, optional reference image and coverage mask, with the mask's coverage
 * percentage, as a read-only record. FromMaterialPrompt builds an entry from a MaterialPrompt.
 * CreateCopy gives an entry whose bitmaps are new objects redrawn from the originals, so disposing
 * one entry's bitmaps leaves the copy's intact.
 */
using System;
using Pseudorandom.Common.PromptManagement;
using SkiaSharp;

namespace Pseudorandom.Common.SnapshotManagement
{
    /// <summary>
    /// Stores semantic information derived from a <see cref="MaterialPrompt"/> and its rendered coverage mask.
    /// </summary>
    public sealed class SemanticMapEntry
    {
        private readonly string _textPrompt;
        private readonly SKBitmap _imagePrompt;
        private readonly SKBitmap _mask;
        private readonly float _coveragePercent;

        public string TextPrompt => _textPrompt;
        public SKBitmap ImagePrompt => _imagePrompt;
        public SKBitmap Mask => _mask;
        public float CoveragePercent => _coveragePercent;

        public SemanticMapEntry(string textPrompt, SKBitmap imagePrompt, SKBitmap mask, float coveragePercent)
        {
            // A null text becomes an empty string, so TextPrompt is never null; the bitmaps are
            // kept as given (the same objects, not copies) and either may be null.
            _textPrompt = textPrompt ?? string.Empty;
            _imagePrompt = imagePrompt;
            _mask = mask;
            // The percentage is stored as passed, with no range check.
            _coveragePercent = coveragePercent;
        }

        public static SemanticMapEntry FromMaterialPrompt(MaterialPrompt prompt, SKBitmap mask, float coveragePercent)
        {
            // Only the prompt is checked for null; mask and coverage pass through unchanged, and
            // the entry shares the prompt's image bitmap.
            if (prompt == null)
                throw new ArgumentNullException(nameof(prompt));

            return new SemanticMapEntry(prompt.TextPrompt, prompt.ImagePrompt, mask, coveragePercent);
        }

        public SemanticMapEntry CreateCopy()
        {
            SKBitmap clonedImage = null;
            if (_imagePrompt != null)
            {
                // The copy is made by drawing the source onto a new bitmap of equal size; the new
                // bitmap takes SkiaSharp's platform default color type, which may differ from the
                // source's.
                clonedImage = new SKBitmap(_imagePrompt.Width, _imagePrompt.Height);
                // The canvas is disposed at the end of this block, so drawing is finished before
                // the bitmap goes into the new entry.
                using var canvas = new SKCanvas(clonedImage);
                canvas.DrawBitmap(_imagePrompt, new SKRect(0, 0, _imagePrompt.Width, _imagePrompt.Height));
            }

            SKBitmap clonedMask = null;
            if (_mask != null)
            {
                clonedMask = new SKBitmap(_mask.Width, _mask.Height);
                using var canvas = new SKCanvas(clonedMask);
                canvas.DrawBitmap(_mask, new SKRect(0, 0, _mask.Width, _mask.Height));
            }

            // The text and coverage are carried over directly because a string and a float cannot
            // be changed through the shared reference.
            return new SemanticMapEntry(_textPrompt, clonedImage, clonedMask, _coveragePercent);
        }
    }
}
