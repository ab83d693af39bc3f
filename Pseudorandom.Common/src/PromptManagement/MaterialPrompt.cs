using Pseudorandom.Common.Util;

using SkiaSharp;

using System;
using System.Drawing;

namespace Pseudorandom.Common.PromptManagement
{
    /// <summary>
    /// Represents a material prompt in which a material can be described by means of text (= textPrompt) and optionally also by means of an image (= imagePrompt).
    /// Material prompts are typically used to generate material prototypes from them.
    /// The order of material prompts is deterministic, meaning that the prompts always occur in the same order and an individual prompt may always be refererred to by its index.
    /// Material prompts are managed by a MaterialPromptRepository instance.
    /// </summary>
    public class MaterialPrompt : BaseManaged
    {
        /// <summary>
        /// The text prompt describing the material, or null if no text prompt is available.
        /// </summary>
        private string _textPrompt;

        /// <summary>
        /// The image prompt (= reference image) depictung the material, or null if no image prompt is available.
        /// </summary>
        private SKBitmap _imagePrompt;

        /// <summary>
        /// The index of this prompt in the prompt repository. The prompt index is used to uniquely identify the prompt, and to determine the color assigned to the prompt.
        /// </summary>
        private int _promptIndex;

        /// <summary>
        /// Flag indicating whether this instance is registered with a MaterialPromptRepository.
        /// </summary>
        private bool _isRegistered;

        /// <summary>
        /// Gets or sets the text prompt describing the material, or null if no text prompt is available.
        /// </summary>
        public string TextPrompt
        {
            get { return _textPrompt; }
            set
            {
                _textPrompt = value;
                // Only an exactly empty string is normalised to null; whitespace-only text is kept
                // as it is, so callers must not assume TextPrompt is null whenever it is blank.
                if (_textPrompt == string.Empty)
                {
                    _textPrompt = null;
                }
                OnPropertyChanged(nameof(TextPrompt));
            }
        }

        /// <summary>
        /// Gets or sets the image prompt (= reference image) depicting the material, or null if no image prompt is available.
        /// Image prompts are processed in the setter to ensure that they meet the prerequisites (e.g., minimum size) and may be re-used in the future.
        /// </summary>
        public SKBitmap ImagePrompt
        {
            get { return _imagePrompt; }
            set
            {
                if (value == null)
                {
                    _imagePrompt = null;
                    OnPropertyChanged(nameof(ImagePrompt));
                    return;
                }

                // The processed bitmap is stored, never the caller's bitmap, so the stored image
                // is always a square whose sides are derived from a 256-pixel minimum dimension.
                var processedImage = ProcessImagePrompt(value);
                // ProcessImagePrompt turns every failure into null; the exception then leaves the
                // image the prompt already holds.
                if (processedImage == null)
                {
                    // The message names only the size rule, but any processing failure ends up
                    // here.
                    throw new ArgumentException("Failed to process image prompt - minimum dimension must be at least 256 pixels");
                }

                _imagePrompt = processedImage;
                OnPropertyChanged(nameof(ImagePrompt));
            }
        }

        /// <summary>
        /// This utility method processes an image prompt to ensure it meets contraints like minimum size and can be used in the material prompt repository.
        /// Processing includes resizing if necessary and cropping to square format.
        /// </summary>
        /// <param name="rawImage">Raw input image that should be used as image prompt</param>
        /// <returns>Processed image ready to be used as prompt image, adhering to the required constraints. Will be null if the input image was null, or the image could not be processed for any reason.</returns>
        public static SKBitmap ProcessImagePrompt(SKBitmap rawImage)
        {
            if (rawImage == null || rawImage.IsNull)
            {
                return null;
            }

            try
            {
                // Example: a 300 x 200 image has a minimum dimension of 200 and is rejected, while
                // 512 x 300 passes.
                var minDimen = System.Math.Min(rawImage.Width, rawImage.Height);
                if (minDimen < 256)
                {
                    throw new ArgumentException($"The minimum dimension of the image must be at least 256 pixels, but was {minDimen}px");
                }

                // This scales the image so its shorter side relates to 256 before cropping; the
                // intermediate bitmap is disposed once the square crop exists.
                var resizedImage = ImageUtil.ResizeToMinimumDimension(rawImage, 256);
                var squaredImage = ImageUtil.CropToSquare(resizedImage);
                // The intermediate bitmap is only disposed on success; if CropToSquare throws, the
                // catch below returns null without disposing it.
                resizedImage.Dispose();

                return squaredImage;
            }
            catch (Exception)
            {
                // Adding logging for this does not make sense here, since image processing could unexpectedly fail for a lot of reasons
                return null;
            }
        }

        /// <summary>
        /// Gets the prompt index of this material prompt in the repository.
        /// Meaningful - but irrelevant in the context of this model - since the order of prompts in a repository is deterministic.
        /// </summary>
        public int PromptIndex
        {
            get { return _promptIndex; }
        }

        /// <summary>
        /// Gets a boolean flag indicating whether this instance is registered with a MaterialPromptRepository (= true) or is a tentative instance that is being edited/verified/tested (= false).
        /// </summary>
        public bool IsRegistered
        {
            get { return _isRegistered; }
        }

        /// <summary>
        /// Gets the System.Drawing.Color assigned to this material prompt based on its prompt index.
        /// No need for setting, since palette of colors is fixed.
        /// </summary>
        public Color Color
        {
            get
            {
                // The colour depends only on the index, so prompts with equal indices always share
                // a colour.
                return MaterialColorUtil.GetColorByIndex(_promptIndex);
            }
        }

