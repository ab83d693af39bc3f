/*
 * Unit tests of two capture helpers: NumSharpUtil building a boolean mask of the pixels matching
 * one colour, and Base.ResizeToDimension fitting a bitmap to a target size.
 */
using System.Drawing;
using NumSharp;
using Pseudorandom.Capture.Win;
using SkiaSharp;
using Xunit;

namespace Pseudorandom.Tests
{
    public class CaptureRulesTests
    {
        [Fact]
        public void MaskMatchesRedGreenBlueExactlyAndIgnoresAlpha()
        {
            var bitmap = new SKBitmap(new SKImageInfo(3, 2, SKColorType.Rgba8888, SKAlphaType.Unpremul));
            bitmap.Erase(new SKColor(10, 20, 30, 255));
            bitmap.SetPixel(0, 0, new SKColor(200, 100, 50, 255));
            // Alpha 128 must still match, while the pixel at (1,1) differs by one in blue and must
            // not.
            bitmap.SetPixel(2, 1, new SKColor(200, 100, 50, 128));
            bitmap.SetPixel(1, 1, new SKColor(200, 100, 51, 255));

            NDArray mask = NumSharpUtil.CalculateMask(NumSharpUtil.ConvertBitmapToNdArray(bitmap), Color.FromArgb(200, 100, 50));

            // The mask shape is rows by columns, height 2 by width 3, so pixel (2,1) is mask index
            // (1,2).
            Assert.Equal(new long[] { 2, 3 }, mask.shape);
            Assert.Equal(2, NumSharpUtil.ColorSum(mask));
            Assert.True(mask.GetBoolean(0, 0) && mask.GetBoolean(1, 2) && !mask.GetBoolean(1, 1));
        }

        [Theory]
        [InlineData(1000, 600, 512, 832, 512)]
        [InlineData(600, 1000, 512, 512, 832)]
        [InlineData(1365, 768, 1024, 1792, 1024)]
        public void ResizeScalesTheShorterSideThenCropsToMultiplesOf64(int width, int height, int dimension, int expectedWidth, int expectedHeight)
        {
            var resized = Base.ResizeToDimension(new SKBitmap(width, height), dimension);
            Assert.Equal((expectedWidth, expectedHeight), (resized.Width, resized.Height));
        }
    }
}
