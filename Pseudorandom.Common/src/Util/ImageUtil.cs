using SkiaSharp;
using System;
using System.IO;
using System.IO.Compression;

namespace Pseudorandom.Common.Util
{
    public class ImageUtil
    {
        #region Base64 Conversions

        /// <summary>
        /// Converts an SKBitmap to a Base64-encoded string.
        /// </summary>
        internal static string BitmapToBase64(SKBitmap bitmap)
        {
            using var image = SKImage.FromBitmap(bitmap);
            // PNG is lossless, so the quality value 100 has no effect on the output.
            using var data = image.Encode(SKEncodedImageFormat.Png, 100);
            return Convert.ToBase64String(data.ToArray());
        }

        /// <summary>
        /// Converts a standard Base64-encoded string back into an SKBitmap.
        /// </summary>
        internal static SKBitmap Base64ToBitmap(string base64String)
        {
            var bytes = Convert.FromBase64String(base64String);
            using var stream = new MemoryStream(bytes);
            // SKBitmap.Decode returns null for data it cannot decode; invalid Base64 throws
            // FormatException.
            return SKBitmap.Decode(stream);
        }

        #endregion

        /// <summary>
        /// Resizes an SKBitmap to have a minimum dimension specified by width or height while maintaining the aspect ratio.
        /// </summary>
        /// <param name="originalImage">The original image.</param>
        /// <param name="minDimension">The minimum dimension for the resized image (width or height).</param>
        /// <returns>The resized image.</returns>
        public static SKBitmap ResizeToMinimumDimension(SKBitmap originalImage, int minDimension)
        {
            // Calculate scaled dimensions maintaining aspect ratio
            float scale = (float)minDimension / Math.Min(originalImage.Width, originalImage.Height);
            int newWidth = (int)(originalImage.Width * scale);
            int newHeight = (int)(originalImage.Height * scale);

            // Create a new bitmap with the scaled dimensions
            var resizedImage = new SKBitmap(newWidth, newHeight);
            using (var canvas = new SKCanvas(resizedImage))
            {
                SKRect destRect = new SKRect(0, 0, newWidth, newHeight);
                canvas.DrawBitmap(originalImage, destRect);
            }

            return resizedImage;
        }

        /// <summary>
        /// Crops an SKBitmap to a square aspect ratio, centered on the original image.
        /// The cropped image will have the size of the smaller dimension (width or height).
        /// </summary>
        /// <param name="originalImage">The original image.</param>
        /// <returns>The cropped square image.</returns>
        public static SKBitmap CropToSquare(SKBitmap originalImage)
        {
            // Determine the smaller dimension (width or height)
            int minDimension = Math.Min(originalImage.Width, originalImage.Height);

            // Calculate the top-left corner coordinates for centered cropping
            int x = (originalImage.Width - minDimension) / 2;
            int y = (originalImage.Height - minDimension) / 2;

            // Create the new bitmap with squared dimensions
            var croppedImage = new SKBitmap(minDimension, minDimension);

            // Draw the portion of the original image onto the new bitmap
            using (var canvas = new SKCanvas(croppedImage))
            {
                var sourceRect = new SKRectI(x, y, x + minDimension, y + minDimension);
                var destRect = new SKRectI(0, 0, minDimension, minDimension);
                canvas.DrawBitmap(originalImage, sourceRect, destRect);
            }

            return croppedImage;
        }

        /// <summary>
        /// Applies rounded corners to a square image with a specified corner radius percentage.
        /// </summary>
        /// <param name="sourceBitmap">The source square image.</param>
        /// <param name="cornerRadiusPercentage">The percentage of the width/height (e.g., 0.1 for 10%) to use for corner radius.</param>
        /// <returns>A new SKBitmap with rounded corners.</returns>
        /// <exception cref="ArgumentException">Thrown if the input image is not square.</exception>
        public static SKBitmap ApplyRoundedCornersToSquareImage(SKBitmap sourceBitmap, float cornerRadiusPercentage)
        {
            if (sourceBitmap.Width != sourceBitmap.Height)
            {
                throw new ArgumentException("The input bitmap must be square.");
            }
            int width = sourceBitmap.Width;

            // Calculate the corner radius based on the percentage and image width
            int cornerRadius = (int)Math.Round(width * cornerRadiusPercentage);

            // Create a new SKBitmap with the same dimensions as the source
            var roundedBitmap = new SKBitmap(width, width);

            using (var canvas = new SKCanvas(roundedBitmap))
            {
                // Define the clipping path for rounded corners
                var rect = new SKRect(0, 0, width, width);
                var roundedRectPath = new SKPath();
                roundedRectPath.AddRoundRect(rect, cornerRadius, cornerRadius);
                // Anti-aliasing is off, so the corner edges are hard-stepped rather than blended.
                canvas.ClipPath(roundedRectPath, SKClipOperation.Intersect, false);

                // Draw the original image within the clipped canvas
                canvas.DrawBitmap(sourceBitmap, rect);
            }

            return roundedBitmap;
        }

        /// <summary>
        /// Converts a Base64 byte map to an SKBitmap representing a black and white image.
        /// </summary>
        /// <param name="base64String">The Base64-encoded string using binary 1s and 0s.</param>
        /// <param name="width">The width of the resulting image.</param>
        /// <param name="height">The height of the resulting image.</param>
        /// <returns>An SKBitmap object representing the black and white image.</returns>
        internal static SKBitmap SemanticMaskBase64ToBitmap(string base64String, int width, int height)
        {
            // The payload is GZip-compressed with one byte per pixel in row-major order; only the
            // value 1 becomes white, every other byte black.
            var imageData = Decompress(Convert.FromBase64String(base64String));
            // Example: 640x480 expects exactly 307200 bytes after decompression.
            int expectedLength = width * height;

            if (imageData.Length != expectedLength)
            {
                throw new InvalidOperationException("Semantic Mask image byte array length does not match expected size.");
            }

            var bitmap = new SKBitmap(width, height);

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x;
                    var color = imageData[index] == 1 ? SKColors.White : SKColors.Black;
                    // SetPixel per pixel is slow for large masks but keeps the mapping simple.
                    bitmap.SetPixel(x, y, color);
                }
            }

            return bitmap;
        }

        /// <summary>
        /// GZip data must be complete; a truncated or non-GZip stream throws from CopyTo.
        /// </summary>
        private static byte[] Decompress(byte[] compressedData)
        {
            using var inputStream = new MemoryStream(compressedData);
            using var outputStream = new MemoryStream();
            using var decompressionStream = new GZipStream(inputStream, CompressionMode.Decompress);
            
            decompressionStream.CopyTo(outputStream);
            return outputStream.ToArray();
        }
    }
}
