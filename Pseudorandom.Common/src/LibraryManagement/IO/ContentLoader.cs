/*
 * Loads a library that is already on disk into memory. LoadLibraryContentData does the work in
 * order. First it gathers the top-level workflow JSON files into a map from name to text. Next it
 * loads and normalizes the prompt library from the global guidance folder and has it validate its
 * style images. Last it builds style image items from the global guidance style image folder,
 * leaving out images that validation marked invalid. Read and parse failures on single files are
 * logged and skipped, so one bad file does not stop the rest from loading.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Pseudorandom.Common.Util;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    public static class ContentLoader
    {
        /// <summary>
        /// Searches only the library folder itself, not subfolders, and drops the manifest
        /// LIBRARY.json in any letter case. JSON kept in the guidance subfolders is therefore never
        /// taken as a workflow.
        /// </summary>
        public static List<string> GetLibraryWorkflowPaths(string libraryLocalPath)
        {
            return FilesysUtil.GetFiles(
                libraryLocalPath,
                $"*.json",
                System.IO.SearchOption.TopDirectoryOnly
            ).Where(path => !string.Equals(Path.GetFileName(path), "LIBRARY.json", System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        }

        /// <summary>
        /// The expected location is the library folder, then the GlobalGuidanceKey folder, then a
        /// file named PromptLibraryKey plus .json. A null result tells LoadLibraryContentData to
        /// skip prompt loading.
        /// </summary>
        public static string GetPromptLibraryPath(string libraryLocalPath)
        {
            string promptLibraryPath = Path.Combine(libraryLocalPath, Constants.GlobalGuidanceKey, Constants.PromptLibraryKey + ".json");
            return File.Exists(promptLibraryPath) ? promptLibraryPath : null;
        }
        
        /// <summary>
        /// Never returns null. A missing file, JSON that deserializes to null, or any read or parse
        /// exception each yields a new empty PromptLibrary after a log entry. On success, absent
        /// lists and defaults are replaced with empty objects, so ValidatePromptLibrary can call
        /// Any and Count without null checks.
        /// </summary>
        public static PromptLibrary LoadPromptLibraryFromJsonFile(string filePath, ILogger logger = null)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                logger?.LogWarning("Prompt library file not found: {FilePath}", filePath);
                return new PromptLibrary(); // Return empty instance
            }

            try
            {
                var fileContent = File.ReadAllText(filePath);
                var promptLibrary = JsonConvert.DeserializeObject<PromptLibrary>(fileContent);
                
                if (promptLibrary == null)
                {
                    logger?.LogWarning("Failed to deserialize prompt library from: {FilePath}", filePath);
                    return new PromptLibrary(); // Return empty instance
                }

                // Ensure all prompt arrays are properly initialized
                promptLibrary.Scene = promptLibrary.Scene ?? new List<PromptItem>();
                promptLibrary.Style = promptLibrary.Style ?? new List<PromptItem>();
                promptLibrary.Negative = promptLibrary.Negative ?? new List<PromptItem>();
                promptLibrary.Defaults = promptLibrary.Defaults ?? new PromptDefaults();

                // Set library path from the directory (go up two levels from file path)
                var libraryPath = Path.GetDirectoryName(Path.GetDirectoryName(filePath));
                // For a file at libs/my-lib/guidance/prompts.json, the two GetDirectoryName calls
                // give libs/my-lib/guidance and then libs/my-lib, so LibraryName becomes my-lib.
                // This matches the layout GetPromptLibraryPath builds.
                var libraryName = Path.GetFileName(libraryPath) ?? "unknown";
                promptLibrary.LibraryName = libraryName;
                promptLibrary.LibraryPath = libraryPath ?? "";

                // Validate default keys exist in their respective prompt lists
                ValidatePromptLibrary(promptLibrary, libraryName, logger);

                return promptLibrary;
            }
            catch (System.Exception ex)
            {
                logger?.LogError(ex, "Failed to load prompt library from: {FilePath}", filePath);
                return new PromptLibrary(); // Return empty instance
            }
        }

        /// <summary>
        /// Keeps a file only if its extension, as Path.GetExtension returns it with the leading
        /// dot, is in AllowedImageExtensions. A folder that fails IsValidDirectory gives an empty
        /// list.
        /// </summary>
        public static List<string> GetGlobalGuidanceStyleImagePaths(string libraryLocalPath)
        {
            var StyleImageDir = Path.Combine(libraryLocalPath, Constants.GlobalGuidanceKey, Constants.StyleImageKey);
            if (!FilesysUtil.IsValidDirectory(StyleImageDir))
                return new List<string>();

            return FilesysUtil.GetFiles(
                StyleImageDir,
                "*",
                System.IO.SearchOption.TopDirectoryOnly
            ).Where(path => Constants.AllowedImageExtensions.Contains(Path.GetExtension(path))).ToList();
        }

        /// <summary>
        /// Same pattern for the regional guidance folder: top-level JSON files only, or an empty
        /// list when the folder fails IsValidDirectory.
        /// </summary>
        public static List<string> GetRegionalGuidanceJsonPaths(string libraryLocalPath)
        {
            var regionalGuidanceDir = Path.Combine(libraryLocalPath, Constants.RegionalGuidanceKey);
            if (!FilesysUtil.IsValidDirectory(regionalGuidanceDir))
                return new List<string>();

            return FilesysUtil.GetFiles(
                regionalGuidanceDir,
                $"*.json",
                System.IO.SearchOption.TopDirectoryOnly
            );
        }

        /// <summary>
        /// Uses the same two allow lists the GitHub download uses to decide which files to fetch.
        /// </summary>
        public static bool IsFileExtensionAllowed(string extension)
        {
            return Constants.AllowedJsonExtensions.Contains(extension) ||
                   Constants.AllowedImageExtensions.Contains(extension);
        }

        // Shared logic to build LibraryContentData from a local library directory
        internal static LibraryContentData LoadLibraryContentData(string libraryLocalPath, ILogger logger = null, string libraryIdForWarnings = null)
        {
            // Order matters here: the style image items read validation results that are stored on
            // the prompt library, so the prompt library is loaded first. libraryIdForWarnings is
            // used only by ValidateAllStyleImages.
            var contentData = new LibraryContentData();
            var workflowJsonPaths = ContentLoader.GetLibraryWorkflowPaths(libraryLocalPath);
            foreach (var jsonPath in workflowJsonPaths)
            {
                try
                {
                    var jsonContent = FilesysUtil.SafeReadAllText(jsonPath);
                    if (!string.IsNullOrEmpty(jsonContent))
                    {
                        var workflowName = Path.GetFileNameWithoutExtension(jsonPath);
                        // The key is the file name without its extension, so Portrait.json is
                        // stored under Portrait. Empty or unreadable files are not stored, and a
                        // failure on one file does not stop the loop.
                        contentData.WorkflowJsons[workflowName] = jsonContent;
                    }
                }
                catch (System.Exception ex)
                {
                    logger?.LogWarning(ex, "Failed to load workflow JSON: {FilePath}", jsonPath);
                }
            }

            // When no prompt library file exists, PromptLibrary keeps the value LibraryContentData
            // starts with. CreateStyleImageItems tolerates a null prompt library because it reads
            // through null-conditionals.
            var promptLibraryPath = ContentLoader.GetPromptLibraryPath(libraryLocalPath);
            if (promptLibraryPath != null)
            {
                contentData.PromptLibrary = ContentLoader.LoadPromptLibraryFromJsonFile(promptLibraryPath, logger) ?? new PromptLibrary();
                if (contentData.PromptLibrary != null && !string.IsNullOrEmpty(contentData.PromptLibrary.LibraryPath))
                {
                    // Validate all style images in the library and mark invalid ones in the prompt library
                    logger?.LogTrace("Starting style image validation for library: {LibraryName}", contentData.PromptLibrary.LibraryName);
                    contentData.PromptLibrary.ValidateAllStyleImages(libraryIdForWarnings);
                    logger?.LogTrace("Style image validation completed for library: {LibraryName}", contentData.PromptLibrary.LibraryName);
                }
            }

            var styleImagePaths = ContentLoader.GetGlobalGuidanceStyleImagePaths(libraryLocalPath);
            // This runs after the style image validation so that StyleImageValidationResults can
            // exclude images. Id and name are passed as null, so every item gets LibraryId unknown
            // and LibraryName Unknown Library.
            contentData.StyleImageItems = CreateStyleImageItems(styleImagePaths, contentData.PromptLibrary, null, null, logger);

            return contentData;
        }

        /// <summary>
        /// Only logs and never changes the library. A default key that names no item in its list
        /// produces a warning that lists the available names, and an empty list produces a trace
        /// message. It depends on the list normalization done by LoadPromptLibraryFromJsonFile.
        /// </summary>
        private static void ValidatePromptLibrary(PromptLibrary promptLibrary, string libraryName, ILogger logger)
        {
            if (promptLibrary?.Defaults == null)
            {
                logger?.LogWarning("Library '{LibraryName}': Prompt library missing defaults section", libraryName);
                return;
            }

            // Validate scene default
            if (!string.IsNullOrEmpty(promptLibrary.Defaults.Scene))
            {
                // Matching uses ordinal, case-sensitive equality, so a default of forest does not
                // match an item named Forest and triggers the warning. A null or empty default
                // skips this check.
                var sceneExists = promptLibrary.Scene.Any(item => item.Name == promptLibrary.Defaults.Scene);
                if (!sceneExists)
                {
                    logger?.LogWarning("Library '{LibraryName}': Scene default key '{SceneKey}' not found in scene list. Available keys: {AvailableKeys}",
                        libraryName, promptLibrary.Defaults.Scene, 
                        string.Join(", ", promptLibrary.Scene.Select(item => item.Name)));
                }
            }

            // Validate style default
            if (!string.IsNullOrEmpty(promptLibrary.Defaults.Style))
            {
                var styleExists = promptLibrary.Style.Any(item => item.Name == promptLibrary.Defaults.Style);
                if (!styleExists)
                {
                    logger?.LogWarning("Library '{LibraryName}': Style default key '{StyleKey}' not found in style list. Available keys: {AvailableKeys}",
                        libraryName, promptLibrary.Defaults.Style,
                        string.Join(", ", promptLibrary.Style.Select(item => item.Name)));
                }
            }

            // Validate negative default
            if (!string.IsNullOrEmpty(promptLibrary.Defaults.Negative))
            {
                var negativeExists = promptLibrary.Negative.Any(item => item.Name == promptLibrary.Defaults.Negative);
                if (!negativeExists)
                {
                    logger?.LogWarning("Library '{LibraryName}': Negative default key '{NegativeKey}' not found in negative list. Available keys: {AvailableKeys}",
                        libraryName, promptLibrary.Defaults.Negative,
                        string.Join(", ", promptLibrary.Negative.Select(item => item.Name)));
                }
            }

            // Log summary of loaded prompts
            if (promptLibrary.Scene.Count == 0)
            {
                logger?.LogTrace("Library '{LibraryName}': Scene list is empty", libraryName);
            }

            if (promptLibrary.Style.Count == 0)
            {
                logger?.LogTrace("Library '{LibraryName}': Style list is empty", libraryName);
            }

            if (promptLibrary.Negative.Count == 0)
            {
                logger?.LogTrace("Library '{LibraryName}': Negative list is empty", libraryName);
            }
        }


        /// <summary>
        /// Reads a flat JSON object of string keys to string values. It returns null when the file
        /// is empty, cannot be read or parsed, or holds JSON null.
        /// </summary>
        private static Dictionary<string, string> LoadPromptsFromJsonFile(string filePath, ILogger logger = null)
        {
            try
            {
                var jsonContent = FilesysUtil.SafeReadAllText(filePath);
                if (!string.IsNullOrEmpty(jsonContent))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonContent);
                }
            }
            catch (System.Exception ex)
            {
                logger?.LogWarning(ex, "Failed to load prompts from JSON file: {FilePath}", filePath);
            }
            return null;
        }

        /// <summary>
        /// An image is kept unless the prompt library has a validation entry for it that is false.
        /// Images with no entry count as valid. Id and DisplayName are the file name without its
        /// extension.
        /// </summary>
        private static List<LibraryStyleImageItem> CreateStyleImageItems(
            List<string> styleImagePaths, PromptLibrary promptLibrary, string libraryId, string libraryName, ILogger logger = null)
        {
            var styleImageItems = new List<LibraryStyleImageItem>();
            var defaultStyleImage = promptLibrary?.Defaults?.StyleImage;

            foreach (var stylePath in styleImagePaths)
            {
                var filename = Path.GetFileName(stylePath);
                var filenameWithoutExt = Path.GetFileNameWithoutExtension(stylePath);
                bool isValid = true;

                // Check validation results from prompt library
                if (promptLibrary?.StyleImageValidationResults != null &&
                    promptLibrary.StyleImageValidationResults.TryGetValue(filename, out bool validationResult))
                {
                    // The lookup uses the full file name, so an entry takes effect only when keyed
                    // as sunset.png, not sunset.
                    if (!validationResult)
                    {
                        isValid = false;
                        logger?.LogTrace("ContentLoader.CreateStyleImageItems: Skipping invalid style image '{Filename}' for library '{LibraryName}'",
                            filename, libraryName ?? "unknown");
                    }
                }

                // Determine if this is the default item
                var isDefault = !string.IsNullOrEmpty(defaultStyleImage) &&
                               (filenameWithoutExt.Equals(defaultStyleImage, System.StringComparison.OrdinalIgnoreCase) ||
                                filename.Equals(defaultStyleImage, System.StringComparison.OrdinalIgnoreCase));

                // The default match ignores case and accepts either form of the name. With the
                // style_image default set to sunset, both Sunset.png and sunset.png are flagged,
                // and so they would be for SUNSET.PNG.
                if (isValid)
                {
                    // Use filename without extension as the ID
                    var styleImageItem = new LibraryStyleImageItem
                    {
                        Id = filenameWithoutExt,
                        DisplayName = filenameWithoutExt,
                        Description = $"Style image from {libraryName ?? "library"}",
                        IsDefault = isDefault,
                        LibraryId = libraryId ?? "unknown",
                        LibraryName = libraryName ?? "Unknown Library"
                    };

                    styleImageItems.Add(styleImageItem);
                }
            }

            return styleImageItems;
        }
    }
}
