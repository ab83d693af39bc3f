using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Configuration and state management for the PtUnified library system
    /// </summary>
    public class LibraryConfiguration
    {
        private static readonly string ConfigFileName = "library_config.json";

        /// <summary>
        /// List of configured libraries
        /// </summary>
        public List<LibraryConfigEntry> Libraries { get; set; } = new List<LibraryConfigEntry>();

        /// <summary>
        /// ID of the currently selected library (null if no libraries available)
        /// </summary>
        public string CurrentLibraryId { get; set; }
        public string CurrentWorkflowId { get; set; }

        /// <summary>
        /// How long to cache library content before re-downloading (in hours)
        /// </summary>
        public int CacheExpiryHours { get; set; } = 7 * 24;

        /// <summary>
        /// Last time configuration was saved
        /// </summary>
        public DateTime LastSaved { get; set; }

        // Special fallback content of last resort if all made-available selections have failed--
        // If an entire prompt/image category is defined entirely missing (not purposefully empty),
        // see PromptManager constants for "last resort" fallback values.
        [JsonIgnore] // Not actually used; @see PromptManager fallback defaults.
        public SKBitmap StyleImageFallback { get; set; } = PromptManager.LoadStyleImageDefaultFallback();
        /// <summary>
        /// These fallbacks are serialized, so a saved config keeps the values it had when saved,
        /// overriding the PromptManager defaults on the next load.
        /// </summary>
        public string ScenePromptFallback { get; set; } = PromptManager.scenePromptDefaultFallback;
        public string StylePromptFallback { get; set; } = PromptManager.stylePromptDefaultFallback;
        public string NegativePromptFallback { get; set; } = PromptManager.negativePromptDefaultFallback;

        
        /// <summary>
        /// Serializable library entry (without content to save space)
        /// </summary>
        public class LibraryConfigEntry
        {
            public string Id { get; set; }
            public string DisplayName { get; set; }
            public string GitHubUrl { get; set; }
            /// <summary>
            /// Worked out from GitHubUrl and not read back, but Json.NET still serializes this
            /// read-only property; a malformed URL makes Save throw.
            /// </summary>
            public string ApiUrl => Library.GitHubUrlToApiUrl(GitHubUrl);
            public DateTime LastDownload { get; set; }
            public bool IsPermanent { get; set; } // Cannot be deleted
        }

        /// <summary>
        /// Get the configuration file path
        /// </summary>
        public static string ConfigFilePath =>
            Path.Combine(FilesysUtil.BaseAppDataFolder, ConfigFileName);

        /// <summary>
        /// Load configuration from disk
        /// </summary>
        public static LibraryConfiguration Load()
        {
            try
            {
                // Any read or parse failure, and also empty content, falls back silently to the
                // default configuration.
                var json = FilesysUtil.SafeReadAllText(ConfigFilePath);
                if (!string.IsNullOrEmpty(json))
                {
                    // Json.NET normally appends to the initialized Libraries list, so the saved
                    // entries are added after the permanent defaults are built by the property
                    // initializer, as long as no other setting changes that.
                    return JsonConvert.DeserializeObject<LibraryConfiguration>(json)
                           ?? CreateDefault();
                }
            }
            catch (Exception)
            {
            }

            return CreateDefault();
        }

        /// <summary>
        /// Save configuration to disk
        /// </summary>
        public void Save()
        {
            // LastSaved is updated before writing, so it changes even if the write then fails.
            LastSaved = DateTime.Now;

            var json = JsonConvert.SerializeObject(this, Formatting.Indented);
            // A failed write is raised like a serialization error, so the caller can log it.
            if (!FilesysUtil.SafeWriteAllText(ConfigFilePath, json))
            {
                throw new IOException($"Could not write '{ConfigFilePath}'.");
            }
        }

        /// <summary>
        /// Create default configuration with a single pt-library-essential entry
        /// </summary>
        public static LibraryConfiguration CreateDefault()
        {
            return new LibraryConfiguration
            {
                Libraries = LibraryDefaults.GetAllPermanentEntries(),
                CurrentLibraryId = LibraryDefaults.DefaultCurrentLibraryId
            };
        }

        /// <summary>
        /// Add or update a library entry
        /// </summary>
        public void AddOrUpdateLibrary(string id, string displayName, string gitHubUrl)
        {
            // Ids are compared with exact, case-sensitive equality here, while IsPermanentLibrary
            // ignores case.
            var existing = Libraries.Find(l => l.Id == id);
            if (existing != null)
            {
                existing.DisplayName = displayName;
                existing.GitHubUrl = gitHubUrl;
            }
            else
            {
                // A new entry starts with LastDownload set to DateTime.MinValue, which makes it
                // stale at once so it is downloaded first.
                Libraries.Add(new LibraryConfigEntry
                {
                    Id = id,
                    DisplayName = displayName,
                    GitHubUrl = gitHubUrl,
                    LastDownload = DateTime.MinValue,
                    IsPermanent = false // User-added libraries can be removed
                });
            }
        }

        /// <summary>
        /// Remove a library entry (won't remove permanent libraries)
        /// </summary>
        public bool RemoveLibrary(string id)
        {
            var library = Libraries.Find(l => l.Id == id);
            if (library == null)
                return false;

            // Protect permanent libraries from deletion
            if (library.IsPermanent)
                return false;

            // Only the config entry is removed; any local files are not touched here.
            Libraries.Remove(library);

            // If we removed the current library, switch to pt-library-essential
            if (CurrentLibraryId == id)
            {
                CurrentLibraryId = LibraryDefaults.DefaultCurrentLibraryId;
            }

            return true;
        }

        /// <summary>
        /// Update last download time for a library (used when content is refreshed)
        /// </summary>
        public void UpdateLastDownload(string id, DateTime downloadTime)
        {
            var library = Libraries.Find(l => l.Id == id);
            if (library != null)
            {
                library.LastDownload = downloadTime;
            }
        }

        public void UpdateCurrentWorkflow(string workflowId)
        {
            CurrentWorkflowId = workflowId;
        }
        /// <summary>
        /// Update cache expiry time
        /// </summary>
        public void UpdateCacheExpiry(TimeSpan expiry)
        {
            // The cast drops fractional hours: 90 minutes is stored as 1 hour, and anything under
            // an hour is stored as 0.
            CacheExpiryHours = (int)expiry.TotalHours;
        }
    }
}
