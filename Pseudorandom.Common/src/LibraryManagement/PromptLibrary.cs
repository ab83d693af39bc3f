using Newtonsoft.Json;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.LibraryManagement.IO;
using System.Collections.Generic;
using System;
using System.IO;
using System.Net.WebSockets;
using Pseudorandom.Common.PromptManagement;
using SkiaSharp;
using Rhino;
using System.Linq;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Deserialized from a library JSON: scene, style and negative lists plus optional defaults
    /// naming one item in each. LibraryName and LibraryPath are set after loading.
    /// </summary>
    public class PromptLibrary
    {
        [JsonProperty("schema_version")]
        public string? SchemaVersion { get; set; }

        [JsonProperty("defaults")]
        internal Pseudorandom.Common.LibraryManagement.IO.PromptDefaults? Defaults { get; set; }

        [JsonProperty("scene")]
        public List<PromptItem> Scene { get; set; } = new List<PromptItem>();

        [JsonProperty("style")]
        public List<PromptItem> Style { get; set; } = new List<PromptItem>();

        [JsonProperty("negative")]
        public List<PromptItem> Negative { get; set; } = new List<PromptItem>();

        // Non-serialized properties for runtime use
        public string LibraryName { get; set; } = "unknown"; // Set based on filename
        /// <summary>
        /// While this is empty, the style image default resolves to null.
        /// </summary>
        public string LibraryPath { get; set; } = ""; // Full path to the library directory
        
        // Cache for style image validation results (cleared on reload)
        internal Dictionary<string, bool> StyleImageValidationResults { get; set; } = new Dictionary<string, bool>();

        /// <summary>
        /// Clears warning tracking for a specific library (used when reloading)
        /// </summary>
        /// <param name="libraryId">Library identifier to clear warnings for</param>
        public static void ClearWarningTracking(string libraryId)
        {
            // Null or empty ids are ignored. After removal, the next validation of that library
            // logs its failures at Warning level again.
            if (string.IsNullOrEmpty(libraryId)) return;
            
            lock (_warnedLibraryIdsLock)
            {
                _warnedLibraryIds.Remove(libraryId);
            }
        }

        /// <summary>
        /// Logger instance for this PromptLibrary (dynamically resolved from CentralManager)
        /// </summary>
        private readonly ILogger? _log;

        /// <summary>
        /// HashSet to track which libraries have been warned about invalid style images (thread-safe)
        /// </summary>
        private static readonly HashSet<string> _warnedLibraryIds = new HashSet<string>();

        /// <summary>
        /// Lock object for thread-safe access to warned library IDs
        /// </summary>
        private static readonly object _warnedLibraryIdsLock = new object();

        /// <summary>
        /// Default constructor that resolves logger from CentralManager
        /// </summary>
        public PromptLibrary()
        {
            // Resolve logger dynamically at library level
            _log = CentralManager.Instance?.loggerFactory?.CreateLogger<PromptLibrary>();
        }

        // Methods to resolve defaults to prompt text
        public string? GetSceneDefault()
        {
            return ResolveDefault(Defaults?.Scene, Scene, "scene");
        }

        public string? GetStyleDefault()
        {
            return ResolveDefault(Defaults?.Style, Style, "style");
        }

        public string? GetNegativeDefault()
        {
            return ResolveDefault(Defaults?.Negative, Negative, "negative");
        }

        public SKBitmap? GetStyleImageDefault()
        {
            return ResolveStyleImageDefault(Defaults?.StyleImage);
        }

        /// <summary>
        /// Resolves a default selection to prompt text with hardcoded fallback
        /// </summary>
        private string? ResolveDefault(string? defaultKey, List<PromptItem> promptList, string categoryName)
        {
            // If no default key specified, use first item in list or hardcoded fallback
            if (string.IsNullOrEmpty(defaultKey))
            {
                // Only the first item is checked. If its Prompt is null, the category falls to the
                // PromptManager default even when later items have text.
                if (promptList?.FirstOrDefault()?.Prompt != null)
                {
                    return promptList.FirstOrDefault()!.Prompt;
                }
                _log?.LogDebug("Library '{LibraryName}': No default key specified for {CategoryName} and no values available, using PromptManager default", 
                    LibraryName, categoryName);
                return GetPromptManagerDefault(categoryName);
            }

            // Look for the default key in the prompt items list
            var defaultPrompt = promptList?.FirstOrDefault(item => item.Name == defaultKey);
            if (defaultPrompt != null)
            {
                // A matching item is returned even if its Prompt is null. The fallbacks below run
                // only when no name matches.
                return defaultPrompt.Prompt;
            }

            // Fallback to first item in list or hardcoded default
            _log?.LogWarning("Library '{LibraryName}': Default key '{DefaultKey}' not found in {CategoryName} list, falling back to first available value", 
                LibraryName, defaultKey, categoryName);
            
            // Try first item in list
            if (promptList?.FirstOrDefault()?.Prompt != null)
            {
                return promptList.FirstOrDefault()!.Prompt;
            }

            // Ultimate fallback to hardcoded defaults
            _log?.LogWarning("Library '{LibraryName}': Default key '{DefaultKey}' not found in {CategoryName} list and no values available, using PromptManager default", 
                LibraryName, defaultKey, categoryName);
            // Example: defaults.scene "city" with no "city" item and an empty list gives
            // PromptManager.scenePromptDefaultFallback.
            return GetPromptManagerDefault(categoryName);
        }

        /// <summary>
        /// Resolves style image default with filesystem loading and fallback
        /// </summary>
        private SKBitmap? ResolveStyleImageDefault(string? defaultKey)
        {
            // If no default key specified, return null (no style image)
            if (string.IsNullOrEmpty(defaultKey))
            {
                // No key means no style image. The PromptManager fallback is used only when a
                // named key fails to load.
                return null;
            }

            // Try to load from filesystem
            if (string.IsNullOrEmpty(LibraryPath))
            {
                _log?.LogWarning("Library '{LibraryName}': No library path available for style image validation", LibraryName);
                return null;
            }

            // Try to load the default key filename
            var defaultImage = LoadStyleImageFile(defaultKey);
            if (defaultImage != null)
            {
                return defaultImage;
            }

            // If not found, log fallback to PromptManager default
            _log?.LogWarning("Library '{LibraryName}': Style image default not found: {DefaultKey}, falling back to PromptManager default", 
                LibraryName, defaultKey);

            // Use PromptManager default as fallback
            return GetPromptManagerStyleImageDefault();
        }

        /// <summary>
        /// Loads a style image file from the global_guidance/style_image directory
        /// </summary>
        private SKBitmap? LoadStyleImageFile(string filename)
        {
            // Example: LibraryPath "libs/a" and filename "sunset.png" give
            // libs/a/global_guidance/style_image/sunset.png.
            var styleImageDir = Path.Combine(LibraryPath, "global_guidance", "style_image");
            var imagePath = Path.Combine(styleImageDir, filename);

            // Try the exact filename first
            if (File.Exists(imagePath))
            {
                try
                {
                    // Load the raw image
                    var rawImage = SKBitmap.Decode(imagePath);
                    if (rawImage != null)
                    {
                        // Process and validate dimensions
                        var processedImage = ProcessAndValidateStyleImage(rawImage, filename);
                        
                        // Dispose the raw image
                        rawImage.Dispose();
                        
                        return processedImage;
                    }
                }
                catch (Exception)
                {
                    _log?.LogError("Library '{LibraryName}': Failed to load style image: {Filename}", LibraryName, filename);
                }
            }

            // If exact filename not found, try with common extensions
            var commonExtensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };
            // Strips any directory part as well as the extension, so only the bare name is
            // retried.
            var filenameWithoutExt = Path.GetFileNameWithoutExtension(filename);
            
            foreach (var ext in commonExtensions)
            {
                var testFilename = filenameWithoutExt + ext;
                var testPath = Path.Combine(styleImageDir, testFilename);
                
                if (File.Exists(testPath))
                {
                    try
                    {
                        // Load the raw image
                        var rawImage = SKBitmap.Decode(testPath);
                        if (rawImage != null)
                        {
                            // Process and validate dimensions
                            var processedImage = ProcessAndValidateStyleImage(rawImage, testFilename);
                            
                            // Dispose the raw image
                            rawImage.Dispose();
                            
                            return processedImage;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.LogWarning(ex, "Library '{LibraryName}': Failed to load style image: {FilenameWithExt}", LibraryName, testFilename);
                    }
                }
            }

            _log?.LogWarning("Library '{LibraryName}': Style image not found: {Filename} in {StyleImageDir}", 
                LibraryName, filename, styleImageDir);
            // Null makes ResolveStyleImageDefault try the PromptManager fallback.
            return null;
        }

        /// <summary>
        /// Process a raw style image using PromptManager.ProcessStyleImage and validate dimensions
        /// </summary>
        /// <param name="rawImage">The raw loaded image</param>
        /// <param name="filename">The filename for logging purposes</param>
        /// <returns>Processed style image, or null if processing fails or image is too small</returns>
        private SKBitmap? ProcessAndValidateStyleImage(SKBitmap rawImage, string filename)
        {
            try
            {
                // Use PromptManager's style image processing pipeline
                var processedImage = PromptManager.ProcessStyleImage(rawImage);
                
                if (processedImage != null)
                {
                    _log?.LogTrace("Library '{LibraryName}': Successfully processed style image: {Filename} ({Width}x{Height})", 
                        LibraryName, filename, processedImage.Width, processedImage.Height);
                }
                else
                {
                    _log?.LogError("Library '{LibraryName}': Failed to process style image: {Filename} - processing returned null", 
                        LibraryName, filename);
                }
                
                return processedImage;
            }
            catch (ArgumentException argEx) when (argEx.Message.Contains("minimum dimension"))
            {
                // Specific handling for dimension validation failures - less alarming log level
                _log?.LogTrace("Library '{LibraryName}': Style image '{Filename}' is too small - {ErrorMessage}", 
                    LibraryName, filename, argEx.Message);
                return null;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Library '{LibraryName}': Failed to process style image: {Filename} - {ErrorMessage}", 
                    LibraryName, filename, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Validates all style images in the library and caches the results
        /// </summary>
        /// <param name="libraryIdForWarnings">Library identifier for clean warnings, or null for validation-only</param>
        public Dictionary<string, bool> ValidateAllStyleImages(string? libraryIdForWarnings = null)
        {
            var stopwatch = Stopwatch.StartNew();
            var results = new Dictionary<string, bool>();
            var styleImageDir = Path.Combine(LibraryPath, "global_guidance", "style_image");
            
            _log?.LogTrace("Library '{LibraryName}': Starting style image validation for directory: {StyleImageDir}", 
                LibraryName, styleImageDir);
            
            if (!Directory.Exists(styleImageDir))
            {
                _log?.LogDebug("Library '{LibraryName}': No style_image directory found at {StyleImageDir}", 
                    LibraryName, styleImageDir);
                stopwatch.Stop();
                _log?.LogTrace("Library '{LibraryName}': Style image validation completed in {ElapsedMs}ms - 0 images found", 
                    LibraryName, stopwatch.ElapsedMilliseconds);
                // Returns before the cache is assigned, so StyleImageValidationResults keeps
                // whatever it held before.
                return results;
            }

            // Top-level files only. The extension set is case-insensitive, so "A.PNG" is included.
            var imageFiles = Directory.GetFiles(styleImageDir)
                .Where(file => Constants.AllowedImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant()))
                .ToList();

            _log?.LogTrace("Library '{LibraryName}': Found {ImageCount} style image files to validate", 
                LibraryName, imageFiles.Count);

            foreach (var imagePath in imageFiles)
            {
                var filename = Path.GetFileName(imagePath);
                var isValid = ValidateStyleImageDimensions(imagePath, filename);
                // Keys are bare file names. Only one directory is scanned, so they cannot collide.
                results[filename] = isValid;
            }

            stopwatch.Stop();
            var validCount = results.Values.Count(v => v);
            var invalidCount = results.Count - validCount;
            
            // Cache results for LibraryDialog access
            StyleImageValidationResults = results;
            
            _log?.LogTrace("Library '{LibraryName}': Style image validation completed in {ElapsedMs}ms - {ValidCount}/{TotalCount} images valid ({InvalidCount} invalid)", 
                LibraryName, stopwatch.ElapsedMilliseconds, validCount, results.Count, invalidCount);

            // Handle warnings based on whether this is a full validation with library ID
            if (invalidCount > 0 && !string.IsNullOrEmpty(libraryIdForWarnings))
            {
                var failedFiles = results.Where(kvp => !kvp.Value).Select(kvp => kvp.Key).ToList();
                
                // Session-only warning tracking
                lock (_warnedLibraryIdsLock)
                {
                    if (!_warnedLibraryIds.Contains(libraryIdForWarnings))
                    {
                        _warnedLibraryIds.Add(libraryIdForWarnings);
                        
                        _log?.LogWarning("Library '{LibraryName}': {InvalidCount} style images failed validation: {InvalidFiles}", 
                            libraryIdForWarnings, invalidCount, string.Join(", ", failedFiles));
                    }
                    else
                    {
                        // Library already warned - use debug logging instead of skipping validation
                        _log?.LogDebug("Library '{LibraryName}': {InvalidCount} style images failed validation: {InvalidFiles} (already warned)", 
                            libraryIdForWarnings, invalidCount, string.Join(", ", failedFiles));
                    }
                }
            }
            else if (invalidCount > 0)
            {
                // Validation-only mode: no library ID for warning tracking, just cache results
                var failedFiles = results.Where(kvp => !kvp.Value).Select(kvp => kvp.Key).ToList();
                
                _log?.LogDebug("Library '{LibraryName}': {InvalidCount} style images failed validation: {InvalidFiles} (validation-only, no warnings)", 
                    LibraryName, invalidCount, string.Join(", ", failedFiles));
            }

            return results;
        }

        /// <summary>
        /// Validates dimensions of a single style image
        /// </summary>
        private bool ValidateStyleImageDimensions(string imagePath, string filename)
        {
            try
            {
                // Reads only the header for width and height, without decoding pixels. Empty info
                // means the format could not be read.
                var info = SKBitmap.DecodeBounds(imagePath);
                if (info.IsEmpty)
                {
                    _log?.LogError("Library '{LibraryName}': Style image '{Filename}' - failed to decode image bounds", 
                        LibraryName, filename);
                    return false;
                }

                var minDim = PromptManager.MinimumStyleImageDimension;
                
                // The shorter side decides. With a minimum of 512, a 1024x300 image fails because
                // 300 < 512.
                if (Math.Min(info.Width, info.Height) < minDim)
                {
                    _log?.LogTrace("Library '{LibraryName}': Style image '{Filename}' is too small - {Width}x{Height} (minimum: {MinimumDimension}px)", 
                        LibraryName, filename, info.Width, info.Height, minDim);
                    return false;
                }

                _log?.LogTrace("Library '{LibraryName}': Style image '{Filename}' dimensions validated - {Width}x{Height}", 
                    LibraryName, filename, info.Width, info.Height);
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Library '{LibraryName}': Failed to validate style image dimensions: {Filename} - {ErrorMessage}", 
                    LibraryName, filename, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Gets hardcoded default for a category - delegates to PromptManager
        /// </summary>
        private string GetPromptManagerDefault(string categoryName)
        {
            // Case-insensitive. An unknown category such as "lighting" yields "No lighting prompts
            // available".
            switch (categoryName.ToLowerInvariant())
            {
                case "scene":
                    return PromptManager.scenePromptDefaultFallback;
                case "style":
                    return PromptManager.stylePromptDefaultFallback;
                case "negative":
                    return PromptManager.negativePromptDefaultFallback;
                default:
                    return $"No {categoryName} prompts available";
            }
        }

        /// <summary>
        /// Gets PromptManager default style image - delegates to PromptManager
        /// </summary>
        private SKBitmap? GetPromptManagerStyleImageDefault()
        {
            // Delegate to PromptManager's hardcoded style image fallback
            return PromptManager.LoadStyleImageDefaultFallback();
        }
    }
}
