using System;
using System.Collections.Generic;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Constants and utilities for permanent library definitions
    /// </summary>
    public static class LibraryDefaults
    {
        /// <summary>
        /// Create configuration entry for pt-library-essential
        /// </summary>
        public static LibraryConfiguration.LibraryConfigEntry CreateEssentialWorkflowsEntry()
        {
            return new LibraryConfiguration.LibraryConfigEntry
            {
                Id = "pt-library-essential",
                DisplayName = "Pridefen Essential Workflows",
                GitHubUrl = "https://github.com/Pridefen/pt-library-essential",
                LastDownload = System.DateTime.MinValue, // Will trigger download on first load
                IsPermanent = true
            };
        }


        /// <summary>
        /// Create an empty pt-library-essential library with placeholder content
        /// </summary>
        public static Library CreateEmptyEssentialWorkflowsLibrary(string localPath)
        {
            return new Library(
                id: "pt-library-essential",
                displayName: "Pridefen Essential Workflows",
                gitHubUrl: "https://github.com/Pridefen/pt-library-essential",
                localPath: localPath,
                lastDownload: System.DateTime.MinValue,
                manifest: null, // No manifest for fallback
                workflowJsons: null,
                promptLibrary: null,
                styleImageItems: null
            );
        }

        /// <summary>
        /// Get all permanent library entries that should be present in every configuration
        /// </summary>
        public static List<LibraryConfiguration.LibraryConfigEntry> GetAllPermanentEntries()
        {
            return new List<LibraryConfiguration.LibraryConfigEntry>
            {
                CreateEssentialWorkflowsEntry()
            };
        }

        /// <summary>
        /// Check if a library ID represents a permanent library
        /// </summary>
        public static bool IsPermanentLibrary(string libraryId)
        {
            // Case-insensitive, unlike the exact Id matching in LibraryConfiguration;
            // "PT-Library-Essential" counts as permanent here.
            return string.Equals(libraryId, "pt-library-essential", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get the default current library ID
        /// </summary>
        public static string DefaultCurrentLibraryId => "pt-library-essential";


        /// <summary>
        /// This repeats the literals used above; they must be kept the same, or the permanent entry
        /// and these constants will drift apart.
        /// </summary>
        public static class EssentialWorkflows
        {
            public const string Id = "pt-library-essential";
            public const string FallbackDisplayName = "Pridefen Essential Workflows";
            public const string GitHubUrl = "https://github.com/Pridefen/pt-library-essential";
            public static string ApiUrl => Library.GitHubUrlToApiUrl(GitHubUrl);
        }
    }
}
