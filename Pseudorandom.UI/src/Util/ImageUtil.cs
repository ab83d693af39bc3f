/*
 * Converts images between SkiaSharp, System.Drawing and Eto.Drawing, mostly by encoding to PNG in
 * a memory stream and decoding that stream in the target library. It also scales a Skia bitmap so
 * its shorter side reaches a target length, centre-crops one to a square, and turns a
 * System.Drawing bitmap into a resized icon.
 */
using SkiaSharp;
using Eto.Drawing;
using System;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Pseudorandom.UI.Util;

internal class ImageUtil
{
    public static Image SkBitmapToEtoImage(SKBitmap skBitmap)
    {
        // Encode the SKBitmap as a PNG in a stream
        using (var image = SKImage.FromBitmap(skBitmap))
        using (var skData = image.Encode(SKEncodedImageFormat.Png, 100))
        using (var stream = new MemoryStream())
        {
            skData.SaveTo(stream);
            // Writing leaves the stream at its end, so it must be rewound; otherwise the Eto
            // bitmap would read no data.
            stream.Position = 0; // Reset stream position to the beginning

            // Create an Eto.Drawing.Bitmap from the stream
            return new Eto.Drawing.Bitmap(stream);
        }
    }

    public static Image SkImageToEtoImage(SKImage skImage)
    {
        // The intermediate bitmap can be disposed because the result is decoded from PNG bytes
        // rather than built on this bitmap.
        using (var skBitmap = SKBitmap.FromImage(skImage))
            return SkBitmapToEtoImage(skBitmap);
    }

    public static Image SysdrawBitmapToEtoImage(System.Drawing.Bitmap bitmap)
    {
        using (var stream = new MemoryStream())
        {
            // The round trip through PNG bytes is what carries the pixels from System.Drawing into
            // Eto.
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Position = 0;

            return new Eto.Drawing.Bitmap(stream);
        }
    }

    public static Icon LoadAndResizeIcon(System.Drawing.Bitmap original, int width, int height)
    {

        using (var memoryStream = new MemoryStream())
        {
            // Save the bitmap to the memory stream as PNG
            original.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Png);
            // Rewinds for the same reason as the other converters: Eto must decode from the first
            // byte.
            memoryStream.Seek(0, SeekOrigin.Begin);

            // Create an Eto Bitmap from the memory stream
            var bitmap = new Eto.Drawing.Bitmap(memoryStream);

            // Scale the bitmap
            return bitmap.WithSize(width, height);
        }
    }

    public static SKBitmap BitmapToSKBitmap(System.Drawing.Bitmap bitmap)
    {
        using (var stream = new MemoryStream())
        {
            bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
            stream.Seek(0, SeekOrigin.Begin);
            return SKBitmap.Decode(stream);
        }
    }

    public static SKBitmap ResizeToMinimumDimension(SKBitmap originalImage, int minDimension)
    {
        // Scaling makes the shorter side equal minDimension while keeping the aspect ratio. For
        // example, 800x600 with 300 gives a factor of 0.5 and a 400x300 result. Images can shrink
        // or grow, and the int casts truncate fractional sizes.
        float scaleFactor = (float)minDimension / Math.Min(originalImage.Width, originalImage.Height);

        int newWidth = (int)(originalImage.Width * scaleFactor);
        int newHeight = (int)(originalImage.Height * scaleFactor);

        var resizedImage = new SKBitmap(newWidth, newHeight, false);

        using (var canvas = new SKCanvas(resizedImage))
        {
            var rect = new SKRect(0, 0, newWidth, newHeight);

            // With a null paint, the whole source is stretched into the destination rectangle.
            canvas.DrawBitmap(originalImage, rect, null);
        }

        return resizedImage;
    }

    public static SKBitmap CropToSquare(SKBitmap originalImage)
    {
        // The square's side is the shorter dimension, centred along the longer one. For example,
        // 800x600 gives side 600 with offsets 100 and 0, keeping source columns 100 to 700. With
        // an odd difference such as 801x600, the offset rounds down to 100, so the extra column is
        // dropped on the right.
        int newSize = Math.Min(originalImage.Width, originalImage.Height);

        int xOffset = (originalImage.Width - newSize) / 2;
        int yOffset = (originalImage.Height - newSize) / 2;

        var croppedImage = new SKBitmap(newSize, newSize, false);

        using (var canvas = new SKCanvas(croppedImage))
        {
            var srcRect = new SKRectI(xOffset, yOffset, xOffset + newSize, yOffset + newSize);
            var destRect = new SKRectI(0, 0, newSize, newSize);

            canvas.DrawBitmap(originalImage, srcRect, destRect);
        }

        return croppedImage;
    }

    public static System.Drawing.Icon ConvertBitmapToIcon(System.Drawing.Bitmap bitmap, int width, int height)
    {
        var resizedBitmap = new System.Drawing.Bitmap(width, height);
        using (var graphics = System.Drawing.Graphics.FromImage(resizedBitmap))
        {
            // Bicubic interpolation smooths the rescale to width by height.
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(bitmap, 0, 0, width, height);
        }

        // GetHicon creates a native icon handle, which FromHandle then wraps as an Icon.
        var hIcon = resizedBitmap.GetHicon();
        return System.Drawing.Icon.FromHandle(hIcon);
    }

}