        /// <summary>
        /// Static factory method to create a tentative MaterialPrompt instance with an unregistered index.
        /// Meant for creating prompts that are not yet fully defined.
        /// </summary>
        /// <param name="textPrompt">The text prompt describing the material, or null</param>
        /// <param name="promptIndex">The prompt index in the repository (or at a future repository position if registered later)</param>
        /// <param name="imagePrompt">The image prompt depicting the material, or null (!), may be processed with method ProcessImagePrompt before being assigned here</param>
        /// <returns>A new tentative MaterialPrompt instance</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when the provided index is outside the valid range</exception>
        public static MaterialPrompt CreateTentative(string textPrompt, int promptIndex, SKBitmap imagePrompt = null)
        {
            // The index range is checked against the colour palette, as each prompt needs exactly
            // one colour; the message states the valid upper bound as 11.
            if (!MaterialColorUtil.IsValidColorIndex(promptIndex))
            {
                throw new ArgumentOutOfRangeException(nameof(promptIndex), $"PromptIndex must be between 0 and {MaterialColorUtil.MaxColorCount - 1}, but was {promptIndex}");
            }

            return new MaterialPrompt(textPrompt, promptIndex, imagePrompt, false);
        }

        /// <summary>
        /// Updated clone method to create a copy of this MaterialPrompt instance.
        /// Important for in-place editing and validation of prompts without affecting the original instance.
        /// Used to create tentative copies for editing purposes, after which the original instance can be updated.
        /// </summary>
        public MaterialPrompt CreateTentativeCopy()
        {
            // Create a copy of the image prompt if it exists
            SKBitmap imageCopy = null;
            // The bitmap is redrawn onto a new canvas so the copy and the original never share
            // pixel memory and disposing one cannot affect the other.
            if (_imagePrompt != null)
            {
                // The copy is created as non-opaque so that any transparency in the source is
                // preserved when drawn.
                imageCopy = new SKBitmap(_imagePrompt.Width, _imagePrompt.Height, isOpaque: false);
                using (var canvas = new SKCanvas(imageCopy))
                {
                    canvas.DrawBitmap(_imagePrompt,
                        new SKRect(0, 0, _imagePrompt.Width, _imagePrompt.Height));
                }
            }

            // A copy is always unregistered, even when made from a registered prompt; it is passed
            // straight to the constructor, so the already processed image is not processed again.
            return new MaterialPrompt(_textPrompt, _promptIndex, imageCopy, false);
        }

        /// <summary>
        /// Standard constructor for the MaterialPrompt class.
        /// Only this repository is allowed to create instances that are registered with it.
        /// </summary>
        /// <param name="textPrompt">The text prompt describing the material, or null</param>
        /// <param name="promptIndex">The prompt index in the repository (or at a future repository position if registered later)</param>
        /// <param name="imagePrompt">The image prompt depicting the material, or null (!), may be processed with method ProcessImagePrompt before being assigned here</param>
        /// <param name="isRegistered">Flag indicating whether this instance should be registered with the repository (true for repository instances, false for external edit instances)</param>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when the provided index is outside the valid range</exception>
        internal MaterialPrompt(string textPrompt, int promptIndex, SKBitmap imagePrompt = null, bool isRegistered = true)
        {
            if (!MaterialColorUtil.IsValidColorIndex(promptIndex))
            {
                throw new ArgumentOutOfRangeException(nameof(promptIndex), $"PromptIndex must be between 0 and {MaterialColorUtil.MaxColorCount - 1}, but was {promptIndex}");
            }

            this._textPrompt = textPrompt;
            // The constructor stores the given bitmap as it is, bypassing ProcessImagePrompt, so
            // callers must process the image beforehand if the size and square rules should hold.
            this._imagePrompt = imagePrompt;
            this._promptIndex = promptIndex;
            this._isRegistered = isRegistered;
        }

        /// <summary>
        /// Utility function that provides a display name for this material prompt, based on its properties.
        /// Used for displaying the prompt in lists or similar UI elements.
        /// </summary>
        /// <returns>A calculated display name string that represents this material prompt.</returns>
        public string GetPromptDisplayName()
        {
            int maxNameLength = 16;
            // The prefix is one-based and zero-padded to two digits, e.g. index 0 gives "[01] "
            // and index 11 gives "[12] ".
            string prefix = $"[{this._promptIndex + 1:D2}] ";

            // Whitespace-only text counts as no prompt here, although the TextPrompt setter only
            // turns an exactly empty string into null.
            if (TextPrompt == null || string.IsNullOrWhiteSpace(TextPrompt))
            {
                return prefix + "-no prompt-";
            }

            var trimmedPrompt = TextPrompt.Trim();
            // Up to 12 characters (16 - 4) are shown unchanged, so display names never exceed 12
            // characters after the prefix.
            if (trimmedPrompt.Length <= maxNameLength - 4)
            {
                return prefix + trimmedPrompt;
            }
            else
            {
                // Worked example with maxNameLength 16: a trimmed prompt of 13 or more characters
                // keeps its first 9 characters plus "...", giving 12 characters after the prefix,
                // the same as the longest untruncated name.
                return prefix + trimmedPrompt.Substring(0, (maxNameLength - 7)) + "...";
            }
        }
    }
}
