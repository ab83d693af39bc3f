/*
 * Holds one downloaded library's identity, local folder, manifest, workflow JSON texts keyed by
 * file id, prompt library and style image entries. The constructor copies the incoming dictionary
 * and list, and puts empty ones in place of null, so the collections can be counted without null
 * checks. WithUpdatedContent and WithManifest return a new instance instead of changing this one.
 * GetStyleImage finds an entry by Id and gives it LoadStyleImageFromFile as its loader, which
 * reads files under LocalPath. The count and Defines properties summarize content, and
 * GitHubUrlToApiUrl turns a repository URL into an API address.
 */
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.LibraryManagement.IO;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Represents a single prompt and workflow library with metadata and content
    /// </summary>
    public class Library
    {
        /// <summary>
        /// Built from the shared CentralManager logger factory when each instance is created; every
        /// log call below still uses ?. so a null logger is tolerated.
        /// </summary>
        private readonly ILogger _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<Library>();

        public string Id { get; }
        public string DisplayName { get; }
        public string GitHubUrl { get; }
        /// <summary>
        /// Recomputed on every read, so it throws ArgumentException whenever GitHubUrl is not a
        /// github.com URL with an owner and a repository.
        /// </summary>
        public string ApiUrl => GitHubUrlToApiUrl(GitHubUrl);
        public string LocalPath { get; }
        public DateTime LastDownload { get; }
        public LibraryManifest Manifest { get; }
        public Dictionary<string, string> WorkflowJsons { get; }
        public PromptLibrary PromptLibrary { get; }
        public List<LibraryStyleImageItem> StyleImageItems { get; }

        public Library(string id, string displayName, string gitHubUrl, string localPath,
                      DateTime lastDownload, LibraryManifest manifest,
                      Dictionary<string, string> workflowJsons = null,
                      PromptLibrary promptLibrary = null,
                      List<LibraryStyleImageItem> styleImageItems = null)
        {
            // Id, display name, URL and local path must be non-null; manifest may be null.
            Id = id ?? throw new ArgumentNullException(nameof(id));
            DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
            GitHubUrl = gitHubUrl ?? throw new ArgumentNullException(nameof(gitHubUrl));
            LocalPath = localPath ?? throw new ArgumentNullException(nameof(localPath));
            LastDownload = lastDownload;
            Manifest = manifest;
            // ToDictionary without a comparer uses the default one, so a case-insensitive source
            // dictionary becomes case-sensitive here.
            WorkflowJsons = workflowJsons?.ToDictionary(kvp => kvp.Key, kvp => kvp.Value) ?? new Dictionary<string, string>();
            PromptLibrary = promptLibrary ?? new PromptLibrary();
            // Copies the list itself; the item objects are still shared with the caller.
            StyleImageItems = styleImageItems?.ToList() ?? new List<LibraryStyleImageItem>();

            _log?.LogTrace($"Library created: {DisplayName} ({Id}), workflows={WorkflowJsons.Count}, " +
                          $"prompts={PromptLibrary.Scene.Count + PromptLibrary.Style.Count + PromptLibrary.Negative.Count}, " +
                          $"styleImages={StyleImageItems.Count}");
        }

        // Update methods for when content changes
        public Library WithUpdatedContent(DateTime lastDownload, LibraryManifest manifest,
                                         Dictionary<string, string> workflowJsons = null,
                                         PromptLibrary promptLibrary = null,
                                         List<LibraryStyleImageItem> styleImageItems = null)
        {
            // A null argument keeps the current collection, which the constructor copies again;
            // manifest is taken as given, so null clears it.
            return new Library(Id, DisplayName, GitHubUrl, LocalPath, lastDownload,
                              manifest, workflowJsons ?? WorkflowJsons, promptLibrary ?? PromptLibrary, styleImageItems ?? StyleImageItems);
        }

        /// <summary>
        /// Keeps LastDownload unchanged, unlike WithUpdatedContent.
        /// </summary>
        public Library WithManifest(LibraryManifest manifest)
        {
            return new Library(Id, DisplayName, GitHubUrl, LocalPath, LastDownload,
                              manifest, WorkflowJsons, PromptLibrary, StyleImageItems);
        }

        // Content access methods
        public string GetWorkflowJson(string fileId)
        {
            // Returns null for an unknown id; a null fileId makes TryGetValue throw
            // ArgumentNullException.
            return WorkflowJsons.TryGetValue(fileId, out var json) ? json : null;
        }

        public List<(string json, string libraryId, string fileId)> GetWorkflowJsonsForDeserialization()
        {
            // Yields one (json, libraryId, fileId) tuple per workflow, in dictionary enumeration
            // order.
            return WorkflowJsons.Select(kvp => (kvp.Value, Id, kvp.Key)).ToList();
        }

        /// <summary>
        /// Get a style image by ID, loading it from disk if needed
        /// </summary>
        public SKBitmap GetStyleImage(string id)
        {
            // Returns null when no entry has this id; otherwise the entry's LoadImage gets the
            // file loader below as a callback.
            var item = GetStyleImageItem(id);
            return item?.LoadImage(filename => LoadStyleImageFromFile(filename));
        }

        /// <summary>
        /// Load a style image from the library's Style_Images directory
        /// </summary>
        private SKBitmap LoadStyleImageFromFile(string filename)
        {
            // For example, filename "a.png" resolves to LocalPath, then the guidance folder, then
            // the style image folder, then "a.png".
            var styleImagesDir = Path.Combine(LocalPath, Constants.GlobalGuidanceKey, Constants.StyleImageKey);
            var imagePath = Path.Combine(styleImagesDir, filename);

            // The exact name is tried first; if decoding throws, the warning is logged and the
            // search goes on.
            if (File.Exists(imagePath))
            {
                try
                {
                    return SKBitmap.Decode(imagePath);
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(ex, $"Failed to load style image: {filename}");
                }
            }

            // Try with common extensions
            if (!Path.HasExtension(filename))
            {
                // Tried only when the name has no extension, in this order, so "cat" finds cat.jpg
                // before cat.png and the first file that decodes wins.
                var extensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp" };
                foreach (var ext in extensions)
                {
                    var filenameWithExt = filename + ext;
                    var pathWithExt = Path.Combine(styleImagesDir, filenameWithExt);
                    if (File.Exists(pathWithExt))
                    {
                        try
                        {
                            return SKBitmap.Decode(pathWithExt);
                        }
                        catch (Exception ex)
                        {
                            _log?.LogWarning(ex, $"Failed to load style image: {filenameWithExt}");
                        }
                    }
                }
            }

            // Also reached when a matching file existed but failed to decode, so this warning does
            // not always mean the file is absent.
            _log?.LogWarning($"Style image not found: {filename} in {styleImagesDir}");
            return null;
        }

        /// <summary>
        /// Get all style image items available in this library
        /// </summary>
        public List<LibraryStyleImageItem> GetStyleImageItems()
        {
            // Returns a copy, so callers can change the list without touching the library.
            return StyleImageItems.ToList();
        }

        /// <summary>
        /// Get a specific style image item by ID
        /// </summary>
        public LibraryStyleImageItem GetStyleImageItem(string id)
        {
            // First entry whose Id is an exact ordinal match, or null.
            return StyleImageItems.FirstOrDefault(item => item.Id == id);
        }

        /// <summary>
        /// Get the default style image item, if any
        /// </summary>
        public LibraryStyleImageItem GetDefaultStyleImageItem()
        {
            // Uses each item's own IsDefault flag, not PromptLibrary.Defaults.StyleImage.
            return StyleImageItems.FirstOrDefault(item => item.IsDefault);
        }

        // Computed properties
        public bool IsContentFresh(TimeSpan cacheExpiry)
        {
            // Uses local time; LastDownload of DateTime.MinValue is always stale. Example: 10
            // hours since download against a 168-hour expiry gives 10 < 168, so fresh.
            return DateTime.Now - LastDownload < cacheExpiry;
        }

        /// <summary>
        /// Style images are not counted here. If PromptLibrary or one of its lists is null, null ==
        /// 0 is false, so the library is not reported empty.
        /// </summary>
        public bool IsEmpty => WorkflowJsons.Count == 0 &&
                               PromptLibrary?.Scene?.Count == 0 &&
                               PromptLibrary?.Style?.Count == 0 &&
                               PromptLibrary?.Negative?.Count == 0;

        public bool IsStale(TimeSpan cacheExpiry)
        {
            return !IsContentFresh(cacheExpiry);
        }

        /// <summary>
        /// Null prompt lists count as zero, and style images are included, unlike IsEmpty.
        /// </summary>
        public int TotalContentCount => WorkflowJsons.Count +
                                        (PromptLibrary?.Scene?.Count ?? 0) +
                                        (PromptLibrary?.Style?.Count ?? 0) +
                                        (PromptLibrary?.Negative?.Count ?? 0) +
                                        StyleImageItems.Count;

        // Categorized content counts for UI display
        public int WorkflowCount => WorkflowJsons.Count;
        /// <summary>
        /// Always zero; nothing in this class stores regional guidance.
        /// </summary>
        public int RegionalGuidanceCount => 0;
        public int EnvironmentalPromptCount => (PromptLibrary?.Scene?.Count ?? 0) +
                                               (PromptLibrary?.Style?.Count ?? 0) +
                                               (PromptLibrary?.Negative?.Count ?? 0);
        public int StyleImageCount => StyleImageItems.Count;

        // Default definition queries for UI feedback
        public string DefaultStyleImageFilename => PromptLibrary?.Defaults?.StyleImage;
        /// <summary>
        /// Needs both a default name and at least one scene prompt; a null list makes ?.Count &gt;
        /// 0 false.
        /// </summary>
        public bool DefinesSceneDefaults => !string.IsNullOrEmpty(PromptLibrary?.Defaults?.Scene) &&
                                             PromptLibrary?.Scene?.Count > 0;
        public bool DefinesStyleDefaults => !string.IsNullOrEmpty(PromptLibrary?.Defaults?.Style) &&
                                             PromptLibrary?.Style?.Count > 0;
        public bool DefinesNegativeDefaults => !string.IsNullOrEmpty(PromptLibrary?.Defaults?.Negative) &&
                                                PromptLibrary?.Negative?.Count > 0;
        /// <summary>
        /// Checks only that some style image exists, not that one matches the named default.
        /// </summary>
        public bool DefinesStyleImageDefault => !string.IsNullOrEmpty(PromptLibrary?.Defaults?.StyleImage) &&
                                                 StyleImageItems.Count > 0;

        // URL conversion helper
        public static string GitHubUrlToApiUrl(string gitHubUrl)
        {
            // Null or empty input gives null, but a relative or malformed URL makes new Uri throw
            // UriFormatException.
            if (string.IsNullOrEmpty(gitHubUrl))
                return null;

            var uri = new Uri(gitHubUrl);
            if (uri.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase))
            {
                var segments = uri.AbsolutePath.Trim('/').Split('/');
                if (segments.Length >= 2)
                {
                    var owner = segments[0];
                    var repo = segments[1];
                    return $"{Properties.Settings.Default.GitHubApiBaseUrl}/repos/{owner}/{repo}";
                }
            }

            throw new ArgumentException($"Invalid GitHub URL format: {gitHubUrl}");
        }
    }
}
