// Stand-in for SkiaSharp.Views.Desktop (the package is not served): turning a System.Drawing bitmap
// into an SKBitmap, pixel by pixel.
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace SkiaSharp.Views.Desktop
{
    public static class Extensions
    {
        /// <summary>Copies the bitmap's pixels (as 32-bit BGRA, unpremultiplied) into a new SKBitmap.</summary>
        public static SKBitmap ToSKBitmap(this Bitmap bitmap)
        {
            int w = bitmap.Width, h = bitmap.Height;
            var sk = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            var data = bitmap.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                var row = new byte[w * 4];
                var dst = sk.GetPixels();
                for (int y = 0; y < h; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, dst + y * sk.RowBytes, row.Length);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            sk.NotifyPixelsChanged();
            return sk;
        }
    }
}

namespace SkiaSharp.Views
{
    /// <summary>Present so that the project's <c>using SkiaSharp.Views;</c> resolves; nothing in it is called.</summary>
    public static class NamespaceAnchor { }
}
