/*
 * Keeps the workflow and prompt libraries in memory, keyed by id, tracks which one is current, and
 * saves that choice and per-library metadata through LibraryConfiguration. Startup runs in a set
 * order. The constructor only creates the dictionary. InitializeService creates the logger, loads
 * each configured library from local files and pushes prompt defaults to PromptManager.
 * ActivateService then starts a background refresh of stale or empty libraries. A refresh
 * downloads a library through GitHubClient into a temporary folder, validates it, swaps it into
 * place behind a backup, rebuilds the Library object and notifies listeners through property
 * changes and LibraryOperationCompleted. Switching, removing or refreshing the current library
 * re-feeds PromptManager fallbacks, and the Reload variants also hand fresh workflow JSON to
 * WorkflowManager.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Pseudorandom.Common.LibraryManagement.IO;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;

namespace Pseudorandom.Common.LibraryManagement
{
    /// <summary>
    /// Central library management orchestrator. Always maintains at least one library.
    /// Manages loading, switching, refreshing, and caching of libraries.
    /// </summary>
    public class LibraryManager : BaseManagerSingleton<LibraryManager>, IStartupService
    {
        /// <summary>
        /// Reports the outcome of adding from a URL, removing, switching and refreshing, with a
        /// success flag and a message; AddLibrary does not raise it. It can fire from the
        /// background startup refresh as well as from calls made by the UI.
        /// </summary>
        public event EventHandler<LibraryOperationEventArgs> LibraryOperationCompleted;

        /// <summary>
        /// All loaded libraries keyed by id. Changes build a new Library and replace the entry
        /// rather than altering the existing object, so code still holding an older Library keeps
        /// seeing its old content.
        /// </summary>
        private readonly Dictionary<string, Library> _libraries;
        private ILogger _log;
        /// <summary>
        /// Null until LoadConfiguration runs and again after a factory reset. Most uses go through
        /// null-conditional access, so while it is null, saves only log a warning and fallback
        /// updates are skipped.
        /// </summary>
        private LibraryConfiguration _configuration;
        /// <summary>
        /// Can name an id that is not in _libraries, for example after falling back to the default
        /// id, which is why CurrentLibrary checks both that it is set and that it is loaded.
        /// </summary>
        private string _currentLibraryId;
        private bool _isRefreshingLibraries;

        /// <summary>
        /// Builds a new list on each read, so callers get a snapshot that later adds, removes or
        /// refreshes do not change.
        /// </summary>
        public List<Library> Libraries => _libraries.Values.ToList();
        /// <summary>
        /// Returns null when no id is set or the id is not loaded, as after ResetToDefaultState;
        /// the methods below treat null as having no current library.
        /// </summary>
        public Library CurrentLibrary => !string.IsNullOrEmpty(_currentLibraryId) && _libraries.ContainsKey(_currentLibraryId)
            ? _libraries[_currentLibraryId]
            : null;

        public string CurrentLibraryId
        {
            get => _currentLibraryId;
            // Setting an equal value does nothing. A real change raises notifications for both the
            // id and CurrentLibrary, because the latter is derived from it. The setter does not
            // persist the id; callers run SaveConfiguration themselves.
            private set
            {
                if (_currentLibraryId != value)
                {
                    _currentLibraryId = value;
                    OnPropertyChanged(nameof(CurrentLibraryId));
                    OnPropertyChanged(nameof(CurrentLibrary));
                    _log?.LogTrace($"CurrentLibraryId changed to {_currentLibraryId}");
                }
            }
        }

        public bool IsRefreshingLibraries
        {
            get => _isRefreshingLibraries;
            // Raises a notification only on an actual transition, so the true and false
            // assignments around RefreshAllLibrariesAsync give at most two notifications per run.
            private set
            {
                if (_isRefreshingLibraries != value)
                {
                    _isRefreshingLibraries = value;
                    OnPropertyChanged(nameof(IsRefreshingLibraries));
                    _log?.LogTrace($"IsRefreshingLibraries changed to {_isRefreshingLibraries}");
                }
            }
        }

        /// <summary>
        /// Falls back to 24 hours when no configuration is loaded; otherwise it converts the
        /// configured hours, so a CacheExpiryHours of 6 gives a six-hour window for the freshness
        /// and staleness checks.
        /// </summary>
        public TimeSpan CacheExpiry => _configuration == null
            ? TimeSpan.FromHours(24)
            : TimeSpan.FromHours(_configuration.CacheExpiryHours);

        /// <summary>
        /// Gets or sets the GitHub personal access token for authenticated API requests.
        /// When set, increases rate limit from 60 to 5,000 requests/hour.
        /// </summary>
        public string GitHubToken
        {
            // Reads the user setting on every access and maps a null setting to an empty string,
            // so HasGitHubToken and the refresh code never receive null.
            get => Properties.Settings.Default.GitHubPersonalAccessToken ?? "";
            set
            {
                // Null or whitespace-only input becomes an empty string, which clears the token;
                // any other input is stored with its surrounding whitespace removed.
                var trimmedValue = string.IsNullOrWhiteSpace(value) ? "" : value.Trim();
                // Only a real change saves settings, raises notifications and drops the HTTP
                // client, so entering the same token again has no effect.
                if (Properties.Settings.Default.GitHubPersonalAccessToken != trimmedValue)
                {
                    Properties.Settings.Default.GitHubPersonalAccessToken = trimmedValue;
                    Properties.Settings.Default.Save();
                    
                    // Notify UI that related properties changed
                    OnPropertyChanged(nameof(GitHubToken));
                    OnPropertyChanged(nameof(HasGitHubToken));
                    OnPropertyChanged(nameof(RateLimitStatus));

                    // Logs only whether the token was set or removed, never the token value.
                    _log?.LogDebug($"GitHub token updated: {(string.IsNullOrEmpty(trimmedValue) ? "removed" : "set")}");

                    // Invalidate the shared HTTP client so it will be recreated with new auth
                    InvalidateAuthenticatedHttpClient();
                }
            }
        }

        /// <summary>
        /// Gets whether a GitHub token is currently configured.
        /// </summary>
        public bool HasGitHubToken => !string.IsNullOrWhiteSpace(GitHubToken);

        /// <summary>
        /// Gets the current GitHub API rate limit status description.
        /// </summary>
        public string RateLimitStatus
        {
            get
            {
                // Picks between two fixed strings based only on HasGitHubToken; it does not ask
                // the API how much quota remains.
                return HasGitHubToken
                    ? "5,000 requests/hour (authenticated)"
                    : "60 requests/hour (unauthenticated)";
            }
        }

        /// <summary>
        /// Delegates to Constants so the next authenticated request builds a client with the
        /// current token. It is called only from the GitHubToken setter.
        /// </summary>
        private void InvalidateAuthenticatedHttpClient()
        {
            Constants.InvalidateAuthenticatedHttpClient();
            _log?.LogDebug("Authenticated HTTP client invalidated for token change");
        }

        /// <summary>
        /// Initializes the singleton instance.
        /// </summary>
        public static void Initialize()
        {
            // Registers a new instance with the singleton base. The instance holds no libraries
            // and no configuration until InitializeService runs.
            Initialize(new LibraryManager());
        }

        private LibraryManager()
        {
            _libraries = new Dictionary<string, Library>();
            // Note: LoadConfiguration deferred to InitializeService() after the logger is ready
        }

        /// <summary>
        /// Builds _libraries from the saved configuration and picks the current library. Each
        /// library loads inside its own try block, so one broken folder is logged and skipped while
        /// the rest still load. Only a failure outside that loop, such as in
        /// LibraryConfiguration.Load, falls through to InitializeWithDefaultLibrary.
        /// </summary>
        private void LoadConfiguration()
        {
            try
            {
                _configuration = LibraryConfiguration.Load();
                var loadedLibraries = new List<string>();
                var failedLibraries = new List<string>();

                foreach (var libraryConfig in _configuration.Libraries)
                {
                    try
                    {
                        var library = LibraryLoader.LoadLibraryFromLocalFiles(libraryConfig, _log);
                        // Empty libraries are still kept, so a later refresh can fill them. Empty
                        // here means no workflows and no scene, style or negative prompts.
                        if (library.WorkflowJsons.Count == 0 && (library.PromptLibrary?.Scene?.Count ?? 0) == 0 &&
                            (library.PromptLibrary?.Style?.Count ?? 0) == 0 && (library.PromptLibrary?.Negative?.Count ?? 0) == 0)
                        {
                            _log?.LogDebug($"Library '{libraryConfig.Id}' appears empty, may need refresh.");
                        }
                        // Because this assigns through the indexer, a duplicate id in the
                        // configuration keeps the last library loaded for it, while
                        // loadedLibraries counts the id twice.
                        _libraries[libraryConfig.Id] = library;
                        loadedLibraries.Add(libraryConfig.Id);
                    }
                    catch (Exception libEx)
                    {
                        _log?.LogError(libEx, $"Failed to load library '{libraryConfig.Id}', will attempt recovery.");
                        failedLibraries.Add(libraryConfig.Id);
                    }
                }

                // Now that all libraries are loaded, determine the correct current library ID
                var savedCurrentLibraryId = _configuration.CurrentLibraryId;
                // A null saved id makes ContainsKey throw ArgumentNullException, which lands in
                // the outer catch and resets to defaults. A saved id whose library failed to load
                // takes the fallback branch instead.
                if (!_libraries.ContainsKey(savedCurrentLibraryId))
                {
                    _log?.LogWarning($"Configured current library '{savedCurrentLibraryId}' is not available, falling back to permanent library.");
                    // Fall back to permanent library
                    CurrentLibraryId = LibraryDefaults.DefaultCurrentLibraryId;
                    // When the default id is not loaded, an empty essential library is created on
                    // disk and registered, so the fallback has an entry to point at.
                    if (!_libraries.ContainsKey(LibraryDefaults.DefaultCurrentLibraryId))
                    {
                        _log?.LogWarning("Permanent library missing, creating empty placeholder.");
                        CreateEmptyPermanentLibrary();
                    }
                }
                else
                {
                    CurrentLibraryId = savedCurrentLibraryId;
                }

                // Summarises each loaded library as id:workflowCount for the debug line; for
                // example, two libraries with 5 and 0 workflows appear as "a:5,b:0".
                var libSummary = _libraries.Values.Select(l => $"{l.Id}:{l.WorkflowJsons.Count}").ToList();
                _log?.LogDebug($"Loaded {loadedLibraries.Count}/{_configuration.Libraries.Count} libraries, workflows=[{string.Join(",", libSummary)}], current={CurrentLibraryId}.");
                if (failedLibraries.Count > 0)
                {
                    _log?.LogWarning($"Failed to load {failedLibraries.Count} libraries: [{string.Join(",", failedLibraries)}].");
                }
            }
            catch (Exception ex)
            {
                // Reached when loading the configuration itself fails. Libraries added to
                // _libraries before the failure stay in the dictionary alongside the default one.
                _log?.LogError(ex, "Critical failure loading library configuration, using defaults.");
                InitializeWithDefaultLibrary();
            }
        }

        /// <summary>
        /// Replaces the configuration with defaults, registers an empty essential library under the
        /// managed workflows directory, makes the default id current and writes the defaults to
        /// disk. Unlike CreateEmptyPermanentLibrary, it does not create the folder. A failure here
        /// is only logged, and whatever state was reached stays in place.
        /// </summary>
        private void InitializeWithDefaultLibrary()
        {
            try
            {
                _configuration = LibraryConfiguration.CreateDefault();
                var essentialLibrary = LibraryDefaults.CreateEmptyEssentialWorkflowsLibrary(
                    Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, LibraryDefaults.EssentialWorkflows.Id));
                _libraries[LibraryDefaults.EssentialWorkflows.Id] = essentialLibrary;
                CurrentLibraryId = LibraryDefaults.DefaultCurrentLibraryId;
                SaveConfiguration();
                _log?.LogTrace("Default library initialized (empty until first refresh)");
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Failed to initialize default library");
            }
        }

        // IStartupService implementation
        public StartupPhase Phase => StartupPhase.CoreServices;

        /// <summary>
        /// Must run after the CentralManager logger factory exists and before ActivateService. The
        /// order of steps matters. The logger comes first so loading can log. Libraries load next.
        /// Fallbacks come last, because UpdatePromptManagerFallbacks reads the CurrentLibrary and
        /// _configuration that LoadConfiguration sets.
        /// </summary>
        public void InitializeService()
        {
            // Initialize logger first
            _log = CentralManager.Instance.loggerFactory.CreateLogger<LibraryManager>();

            // Now that logger is ready, load configuration and initialize libraries
            LoadConfiguration();

            // Update PromptManager fallback values now that configuration and libraries are loaded
            UpdatePromptManagerFallbacks();

            _log.LogDebug($"LibraryManager initialization completed");
        }

        /// <summary>
        /// Starts the refresh as a fire-and-forget task and returns at once. The lambda runs
        /// synchronously up to its first awaited download, so the completion log below can be
        /// written while downloads are still running. Errors are caught inside the task, because
        /// nothing awaits it.
        /// </summary>
        public void ActivateService()
        {
            // Automatically refresh libraries that are stale or empty in the background
            // (don't wait for refresh to complete to avoid blocking startup)
            _ = ((Func<Task>)(async () =>
            {
                try
                {
                    // Only refresh libraries that are actually stale or empty (not missing)
                    // Missing libraries are user choice and shouldn't be auto-downloaded
                    var librariesToRefresh = new List<string>();
                    foreach (var library in _libraries.Values)
                    {
                        var status = GetLibraryStatus(library.Id);
                        
                        // NotFound cannot occur for ids taken from the dictionary itself, so only
                        // Empty and Stale libraries are collected and Available ones are left
                        // alone.
                        if (status == LibraryStatus.Stale || status == LibraryStatus.Empty)
                        {
                            librariesToRefresh.Add(library.Id);
                            _log?.LogDebug($"Library '{library.DisplayName}' ({library.Id}) is {status}, will refresh automatically on startup");
                        }
                    }

                    if (librariesToRefresh.Count > 0)
                    {
                        _log?.LogDebug($"Auto-refreshing {librariesToRefresh.Count} library/libraries on startup");
                        // Refreshes the whole set without forcing. Libraries that
                        // RefreshLibraryAsync finds fresh and non-empty return early without
                        // downloading. The count in the logs is the planned count, not the number
                        // actually downloaded.
                        var success = await RefreshAllLibrariesAsync();
                        
                        // A single failed library makes success false, so workflows are not
                        // reloaded even when the current library itself refreshed.
                        if (success)
                        {
                            _log?.LogDebug($"Successfully auto-refreshed {librariesToRefresh.Count} library/libraries on startup");
                            
                            // Reload workflows from refreshed current library
                            if (WorkflowManager.IsInitialized && librariesToRefresh.Contains(CurrentLibraryId))
                            {
                                var workflowJsons = GetCurrentLibraryWorkflowJsons();
                                WorkflowManager.Instance.LoadWorkflowsFromJsons(workflowJsons);
                                
                                // Update PromptManager fallback values from refreshed library
                                UpdatePromptManagerFallbacks();
                                _log?.LogDebug("Reloaded workflows after auto-refresh of current library");
                            }
                        }
                        else
                        {
                            _log?.LogWarning("Some libraries failed to auto-refresh on startup");
                        }
                    }
                    else
                    {
                        _log?.LogDebug("All libraries are fresh, no auto-refresh needed");
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogError(ex, "Error during automatic library refresh on startup");
                }
            }))();

            _log.LogDebug($"LibraryManager activation completed");
        }

        /// <summary>
        /// Does no work on shutdown; configuration is saved as each change happens rather than
        /// here.
        /// </summary>
        public void ShutdownService()
        {
        }

        /// <summary>
        /// Makes sure the essential library folder exists and registers an empty Library for it,
        /// without touching or saving the configuration.
        /// </summary>
        private void CreateEmptyPermanentLibrary()
        {
            var permanentPath = Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, LibraryDefaults.EssentialWorkflows.Id);
            FilesysUtil.EnsureDirectoryExists(permanentPath);
            
            var permanentLibrary = LibraryDefaults.CreateEmptyEssentialWorkflowsLibrary(permanentPath);
            _libraries[LibraryDefaults.EssentialWorkflows.Id] = permanentLibrary;
            
            _log?.LogDebug("Created empty permanent library at " + permanentPath);
        }

        /// <summary>
        /// Saves the current library configuration to disk
        /// </summary>
        private void SaveConfiguration()
        {
            // Copies the in-memory current id into the configuration before saving, which is how
            // the current library choice reaches disk. Errors are logged and swallowed, so callers
            // cannot tell whether the save succeeded.
            try
            {
                if (_configuration != null)
                {
                    _configuration.CurrentLibraryId = _currentLibraryId;
                    _configuration.Save();
                    _log?.LogTrace("Library configuration saved to {ConfigPath}", LibraryConfiguration.ConfigFilePath);
                }
                else
                {
                    _log?.LogWarning("Cannot save library configuration - configuration is null");
                }
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Failed to save library configuration to {ConfigPath}", LibraryConfiguration.ConfigFilePath);
            }
        }

        /// <summary>
        /// Saves the current workflow ID and persists it to configuration. Called by WorkflowManager when workflow changes.
        /// </summary>
        public void SaveCurrentWorkflow(string workflowId)
        {
            // Stores the workflow id and saves. With no configuration loaded, the id is dropped
            // and SaveConfiguration only logs a warning.
            try
            {
                _configuration?.UpdateCurrentWorkflow(workflowId);
                SaveConfiguration();
                _log?.LogTrace($"Current workflow saved: {workflowId}.");
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, $"Failed to save current workflow: {workflowId}.");
            }
        }

        /// <summary>
        /// Gets the saved current workflow ID from configuration.
        /// </summary>
        public string GetSavedCurrentWorkflowId()
        {
            // Returns null before configuration loads and after a factory reset.
            return _configuration?.CurrentWorkflowId;
        }

        public async Task<bool> AddLibraryFromUrlAsync(string url)
        {
            try
            {
                // The repository id parsed from the URL becomes both the library id and its folder
                // name, so adding the same repository a second time is rejected as a duplicate.
                var parseResult = GitHubClient.ParseGitHubUrl(url);
                var gitHubUrl = parseResult.gitHubUrl;
                var repoId = parseResult.repoId;
                
                if (string.IsNullOrEmpty(gitHubUrl))
                {
                    _log?.LogError($"Invalid GitHub URL format: {url}");
                    return false;
                }

                if (_libraries.ContainsKey(repoId))
                {
                    _log?.LogWarning($"Library with ID '{repoId}' already exists");
                    return false;
                }

                var localPath = Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, repoId);
                FilesysUtil.EnsureDirectoryExists(localPath);

                // First create empty library entry to establish structure
                var emptyLibrary = new Library(repoId, repoId, gitHubUrl, localPath, DateTime.MinValue, null,
                    null, null, null);
                // The placeholder must be in _libraries before refreshing, because
                // RefreshLibraryAsync looks the id up there and fails for unknown ids.
                _libraries[repoId] = emptyLibrary;

                // Download content
                var refreshSuccess = await RefreshLibraryAsync(repoId, forceDownload: true);
                if (!refreshSuccess)
                {
                    // On a failed download only the in-memory entry is removed. The folder created
                    // above stays on disk, and the configuration was never changed. The refresh
                    // has already raised its own failure event.
                    _libraries.Remove(repoId);
                    return false;
                }

                // Get updated library with real data and update display name if available
                var refreshedLibrary = _libraries[repoId];
                // Prefers the manifest name; without one, the id is shown with hyphens turned into
                // spaces, so "anime-styles" becomes "anime styles".
                var displayName = refreshedLibrary.Manifest?.Name ?? repoId.Replace("-", " ");
                
                // Rebuilds the entry only to carry the chosen display name; every other field
                // comes from the refreshed library.
                var updatedLibrary = new Library(repoId, displayName, gitHubUrl, localPath, refreshedLibrary.LastDownload,
                    refreshedLibrary.Manifest,
                    refreshedLibrary.WorkflowJsons,
                    refreshedLibrary.PromptLibrary, refreshedLibrary.StyleImageItems);

                _libraries[repoId] = updatedLibrary;

                // The library enters the configuration only at this point, so a failed add leaves
                // nothing saved.
                _configuration?.AddOrUpdateLibrary(repoId, displayName, gitHubUrl);
                SaveConfiguration();

                OnPropertyChanged(nameof(Libraries));
                _log?.LogInformation($"Added library '{displayName}' ({repoId}), workflows={updatedLibrary.WorkflowJsons.Count}, prompts={updatedLibrary.PromptLibrary.Scene.Count + updatedLibrary.PromptLibrary.Style.Count + updatedLibrary.PromptLibrary.Negative.Count}.");
                
                OnLibraryOperationCompleted(repoId, LibraryOperation.Add, true, $"Added library '{displayName}'");
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, $"Failed to add library from URL: {url}");
                // On an exception the event carries the raw URL as its library id, because the
                // repository id may not have been parsed yet.
                OnLibraryOperationCompleted(url, LibraryOperation.Add, false, $"Failed to add library: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Registers a library by id without downloading anything or creating its folder.
        /// LastDownload starts at DateTime.MinValue and no content is passed in. Unlike the URL
        /// variant, it raises no LibraryOperationCompleted event.
        /// </summary>
        public bool AddLibrary(string id, string displayName, string gitHubUrl)
        {
            try
            {
                if (_libraries.ContainsKey(id))
                {
                    _log?.LogWarning($"Library with ID '{id}' already exists");
                    return false;
                }

                var localPath = Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, id);
                var library = new Library(id, displayName, gitHubUrl, localPath, DateTime.MinValue,
                    null, null, null, null);

                _libraries[id] = library;
                _configuration?.AddOrUpdateLibrary(id, displayName, gitHubUrl);
                SaveConfiguration();

                OnPropertyChanged(nameof(Libraries));
                _log?.LogInformation($"Added library '{displayName}' ({id}).");
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, $"Failed to add library {id}");
                return false;
            }
        }

        /// <summary>
        /// Permanent ids are refused before the existence check. Removal updates the in-memory map
        /// and the configuration. If the removed library was current, the default id becomes
        /// current and the PromptManager fallbacks are refreshed before saving.
        /// </summary>
        public bool RemoveLibrary(string id)
        {
            try
            {
                if (LibraryDefaults.IsPermanentLibrary(id))
                {
                    _log?.LogWarning($"Cannot remove permanent library '{id}'");
                    OnLibraryOperationCompleted(id, LibraryOperation.Remove, false, "Cannot remove permanent library");
                    return false;
                }

                if (!_libraries.ContainsKey(id))
                {
                    _log?.LogWarning($"Library with ID '{id}' does not exist");
                    OnLibraryOperationCompleted(id, LibraryOperation.Remove, false, "Library does not exist");
                    return false;
                }

                _libraries.Remove(id);
                _configuration?.RemoveLibrary(id);

                // The fallback runs before SaveConfiguration, so the saved current id never names
                // the removed library.
                if (_currentLibraryId == id)
                {
                    CurrentLibraryId = LibraryDefaults.DefaultCurrentLibraryId;
                    // Update PromptManager fallback values when falling back to permanent library
                    UpdatePromptManagerFallbacks();
                }

                SaveConfiguration();
                OnPropertyChanged(nameof(Libraries));
                _log?.LogInformation($"Removed library '{id}'.");
                
                OnLibraryOperationCompleted(id, LibraryOperation.Remove, true, $"Removed library '{id}'");
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, $"Failed to remove library {id}");
                OnLibraryOperationCompleted(id, LibraryOperation.Remove, false, $"Failed to remove library: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Rejects unknown ids without changing anything. The id is set first because
        /// UpdatePromptManagerFallbacks reads CurrentLibrary and SaveConfiguration copies
        /// _currentLibraryId, so both see the new library. Workflows are not reloaded here;
        /// SwitchToLibraryAndReloadWorkflows does that.
        /// </summary>
        public bool SwitchToLibrary(string id)
        {
            if (!_libraries.ContainsKey(id))
            {
                _log?.LogWarning($"Cannot switch to library '{id}' - it does not exist");
                OnLibraryOperationCompleted(id, LibraryOperation.Switch, false, "Library does not exist");
                return false;
            }

            var library = _libraries[id];
            CurrentLibraryId = id;
            // Update PromptManager fallback values when library is switched
            UpdatePromptManagerFallbacks();
            SaveConfiguration();
            _log?.LogDebug($"Switched to library: {library.DisplayName} ({id}), workflows={library.WorkflowJsons.Count}.");
            
            OnLibraryOperationCompleted(id, LibraryOperation.Switch, true, $"Switched to library '{library.DisplayName}'");
            return true;
        }

        /// <summary>
        /// Decides whether a download is needed and hands the work to AtomicRefreshLibraryAsync. An
        /// unknown id returns false and raises a failure event.
        /// </summary>
        public async Task<bool> RefreshLibraryAsync(string id, bool forceDownload = false)
        {
            if (!_libraries.TryGetValue(id, out var library))
            {
                _log?.LogWarning($"Cannot refresh library '{id}' - it does not exist");
                OnLibraryOperationCompleted(id, LibraryOperation.Refresh, false, "Library does not exist");
                return false;
            }

            // Check if we need to update (return true if already fresh and not forcing)
             // Always refresh if library is empty - empty libraries are always considered stale
            var isEmpty = library.WorkflowJsons.Count == 0 && 
                         (library.PromptLibrary?.Scene?.Count ?? 0) == 0 &&
                         (library.PromptLibrary?.Style?.Count ?? 0) == 0 &&
                         (library.PromptLibrary?.Negative?.Count ?? 0) == 0;
        
            // Emptiness overrides freshness, so an empty library is downloaded even when it was
            // fetched recently. A refresh skipped as fresh still counts as success and raises no
            // event.
            if (!forceDownload && !isEmpty && library.IsContentFresh(CacheExpiry))
            {
                _log?.LogDebug("Library '{id}' is still fresh (expires {DateTime:yyyy-MM-dd HH:mm:ss}), skipping download", 
                    id, library.LastDownload.Add(CacheExpiry));
                return true;
            }
            
            if (isEmpty)
            {
                _log?.LogDebug("Library '{id}' is empty, forcing refresh regardless of cache expiry", id);
            }
            else if (forceDownload)
            {
                _log?.LogDebug("Library '{id}' force refresh requested, ignoring cache expiry", id);
            }
            else
            {
                _log?.LogDebug("Library '{id}' is stale (last updated {DateTime:yyyy-MM-dd HH:mm:ss}), refreshing", 
                    id, library.LastDownload);
            }

            // Use atomic refresh to prevent race conditions
            return await AtomicRefreshLibraryAsync(library);
        }

        /// <summary>
        /// Performs atomic library refresh using temporary directory to prevent file access conflicts
        /// </summary>
        private async Task<bool> AtomicRefreshLibraryAsync(Library library)
        {
            // The temporary folder name includes a new GUID, so repeated or overlapping refreshes
            // of the same id do not share a temporary folder.
            var tempPath = Path.Combine(Path.GetTempPath(), $"pseudorandom_library_{library.Id}_{Guid.NewGuid()}");
            // The backup sits beside the library folder and is named with the local time to the
            // second in yyyyMMdd_HHmmss form.
            var backupPath = library.LocalPath + "_backup_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");

            _log?.LogDebug($"Starting atomic refresh for library '{library.Id}' using temp path: {tempPath}");

            // Clear validation warning tracking for this library so fresh download can trigger new warnings if needed
            PromptLibrary.ClearWarningTracking(library.Id);

            try
            {
                // Step 1: Download to temporary directory
                var tempLibrary = new Library(library.Id, library.DisplayName, library.GitHubUrl, tempPath, DateTime.Now,
                                            library.Manifest, null, null, null); // Don't pass existing data for temp refresh
                
                _log?.LogDebug($"Downloading library '{library.Id}' to temporary location...");
                // The temporary Library carries no content but keeps the old manifest.
                // DownloadLibraryAsync fills tempPath and returns the Library whose id, name, URL,
                // LastDownload and manifest are used for the final entry.
                var (downloadSuccess, refreshedLibrary) = await GitHubClient.DownloadLibraryAsync(tempLibrary, _log);
                
                if (!downloadSuccess)
                {
                    _log?.LogDebug($"Failed to download library '{library.Id}' to temporary location");
                    OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, "Download to temporary location failed");
                    return false;
                }

                // Step 2: Validate the downloaded content
                _log?.LogDebug($"Validating downloaded content for library '{library.Id}'...");
                // Validates the temporary folder so bad content is rejected while the live folder
                // is untouched; both failures up to here return before any folder is renamed.
                var tempContentData = ContentLoader.LoadLibraryContentData(tempPath, _log);
                if (!ValidateLibraryContent(library.Id, tempContentData, tempPath))
                {
                    _log?.LogDebug($"Downloaded content validation failed for library '{library.Id}'");
                    OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, "Downloaded content validation failed");
                    return false;
                }

                // Step 3: Atomic replacement
                _log?.LogDebug($"Performing atomic replacement for library '{library.Id}'...");
                
                // First, rename existing directory to backup (if it exists)
                if (Directory.Exists(library.LocalPath))
                {
                    try
                    {
                        // Renaming instead of deleting keeps the old content recoverable until the
                        // new folder is in place. When no folder exists at LocalPath, the backup
                        // step is skipped.
                        Directory.Move(library.LocalPath, backupPath);
                        _log?.LogDebug($"Created backup of existing library at: {backupPath}");
                    }
                    catch (Exception ex)
                    {
                        _log?.LogError(ex, $"Failed to create backup for library '{library.Id}' at {backupPath}");
                        OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, "Failed to create backup of existing content");
                        return false;
                    }
                }

                // Move new content into the final location
                try
                {
                    // If this move fails, the code moves the backup back, returning the folder to
                    // its old content while the in-memory entry stays unchanged.
                    Directory.Move(tempPath, library.LocalPath);
                    _log?.LogDebug($"Successfully moved temp content to final location for library '{library.Id}'");
                }
                catch (Exception ex)
                {
                    _log?.LogError(ex, $"Failed to move temp content to final location for library '{library.Id}'");
                    
                    // Try to restore backup if move fails
                    if (Directory.Exists(backupPath))
                    {
                        try
                        {
                            Directory.Move(backupPath, library.LocalPath);
                            _log?.LogInformation($"Restored backup content for library '{library.Id}'");
                        }
                        catch (Exception restoreEx)
                        {
                            _log?.LogError(restoreEx, $"Failed to restore backup for library '{library.Id}' - manual intervention may be required");
                        }
                    }
                    
                    OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, "Failed to move downloaded content to final location");
                    return false;
                }

                // Step 4: Load the new content into memory
                var finalContentData = ContentLoader.LoadLibraryContentData(library.LocalPath, _log, library.Id);
                
                // Takes the metadata from the download result but sets LocalPath to the real
                // folder instead of the temporary path the download used.
                var finalLibrary = new Library(refreshedLibrary.Id, refreshedLibrary.DisplayName,
                    refreshedLibrary.GitHubUrl, library.LocalPath, refreshedLibrary.LastDownload,
                    refreshedLibrary.Manifest,
                    finalContentData.WorkflowJsons,
                    finalContentData.PromptLibrary, finalContentData.StyleImageItems);

                _libraries[library.Id] = finalLibrary;
                // The configuration receives DateTime.Now, while the in-memory entry keeps the
                // LastDownload returned by the download.
                _configuration?.UpdateLastDownload(library.Id, DateTime.Now);
                SaveConfiguration();

                OnPropertyChanged(nameof(Libraries));
                OnPropertyChanged(nameof(CurrentLibrary));  // Trigger UI refresh for current library display
                // Fallbacks are refreshed only for the current library, because
                // UpdatePromptManagerFallbacks reads only CurrentLibrary.
                if (library.Id == CurrentLibraryId)
                {
                    UpdatePromptManagerFallbacks();
                }

                // Step 5: Cleanup backup
                try
                {
                    // The backup is removed only after the new content is loaded and saved. An
                    // exception before this point sends control to a catch below and leaves the
                    // backup folder on disk.
                    if (Directory.Exists(backupPath))
                    {
                        FilesysUtil.ClearDirectory(backupPath);
                        Directory.Delete(backupPath);
                        _log?.LogDebug($"Cleaned up backup directory for library '{library.Id}'");
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(ex, $"Failed to cleanup backup directory for library '{library.Id}' - can be manually deleted: {backupPath}");
                    // Don't fail the entire refresh operation for cleanup issues
                }

                // Refresh GitHub token status indicators when no manual token is set
                if (string.IsNullOrWhiteSpace(GitHubToken))
                {
                    // Raised after each successful refresh when no token is stored, so bound token
                    // status views read their values again.
                    OnPropertyChanged(nameof(GitHubToken));
                    OnPropertyChanged(nameof(HasGitHubToken));
                    OnPropertyChanged(nameof(RateLimitStatus));
                }

                _log?.LogInformation($"Successfully refreshed library '{library.Id}': workflows={finalContentData.WorkflowJsons.Count}, prompts={finalContentData.PromptLibrary.Scene.Count + finalContentData.PromptLibrary.Style.Count + finalContentData.PromptLibrary.Negative.Count}, images={finalContentData.StyleImageItems.Count}");
                
                OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, true, $"Library '{library.DisplayName}' refreshed successfully");
                return true;
            }
            catch (GitHubAuthenticationException authEx)
            {
                // The GitHub and download exceptions pass their own message straight into the
                // event, while the general catch below adds an "Unexpected error" prefix.
                _log?.LogError($"GitHub authentication failed while refreshing library '{library.Id}': {authEx.Message}");
                OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, authEx.Message);
                return false;
            }
            catch (GitHubRateLimitException rateLimitEx)
            {
                _log?.LogError($"GitHub rate limit exceeded while refreshing library '{library.Id}': {rateLimitEx.Message}");
                OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, rateLimitEx.Message);
                return false;
            }
            catch (LibraryDownloadException downloadEx)
            {
                _log?.LogError($"Library download failed for '{library.Id}': {downloadEx.Message}");
                OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, downloadEx.Message);
                return false;
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, $"Unexpected error during atomic refresh of library '{library.Id}'");
                OnLibraryOperationCompleted(library.Id, LibraryOperation.Refresh, false, $"Unexpected error: {ex.Message}");
                return false;
            }
            finally
            {
                // Always cleanup temp directory
                try
                {
                    // Runs on every path. After a successful swap, the temporary folder has
                    // already been moved away and nothing is deleted here.
                    if (Directory.Exists(tempPath))
                    {
                        FilesysUtil.ClearDirectory(tempPath);
                        Directory.Delete(tempPath);
                        _log?.LogDebug($"Cleaned up temp directory: {tempPath}");
                    }
                }
                catch (Exception ex)
                {
                    _log?.LogWarning(ex, $"Failed to cleanup temp directory: {tempPath}");
                }
            }
        }

        /// <summary>
        /// Validates that downloaded library content is valid and complete
        /// </summary>
        private bool ValidateLibraryContent(string libraryId, LibraryContentData contentData, string contentPath)
        {
            // Accepts content when LIBRARY.json exists in the folder and the first three workflow
            // JSON strings parse as JSON objects; later workflows and the prompts are not checked.
            // A library with no workflows passes as long as LIBRARY.json is present. Any exception
            // counts as a failed validation rather than propagating.
            try
            {
                    // Count the downloaded content items
                    var totalContentItems = contentData.WorkflowJsons.Count +
                                           (contentData.PromptLibrary?.Scene?.Count ?? 0) +
                                           (contentData.PromptLibrary?.Style?.Count ?? 0) +
                                           (contentData.PromptLibrary?.Negative?.Count ?? 0);
                
                // Validate basic library structure - fail on missing LIBRARY.json
                var libraryJsonPath = Path.Combine(contentPath, "LIBRARY.json");
                // The item count above is used only in the success log; LIBRARY.json is the only
                // structural requirement.
                if (!File.Exists(libraryJsonPath))
                {
                    _log?.LogDebug($"Library '{libraryId}' validation failed: LIBRARY.json not found");
                    return false;
                }

                // Basic JSON structure validation - ensure files exist and are readable
                foreach (var workflow in contentData.WorkflowJsons.Take(3)) // Sanity check first few
                {
                    try
                    {
                        // JObject.Parse throws on malformed text or a root that is not an object,
                        // and the catch below turns that into a failed validation.
                        var json = Newtonsoft.Json.Linq.JObject.Parse(workflow.Value);
                        // Just check it parses as valid JSON - don't validate deep structure here
                        if (json == null)
                        {
                            _log?.LogDebug($"Library '{libraryId}' validation failed: invalid JSON in workflow {workflow.Key}");
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _log?.LogDebug(ex, $"Library '{libraryId}' validation failed: JSON parsing error in workflow {workflow.Key}");
                        return false;
                    }
                }

                _log?.LogDebug($"Library '{libraryId}' content validation passed: {totalContentItems} total items, {contentData.WorkflowJsons.Count} workflows");
                return true;
            }
            catch (Exception ex)
            {
                _log?.LogDebug(ex, $"Library '{libraryId}' validation failed with exception");
                return false;
            }
        }

        /// <summary>
        /// Refreshes libraries one after another rather than in parallel, and keeps going after a
        /// failure. The result is true only if every refresh returned true, including those skipped
        /// as fresh. IsRefreshingLibraries is cleared in finally, so an exception cannot leave it
        /// set.
        /// </summary>
        public async Task<bool> RefreshAllLibrariesAsync(bool forceDownload = false)
        {
            IsRefreshingLibraries = true;

            bool allSuccess = true;
            try
            {
                // Copies the ids first, because each refresh replaces dictionary entries across
                // awaits; the loop then works from a fixed list.
                var libraryIds = _libraries.Keys.ToList();
                foreach (var id in libraryIds)
                {
                    if (!await RefreshLibraryAsync(id, forceDownload))
                    {
                        allSuccess = false;
                    }
                }
                return allSuccess;
            }
            finally
            {
                IsRefreshingLibraries = false;
            }
        }


        /// <summary>
        /// Gets workflow JSON data from the current library for deserialization.
        /// This is the preferred method for loading workflows to avoid object identity issues.
        /// </summary>
        public List<(string json, string libraryId, string fileId)> GetCurrentLibraryWorkflowJsons()
        {
            // Reads CurrentLibrary once, so the null check and the call use the same instance.
            // With no current library, an empty list is returned instead of null.
            var library = CurrentLibrary;
            if (library != null)
            {
                return library.GetWorkflowJsonsForDeserialization();
            }

            return new List<(string json, string libraryId, string fileId)>();
        }

        /// <summary>
        /// Get available style images from the current library
        /// </summary>
        public List<LibraryStyleImageItem> GetAvailableStyleImages()
        {
            // Returns an empty list rather than null when there is no current library.
            var library = CurrentLibrary;
            if (library != null)
            {
                var items = library.GetStyleImageItems();
                _log?.LogDebug($"GetAvailableStyleImages: Found {items.Count} style image items from library '{library.DisplayName}'");
                return items;
            }
            return new List<LibraryStyleImageItem>();
        }

        /// <summary>
        /// Get a specific style image item by ID from the current library
        /// </summary>
        public LibraryStyleImageItem GetStyleImageItem(string id)
        {
            // This and the next two accessors return null when there is no current library.
            return CurrentLibrary?.GetStyleImageItem(id);
        }

        /// <summary>
        /// Get the default style image item from the current library
        /// </summary>
        public LibraryStyleImageItem GetDefaultStyleImageItem()
        {
            return CurrentLibrary?.GetDefaultStyleImageItem();
        }

        /// <summary>
        /// Load a style image from the current library
        /// </summary>
        public SKBitmap LoadStyleImage(string id)
        {
            return CurrentLibrary?.GetStyleImage(id);
        }

        /// <summary>
        /// Switch to a library and reload workflows. Call this from UI after library switch.
        /// </summary>
        public bool SwitchToLibraryAndReloadWorkflows(string libraryId)
        {
            // Returns true after a successful switch even when WorkflowManager is not initialized
            // and nothing is reloaded.
            if (SwitchToLibrary(libraryId))
            {
                // Reload workflows after library switch using fresh JSON data
                if (WorkflowManager.IsInitialized)
                {
                    var workflowJsons = GetCurrentLibraryWorkflowJsons();
                    WorkflowManager.Instance.LoadWorkflowsFromJsons(workflowJsons);
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Refresh the current library and reload workflows with fresh JSON data. Call this from UI for current library refresh.
        /// </summary>
        public async Task<bool> RefreshCurrentLibraryAndReloadWorkflowsAsync()
        {
            try
            {
                // Captured only for the null check; the refresh looks the library up again by id.
                var currentLibrary = CurrentLibrary;
                if (currentLibrary == null)
                {
                    _log?.LogWarning("No current library to refresh");
                    return false;
                }

                // The refresh is not forced, so a fresh, non-empty current library skips the
                // download but still returns true, and workflows and fallbacks are reloaded
                // anyway.
                var success = await RefreshLibraryAsync(CurrentLibraryId);

                if (success && WorkflowManager.IsInitialized)
                {
                    // Reload workflows with fresh JSON data after library refresh
                    var workflowJsons = GetCurrentLibraryWorkflowJsons();
                    WorkflowManager.Instance.LoadWorkflowsFromJsons(workflowJsons);
                    
                    // Update PromptManager fallback values from refreshed library
                    UpdatePromptManagerFallbacks();
                }

                return success;
            }
            catch (Exception ex)
            {
                // Catches errors from reloading workflows as well as any that escape the refresh.
                _log?.LogError(ex, "Error refreshing current library and reloading workflows");
                return false;
            }
        }

        /// <summary>
        /// Raises the LibraryOperationCompleted event with the specified parameters.
        /// </summary>
        private void OnLibraryOperationCompleted(string libraryId, LibraryOperation operation, bool success, string message = null)
        {
            // Listeners run synchronously inside the calling operation, before that operation
            // returns its result.
            LibraryOperationCompleted?.Invoke(this, new LibraryOperationEventArgs(libraryId, operation, success, message));
        }

        public TimeSpan GetCacheExpiry()
        {
            return CacheExpiry;
        }

        /// <summary>
        /// Passes the TimeSpan to the configuration and saves; CacheExpiry then reads the
        /// configured hours back. With no configuration loaded, the new value is dropped and
        /// CacheExpiry stays at 24 hours.
        /// </summary>
        public void SetCacheExpiry(TimeSpan expiry)
        {
            try
            {
                _configuration?.UpdateCacheExpiry(expiry);
                SaveConfiguration();
                OnPropertyChanged(nameof(CacheExpiry));
                _log?.LogDebug($"Cache expiry updated to {expiry.TotalHours} hours");
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Failed to update cache expiry");
            }
        }


        public string GetStoragePath()
        {
            // Root folder under which the add methods create one subfolder per library id.
            return FileSystemHelper.ManagedWorkflowsDirectory;
        }

        /// <summary>
        /// Clears all cached library data from disk
        /// </summary>
        private void ClearCache()
        {
            // Clears each library folder in turn, logging and skipping any that fail so the rest
            // are still cleared. It reads LocalPath from _libraries, so it must run while the
            // dictionary still holds the libraries.
            try
            {
                // Remove cached directories for all libraries
                foreach (var library in _libraries.Values)
                {
                    try
                    {
                        FilesysUtil.ClearDirectory(library.LocalPath);
                        _log?.LogDebug($"Cleared cache for library: {library.Id}");
                    }
                    catch (Exception ex)
                    {
                        _log?.LogWarning(ex, $"Failed to clear cache for library: {library.Id}");
                    }
                }
                
                _log?.LogDebug("Library cache cleared successfully");
            }
            catch (Exception ex)
            {
                _log?.LogError(ex, "Failed to clear library cache");
            }
        }

        /// <summary>
        /// Determines if a library is permanent (cannot be removed)
        /// </summary>
        public bool IsLibraryPermanent(string libraryId)
        {
            // Applies the same rule that RemoveLibrary checks before removing a library.
            return LibraryDefaults.IsPermanentLibrary(libraryId);
        }

        /// <summary>
        /// Gets the current state of a library
        /// </summary>
        public LibraryStatus GetLibraryStatus(string libraryId)
        {
            // Checks in a fixed order. An unknown id is NotFound, and emptiness wins over age, so
            // a library that is both empty and old reports Empty. Only a non-empty, non-stale
            // library is Available.
            if (!_libraries.TryGetValue(libraryId, out var library))
            {
                return LibraryStatus.NotFound;
            }

            if (library.IsEmpty)
            {
                return LibraryStatus.Empty;
            }

            if (library.IsStale(CacheExpiry))
            {
                return LibraryStatus.Stale;
            }

            return LibraryStatus.Available;
        }

        /// <summary>
        /// Clears all library data for factory reset - permanently removes all library downloads and configurations
        /// </summary>
        public void ClearLibraryDataForFactoryReset()
        {
            // Runs three steps in order. Cache folders are cleared while _libraries still lists
            // their paths, then the configuration files are deleted, then memory is reset. Any
            // failure is logged and rethrown. _log is used without a null check, so
            // InitializeService must have run first.
            try
            {
                _log.LogDebug("Clearing all library data for factory reset");

                // Clear library cache directories
                ClearCache();
                
                // Clear library configuration file
                ClearLibraryConfiguration();
                
                // Reset to default state
                ResetToDefaultState();

                _log.LogDebug("Library data cleared successfully for factory reset");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to clear library data for factory reset");
                throw;
            }
        }

        /// <summary>
        /// Clears the library configuration file and related cache directories
        /// </summary>
        private void ClearLibraryConfiguration()
        {
            try
            {
                // Deletes library_config.json in the base app data folder, then each directory
                // there whose name starts with library_. A directory that cannot be deleted is
                // logged and skipped, while other errors are rethrown.
                var localAppData = FilesysUtil.BaseAppDataFolder;
                
                // Clear library configuration file
                var configFile = Path.Combine(localAppData, "library_config.json");
                if (File.Exists(configFile))
                {
                    File.Delete(configFile);
                    _log.LogDebug("Deleted library configuration file: {ConfigPath}", configFile);
                }

                // Clear any other library-related cache files
                if (Directory.Exists(localAppData))
                {
                    var libraryDirs = Directory.GetDirectories(localAppData, "library_*");
                    foreach (var dir in libraryDirs)
                    {
                        try
                        {
                            // The recursive flag removes the directory together with all of its
                            // contents.
                            Directory.Delete(dir, true);
                            _log.LogDebug("Deleted library cache directory: {CacheDir}", dir);
                        }
                        catch (Exception ex)
                        {
                            _log.LogWarning(ex, "Failed to delete library cache directory: {CacheDir}", dir);
                        }
                    }
                }

                _log.LogDebug("Library configuration cleared successfully");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Error clearing library configuration");
                throw;
            }
        }

        /// <summary>
        /// Resets the library manager state to default (empty)
        /// </summary>
        private void ResetToDefaultState()
        {
            // Leaves the manager with no libraries, no current id and no configuration. The field
            // is assigned directly, so the CurrentLibraryId setter's notification and trace do not
            // run, and CurrentLibrary is notified explicitly instead. Afterwards CurrentLibrary
            // returns null, UpdatePromptManagerFallbacks does nothing, and SaveConfiguration only
            // logs a warning.
            try
            {
                // Clear all loaded libraries
                _libraries.Clear();
                
                // Reset current library and configuration
                _currentLibraryId = null;
                _configuration = null;
                
                // Notify UI that library state has changed
                OnPropertyChanged(nameof(Libraries));
                OnPropertyChanged(nameof(CurrentLibrary));
                
                _log.LogDebug("Library state reset to defaults");
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Error resetting library state to defaults");
                throw;
            }
        }

        /// <summary>
        /// Updates PromptManager fallback values from current library's default prompt titles
        /// This should be called when libraries are loaded, switched, or refreshed
        /// </summary>
        private void UpdatePromptManagerFallbacks()
        {
            // Does nothing until PromptManager is initialized and a configuration is loaded. It
            // prefers the current library's own defaults and uses the configuration's stored
            // fallbacks only when there is no current library or it has no prompt library.
            if (PromptManager.IsInitialized && _configuration != null)
            {
                var currentLibrary = CurrentLibrary;
                if (currentLibrary?.PromptLibrary != null)
                {
                    // Get the default titles from the current library
                    var sceneDefault = currentLibrary.PromptLibrary.GetSceneDefault();
                    var styleDefault = currentLibrary.PromptLibrary.GetStyleDefault();
                    var negativeDefault = currentLibrary.PromptLibrary.GetNegativeDefault();
                    var styleImageDefault = currentLibrary.PromptLibrary.GetStyleImageDefault();
                    
                    // Update the PromptManager's fallback values from the library's defaults
                    PromptManager.Instance.SetFallbackValues(sceneDefault, styleDefault, negativeDefault, styleImageDefault);
                    _log?.LogTrace("Updated PromptManager fallback values from library '{CurrentLibraryId}' defaults: scene='{SceneDefault}', style='{StyleDefault}', negative='{NegativeDefault}', style_image={HasStyleImage}", CurrentLibraryId, sceneDefault, styleDefault, negativeDefault, styleImageDefault != null);
                }
                else
                {
                    // Fallback to configuration defaults if no library is available
                    PromptManager.Instance.SetFallbackValues(
                        _configuration.ScenePromptFallback,
                        _configuration.StylePromptFallback,
                        _configuration.NegativePromptFallback,
                        _configuration.StyleImageFallback);
                    _log?.LogTrace("Updated PromptManager fallback values from configuration defaults");
                }
            }
        }
    }
}
