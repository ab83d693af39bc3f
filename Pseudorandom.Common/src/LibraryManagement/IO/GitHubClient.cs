/*
 * Downloads a library from a GitHub repository through the REST contents API and builds a Library
 * from the result. AddLibraryFromUrlAsync normalizes a pasted URL and picks a folder under the
 * managed libraries directory. DownloadLibraryAsync then empties that folder, walks the repository
 * tree, reads LIBRARY.json and reuses ContentLoader to load the content. A 401 that has a stored
 * token clears that token from saved settings once and retries without authentication. Other 401s
 * and all 403s become GitHubAuthenticationException and GitHubRateLimitException. Paths built from
 * remote names are checked to stay inside their base folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.Properties;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    public static class GitHubClient
    {

        /// <summary>
        /// Accepts a github.com repository address with any trailing path, query or fragment, or an
        /// api.github.com repos address. It returns the canonical github.com owner/repo address and
        /// the repo name, which callers use as the library id. Null, empty, non-https or unmatched
        /// input gives two nulls. Example: for github.com/owner/my-repo/tree/main?tab=x#top, the
        /// result is github.com/owner/my-repo with id my-repo.
        /// </summary>
        public static (string gitHubUrl, string repoId) ParseGitHubUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
                return (null, null);

            url = url.TrimEnd('/');
            // Trailing slashes are trimmed before the fragment and query are cut, so a slash just
            // before a query survives. The capture groups stop at slashes, so that slash never
            // reaches the repo name.
            url = url.Split('#')[0].Split('?')[0];

            // The pattern is not anchored, and the repo group takes everything up to the next
            // slash, so an address ending in .git yields a repo id that keeps .git.
            var githubMainPattern = @"https://github\.com/([^/]+)/([^/]+)(?:/.*)?";
            var match = System.Text.RegularExpressions.Regex.Match(url, githubMainPattern);
            if (match.Success)
            {
                var user = match.Groups[1].Value;
                var repo = match.Groups[2].Value;
                var githubUrl = $"https://github.com/{user}/{repo}";
                return (githubUrl, repo);
            }

            var githubApiPattern = @"https://api\.github\.com/repos/([^/]+)/([^/]+)";
            var apiMatch = System.Text.RegularExpressions.Regex.Match(url, githubApiPattern);
            if (apiMatch.Success)
            {
                var user = apiMatch.Groups[1].Value;
                var repo = apiMatch.Groups[2].Value;
                var githubUrl = $"https://github.com/{user}/{repo}";
                return (githubUrl, repo);
            }

            return (null, null);
        }



        /// <summary>
        /// On success, returns a new library built by WithUpdatedContent and stamped with local
        /// DateTime.Now. On HTTP and other errors it returns false with the input library, while
        /// rate-limit errors propagate. The local folder is emptied first, so after a failure it
        /// may be empty or hold only the files fetched so far.
        /// </summary>
        public static async Task<(bool success, Library updatedLibrary)> DownloadLibraryAsync(Library library, ILogger logger = null)
        {
            try
            {
                FilesysUtil.ClearDirectory(library.LocalPath);

                var downloadedFiles = new List<string>();
                var totalFileCount = 0;
                // downloadedFiles collects the written paths across the recursion. The count is
                // passed by value and handed back, and it counts only files that were actually
                // written.
                totalFileCount = await DownloadDirectoryRecursiveAsync(library.ApiUrl, "", library.LocalPath, downloadedFiles, totalFileCount, logger);

                LibraryManifest manifest = null;
                // LIBRARY.json is downloaded like any other JSON file. If it is absent or empty,
                // the manifest stays null.
                var plManifestFile = Path.Combine(library.LocalPath, "LIBRARY.json");
                var manifestJsonContent = FilesysUtil.SafeReadAllText(plManifestFile);
                if (!string.IsNullOrEmpty(manifestJsonContent))
                {
                    manifest = LibraryManifest.FromJson(manifestJsonContent);
                }

                // Load all content using shared loader
                var content = ContentLoader.LoadLibraryContentData(library.LocalPath, logger);

                // Create updated library with new content using the WithUpdatedContent method
                var updatedLibrary = library.WithUpdatedContent(
                    DateTime.Now,
                    manifest,
                    content.WorkflowJsons,
                    content.PromptLibrary,
                    content.StyleImageItems
                );

                return (true, updatedLibrary);
            }
            catch (GitHubRateLimitException)
            {
                throw; // Re-throw rate limit exceptions to be handled by callers
            }
            catch (HttpRequestException)
            {
                // Error statuses other than 401 and 403 arrive here through
                // EnsureSuccessStatusCode and return false without a log entry.
                return (false, library);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Unexpected error downloading library '{LibraryId}'", library.Id);
                return (false, library);
            }
        }

        /// <summary>
        /// Any failure, including a rate limit rethrown by DownloadLibraryAsync, is logged and
        /// becomes (false, null).
        /// </summary>
        public static async Task<(bool success, Library library)> AddLibraryFromUrlAsync(string url, ILogger logger = null)
        {
            try
            {
                var (gitHubUrl, repoId) = ParseGitHubUrl(url);
                if (string.IsNullOrEmpty(gitHubUrl))
                {
                    logger?.LogError("Invalid GitHub URL format: {Url}", url);
                    return (false, null);
                }

                var libraryPath = Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, repoId);
                // A repo id such as .. would resolve outside the managed folder, so it is rejected
                // before any directory is created.
                if (!IsPathInsideDirectory(libraryPath, FileSystemHelper.ManagedWorkflowsDirectory))
                {
                    logger?.LogError("Invalid repository name in URL: {Url}", url);
                    return (false, null);
                }
                FilesysUtil.EnsureDirectoryExists(libraryPath);

                // Placeholder with DateTime.MinValue and no content; it only carries the id, URL
                // and path into DownloadLibraryAsync.
                var library = new Library(repoId, repoId, gitHubUrl, libraryPath, DateTime.MinValue, null, null, null, null);
                var (success, updatedLibrary) = await DownloadLibraryAsync(library, logger);

                if (!success)
                {
                    return (false, null);
                }

                // Without a manifest name, dashes become spaces, so my-cool-library is shown as my
                // cool library. The Library is rebuilt so this display name replaces the repo id
                // the placeholder used.
                var displayName = updatedLibrary.Manifest?.Name ?? repoId.Replace("-", " ");

                var finalLibrary = new Library(repoId, displayName, gitHubUrl, libraryPath,
                                             updatedLibrary.LastDownload, updatedLibrary.Manifest,
                                             updatedLibrary.WorkflowJsons, updatedLibrary.PromptLibrary,
                                             updatedLibrary.StyleImageItems);

                return (true, finalLibrary);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Failed to add library from URL: {Url}", url);
                return (false, null);
            }
        }

        /// <summary>
        /// Makes one request for the repository root listing and returns an error string instead of
        /// throwing. It gives separate messages for a 401 with or without a stored token, for a
        /// 403, for other failures, and for a body that is not a JSON array. Unlike the download,
        /// it does not clear the token.
        /// </summary>
        public static async Task<(bool success, string error)> TestRepositoryAccessAsync(string gitHubUrl, ILogger logger = null)
        {
            try
            {
                var apiUrl = Library.GitHubUrlToApiUrl(gitHubUrl);
                var testUrl = $"{apiUrl}/contents";

                var response = await Constants.GetHttpClient().GetAsync(testUrl);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var hasToken = !string.IsNullOrWhiteSpace(Settings.Default.GitHubPersonalAccessToken);
                    var authErrorMessage = hasToken
                        ? "GitHub authentication failed. Your Personal Access Token may be invalid or expired. Please check your token in Library Management settings."
                        : "GitHub authentication required. Repository may be private or require authentication.";

                    if (hasToken)
                    {
                        logger?.LogError("GitHub authentication failed during repository test for {TestUrl}. Token may be invalid or expired.", testUrl);
                    }
                    else
                    {
                        logger?.LogError("GitHub authentication required for repository test {TestUrl}", testUrl);
                    }

                    return (false, authErrorMessage);
                }
                else if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    // Every 403 is reported as a rate limit. The time shows as unknown when
                    // X-RateLimit-Reset is missing or not a number.
                    var resetTime = ParseRateLimitResetTime(response.Headers);
                    var resetTimeStr = resetTime?.ToString("h:mm tt") ?? "unknown";
                    return (false, $"GitHub API rate limit exceeded. Try again after {resetTimeStr}.");
                }
                else if (!response.IsSuccessStatusCode)
                {
                    return (false, $"Repository not accessible: {response.StatusCode} {response.ReasonPhrase}");
                }

                var content = await response.Content.ReadAsStringAsync();
                // The parse only checks that the body is a JSON array, as a directory listing is.
                // Anything else throws and is reported through the general catch.
                JArray.Parse(content);

                return (true, null);
            }
            catch (GitHubRateLimitException ex)
            {
                logger?.LogWarning("Rate limit hit during repository test: {Message}", ex.Message);
                return (false, ex.Message);
            }
            catch (Exception ex)
            {
                logger?.LogWarning(ex, "Failed to test repository access for {GitHubUrl}", gitHubUrl);
                return (false, $"Failed to access repository: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads the first X-RateLimit-Remaining value. A missing header or a non-integer value
        /// such as abc gives null.
        /// </summary>
        public static int? ParseRemainingRequests(HttpResponseHeaders headers)
        {
            try
            {
                if (headers.TryGetValues("X-RateLimit-Remaining", out var remainingHeaders) &&
                    int.TryParse(remainingHeaders.FirstOrDefault(), out var remaining))
                {
                    return remaining;
                }
            }
            catch (Exception)
            {
                    // Ignore header parsing errors
            }
            return null;
        }

        #region Private Static Methods

        /// <summary>
        /// Fetches one contents listing, writes its allowed files to disk and recurses depth-first
        /// into each subdirectory with a slash-joined relative path. The root listing is
        /// baseApiUrl/contents, and a relativePath of guidance/images gives
        /// baseApiUrl/contents/guidance/images.
        /// </summary>
        private static async Task<int> DownloadDirectoryRecursiveAsync(string baseApiUrl, string relativePath, string localBasePath, List<string> downloadedFiles, int totalFileCount, ILogger logger = null, bool tokenCleared = false)
        {
            var apiUrl = string.IsNullOrEmpty(relativePath) ?
                $"{baseApiUrl}/contents" :
                $"{baseApiUrl}/contents/{relativePath}";

            try
            {
                var response = await Constants.GetHttpClient().GetAsync(apiUrl);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    var hasToken = !string.IsNullOrWhiteSpace(Settings.Default.GitHubPersonalAccessToken);

                    // The stored token is cleared at most once per walk: the saved setting is
                    // emptied and persisted, the authenticated client is invalidated, and the same
                    // listing is fetched without authentication. A retry that does not return 401
                    // goes through the checks below like a first response.
                    if (hasToken && !tokenCleared)
                    {
                        logger?.LogWarning("GitHub authentication failed with token for {ApiUrl}. Token appears to be invalid or expired. Clearing token and continuing without authentication.", apiUrl);

                        Settings.Default.GitHubPersonalAccessToken = "";
                        Settings.Default.Save();
                        Constants.InvalidateAuthenticatedHttpClient();

                        // Try again without authentication (this should work for public repos)
                        response = await Constants.GetUnauthenticatedHttpClient().GetAsync(apiUrl);

                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            logger?.LogError("GitHub authentication required for {ApiUrl}. Repository may be private.", apiUrl);
                            throw new GitHubAuthenticationException("GitHub authentication required. Repository may be private or require authentication.");
                        }
                    }
                    else if (!hasToken || tokenCleared)
                    {
                        // Either we never had a token, or we already cleared it (meaning this is a private repo)
                        logger?.LogError("GitHub authentication required for {ApiUrl}. Repository may be private or require authentication.", apiUrl);
                        throw new GitHubAuthenticationException("GitHub authentication required. Repository may be private or require authentication.");
                    }
                }

                // Any 403 is treated as a rate limit. The message picks the unauthenticated or
                // authenticated limit based on whether a token is stored at this moment, which is
                // blank after the clearing above.
                if (response.StatusCode == HttpStatusCode.Forbidden)
                {
                    var resetTime = ParseRateLimitResetTime(response.Headers);
                    var remainingRequests = ParseRemainingRequests(response.Headers);
                    var resetTimeStr = resetTime?.ToString("h:mm tt") ?? "unknown";

                    throw new GitHubRateLimitException(
                        string.IsNullOrWhiteSpace(Settings.Default.GitHubPersonalAccessToken)
                            ? $"GitHub API rate limit exceeded (unauthenticated: 60/hour). Try again after {resetTimeStr}. Consider adding a GitHub Personal Access Token for higher limits."
                            : $"GitHub API rate limit exceeded (authenticated: 5,000/hour). Try again after {resetTimeStr}.",
                        resetTime,
                        remainingRequests);
                }

                response.EnsureSuccessStatusCode();

                var content = await response.Content.ReadAsStringAsync();
                JArray items = JArray.Parse(content);

                foreach (var item in items)
                {
                    var itemName = item["name"]?.ToString();
                    var itemType = item["type"]?.ToString();
                    var downloadUrl = item["download_url"]?.ToString();

                    if (!string.IsNullOrEmpty(itemName))
                    {
                        var localItemPath = Path.Combine(localBasePath, relativePath, itemName);

                        // An entry whose name resolves upward, such as .., is skipped rather than
                        // written outside the library folder.
                        if (!IsPathInsideDirectory(localItemPath, localBasePath))
                        {
                            logger?.LogWarning("Skipping item outside library folder: {RelativePath}/{ItemName}", relativePath, itemName);
                            continue;
                        }

                        if (itemType == "dir")
                        {
                            FilesysUtil.EnsureDirectoryExists(localItemPath);
                            var subRelativePath = string.IsNullOrEmpty(relativePath) ? itemName : $"{relativePath}/{itemName}";
                            // Pass tokenCleared to subdirectory calls if we're in 401 retry scenario, otherwise check for existing token
                            var subTokenCleared = tokenCleared || string.IsNullOrWhiteSpace(Settings.Default.GitHubPersonalAccessToken);
                            // A subdirectory gets tokenCleared true whenever no token is stored,
                            // including right after clearing it, so a 401 deeper in the tree
                            // throws at once.
                            totalFileCount = await DownloadDirectoryRecursiveAsync(baseApiUrl, subRelativePath, localBasePath, downloadedFiles, totalFileCount, logger, subTokenCleared);
                        }
                        else if (itemType == "file" && !string.IsNullOrEmpty(downloadUrl))
                        {
                            var extension = Path.GetExtension(itemName);

                            // Only JSON and image files are fetched. Other types, and entries with
                            // no download_url, are skipped silently.
                            if (Constants.AllowedJsonExtensions.Contains(extension) ||
                                Constants.AllowedImageExtensions.Contains(extension))
                            {
                                try
                                {
                                    var fileBytes = await Constants.GetHttpClient().GetByteArrayAsync(downloadUrl);
                                    // The write runs on the thread pool, and a file counts as
                                    // downloaded only when SafeWriteAllBytes reports success. A
                                    // failure to fetch or write one file is logged and does not
                                    // stop the rest.
                                    if (await Task.Run(() => FilesysUtil.SafeWriteAllBytes(localItemPath, fileBytes)))
                                    {
                                        downloadedFiles.Add(localItemPath);
                                        totalFileCount++;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger?.LogWarning(ex, "Failed to download file: {RelativePath}/{ItemName}", relativePath, itemName);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }

            return totalFileCount;
        }

        /// <summary>
        /// Resolves both paths to absolute form and compares them by prefix, ignoring case. A
        /// trailing separator is added to the base, so a sibling such as libraries-old is not taken
        /// as inside libraries. An empty base means the current directory.
        /// </summary>
        private static bool IsPathInsideDirectory(string path, string baseDirectory)
        {
            var fullBase = Path.GetFullPath(string.IsNullOrEmpty(baseDirectory) ? "." : baseDirectory);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                fullBase += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
        }

        private static DateTime? ParseRateLimitResetTime(HttpResponseHeaders headers)
        {
            try
            {
                if (headers.TryGetValues("X-RateLimit-Reset", out var resetHeaders) &&
                    long.TryParse(resetHeaders.FirstOrDefault(), out var resetTimestamp))
                {
                    // The header holds Unix seconds, and the DateTime of this offset is the UTC
                    // clock time, which callers format as h:mm tt.
                    var resetTime = DateTimeOffset.FromUnixTimeSeconds(resetTimestamp);
                    return resetTime.DateTime;
                }
            }
            catch (Exception)
            {
                    // Ignore header parsing errors
            }
            return null;
        }

        #endregion
    }
}
