/*
 * Rebuilds a Library from files already on disk, with no network access, using a saved
 * configuration entry. The folder is the managed libraries directory plus the entry's Id, and it
 * is created if absent before anything is read. The manifest comes from LIBRARY.json when
 * non-empty, and ContentLoader supplies the content. Id, display name, URL and last download time
 * come from the entry.
 */
using System.IO;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.Util;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    public static class LibraryLoader
    {
        public static Library LoadLibraryFromLocalFiles(LibraryConfiguration.LibraryConfigEntry configEntry, ILogger logger = null)
        {
            var localPath = Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, configEntry.Id);
            FilesysUtil.EnsureDirectoryExists(localPath);

            LibraryManifest manifest = null;
            var plManifestFile = Path.Combine(localPath, "LIBRARY.json");
            var manifestJsonContent = FilesysUtil.SafeReadAllText(plManifestFile);
            if (!string.IsNullOrEmpty(manifestJsonContent))
            {
                manifest = LibraryManifest.FromJson(manifestJsonContent);
            }

            // Load all content using shared loader
            var content = ContentLoader.LoadLibraryContentData(localPath, logger, configEntry.Id);

            return new Library(configEntry.Id, configEntry.DisplayName, configEntry.GitHubUrl, localPath, configEntry.LastDownload,
                             manifest, content.WorkflowJsons, content.PromptLibrary,
                             content.StyleImageItems);
        }
    }
}
