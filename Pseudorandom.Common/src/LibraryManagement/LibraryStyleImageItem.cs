using System;
using SkiaSharp;
using Pseudorandom.Common.LibraryManagement;
using Newtonsoft.Json;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Represents a style image with metadata and lazy-loaded SKBitmap
    /// </summary>
    public class LibraryStyleImageItem
    {
        /// <summary>
        /// Image and loaded state are tracked apart so that a loader returning null still counts as
        /// loaded.
        /// </summary>
        private SKBitmap? _image;
        private bool _isLoaded;

        public string? Id { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public bool IsDefault { get; set; }
        public string? LibraryId { get; set; }
        public string? LibraryName { get; set; } // For UI dropdown display

        /// <summary>
        /// Indicates whether the image has been loaded
        /// </summary>
        public bool IsLoaded => _isLoaded;

        /// <summary>
        /// The loaded SKBitmap, or null if it has not been loaded yet
        /// </summary>
        public SKBitmap? Image => _image;

        /// <summary>
        /// Loads the image using the provided loader function
        /// </summary>
        /// <param name="loader">Function that takes the image Id and returns an SKBitmap</param>
        /// <returns>The loaded SKBitmap</returns>
        public SKBitmap? LoadImage(Func<string, SKBitmap?> loader)
        {
            // The loader runs at most once until DisposeImage resets the flag. A null result is
            // cached too, so a failed load is not retried.
            if (!_isLoaded)
            {
                // Id is passed as-is and may be null; the loader must accept that.
                _image = loader(Id);
                _isLoaded = true;
            }
            return _image;
        }

        /// <summary>
        /// Releases the loaded image and resets the loaded state
        /// </summary>
        public void DisposeImage()
        {
            // The flag is reset only when a bitmap was held, so after a null load the item stays
            // loaded and the loader is not called again.
            if (_image != null)
            {
                _image.Dispose();
                _image = null;
                _isLoaded = false;
            }
        }
    }
}
