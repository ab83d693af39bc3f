using System;
using System.Drawing;
using SkiaSharp;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Sizing for captures: the shorter side is scaled to a dimension, then the image is cropped
    /// from its top-left corner to multiples of 64, as Base.ResizeToDimension does.
    /// </summary>
    internal static class ImageUtil
    {
        internal static SKBitmap ResizeToDimension(SKBitmap bmp, int dimension) => Base.ResizeToDimension(bmp, dimension);

        internal static (Size originalSize, Size cropSize) CalculateResizeDimensions(Size size, int dimension)
        {
            float scale = (float)dimension / Math.Min(size.Width, size.Height);
            var originalSize = new Size((int)Math.Round(size.Width * scale), (int)Math.Round(size.Height * scale));
            var cropSize = new Size(originalSize.Width - originalSize.Width % 64, originalSize.Height - originalSize.Height % 64);
            return (originalSize, cropSize);
        }

        internal static SKBitmap CropBitmap(SKBitmap bmp, Size cropSize)
        {
            var cropped = new SKBitmap();
            bmp.ExtractSubset(cropped, new SKRectI(0, 0, Math.Min(cropSize.Width, bmp.Width), Math.Min(cropSize.Height, bmp.Height)));
            return cropped.Copy();
        }

        /// <summary>
        /// Without highQuality the nearest pixel is taken, so flat colours stay exact.
        /// </summary>
        internal static SKBitmap ScaleBitmap(SKBitmap bmp, float scale, bool highQuality)
        {
            var info = new SKImageInfo(Math.Max(1, (int)(bmp.Width * scale)), Math.Max(1, (int)(bmp.Height * scale)));
            return bmp.Resize(info, highQuality ? SKFilterQuality.High : SKFilterQuality.None);
        }
    }
}
