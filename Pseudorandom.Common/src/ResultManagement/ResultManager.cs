using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common;
using Pseudorandom.Common.ResultManagement;
using Eto.Forms;
using Newtonsoft.Json;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.Properties;
using SkiaSharp;

namespace Pseudorandom.Common.ResultManagement
{
    /// <summary>
    /// Service for managing RenderResult files including creation, listing, and file operations.
    /// Handles both GUI and headless contexts with proper thread safety.
    /// PERFORMANCE: Supports large collections (10,000+ results) with lazy loading paths and no automatic loading.
    /// </summary>
    public class ResultManager : BaseManagerSingleton<ResultManager>, IStartupService
    {
        #region Private Fields
        
        /// <summary>
        /// Registry of all available results sorted by modified date (newest first).
        /// Includes only PNG files in the result directory that contain valid Pseudorandom metadata.
        /// </summary>
        private List<string> _fileRegistry;
        
        /// <summary>
        /// Nothing shown ever sets this flag; it only backs IsLoadingResults.
        /// </summary>
        private bool _isLoadingResults;
        
        private string _resultPath;
        
        private readonly object _saveLock = new object();
        
        private ILogger _log;
        #endregion
        
        
        #region Public Properties
        
        /// <summary>
        /// Complete list of all available results in the ResultPath folder (read-only).
        /// Only PNG files with Pseudorandom metadata are included.
        /// </summary>
        public IReadOnlyList<string> FileRegistry => _fileRegistry?.AsReadOnly() ?? new List<string>().AsReadOnly();
        
        /// <summary>
        /// RenderResults of the files in FileRegistry, in the same order. Built on the first read
        /// after each registry change, so the same instances (and their loaded metadata) are
        /// returned until then.
        /// </summary>
        public List<RenderResult> RenderResultsList => _renderResultsList ??= _fileRegistry.Select(f => RenderResult.FromFilePath(f)).ToList();
        private List<RenderResult> _renderResultsList;

        /// <summary>
        /// Every folder ResultPath was set to, oldest first; a folder reached by stepping back or
        /// forward through this list (PreviousDirectoryClickNum steps back from the newest entry)
        /// is not added again.
        /// </summary>
        public List<string> ResultPathHistory { get; } = new List<string>();
        public int PreviousDirectoryClickNum { get; set; }

        /// <summary>
        /// True if currently loading results from file system.
        /// </summary>
        public bool IsLoadingResults 
        { 
            // Setting this raises a change notification and writes a log entry even when the value
            // has not changed.
            get => _isLoadingResults;
            private set 
            { 
                _isLoadingResults = value;
                OnPropertyChanged(nameof(IsLoadingResults));
                _log.LogTrace($"IsLoadingResults changed to {_isLoadingResults}.");
            }
        }
        
        
        /// <summary>
        /// The root directory where result files are stored and managed.
        /// Changes to this path will automatically reload the results collection.
        /// </summary>
        public string ResultPath
        {
            // Before InitializeService runs, _log is null, so this setter must not be used until
            // logging is set up.
            get => _resultPath;
            set
            {
                string trimmedValue = value?.Trim();
                _log.LogTrace("ResultPath attempting to change to '"+trimmedValue+"'");

                // An invalid value is rejected with a message box, and the change notification is
                // raised anyway so bound controls fall back to the stored value. This needs a UI
                // context.
                if (string.IsNullOrEmpty(trimmedValue))
                {
                    _log.LogWarning("Path cannot be null or empty");

                    MessageBox.Show(
                        "Path cannot be empty. Please enter a valid directory path.", 
                        "Invalid Path",
                        MessageBoxType.Warning);
                    
                    // Reset property to indicate change is not allowed
                    OnPropertyChanged(nameof(ResultPath));
                    return;
                }
        
                if (!FilesysUtil.IsValidDirectory(trimmedValue))
                {
                    _log.LogWarning("Invalid file path: '{0}'",trimmedValue);

                    // Show user-friendly error and reset the property
                    MessageBox.Show(
                        $"The path '{trimmedValue}' is invalid and could not be used.\n\n" +
                        "Please select a valid directory that exists and is accessible.\n\n" +
                        "The setting has been reset to the previous valid value.",
                        "Invalid Path",
                        MessageBoxType.Warning);
                    
                    // Reset property to indicate change is not allowed
                    OnPropertyChanged(nameof(ResultPath));
                    return;
                }
                
                // An unchanged path returns early, so reassigning the same folder does not rescan
                // it or save the settings.
                if (_resultPath == trimmedValue) return;
                {
                    // The path is stored before LoadFileRegistry runs because the scan reads
                    // ResultPath. The settings are saved last, so a new folder persists only if it
                    // got this far.
                    _resultPath = trimmedValue;
                    if (ResultPathHistory.ElementAtOrDefault(ResultPathHistory.Count - PreviousDirectoryClickNum - 1) != trimmedValue)
                        ResultPathHistory.Add(trimmedValue);
                    LoadFileRegistry();
                    OnPropertyChanged(nameof(ResultPath));
                    _log.LogTrace("ResultPath changed to '"+_resultPath+"'");

                    Settings.Default.ResultPath = trimmedValue;
                    Settings.Default.Save();
                    
                }
            
            }
        }

        #endregion
        
        #region Events

        /// <summary>
        /// Raised when SaveEndpointResults has saved a new result,
        /// so the results window can refresh the result list and select the newest one.
        /// </summary>
        public event Action<RenderResult> OnNewResultCreated;

        #endregion
        
        
        #region Constructors
        /// <summary>
        /// Initialize the singleton instance
        /// </summary>
        public new static void Initialize()
        {
            // The instance is created here, but fields such as _log and _fileRegistry are only set
            // in InitializeService.
            BaseManagerSingleton<ResultManager>.Initialize(new ResultManager());
        }
        
        /// <summary>
        /// Private constructor for singleton pattern
        /// </summary>
        private ResultManager()
        {
        }
        
        #endregion
        
        #region IStartupService Implementation
        
        /// <summary>
        /// Gets the startup phase of this service
        /// </summary>
        public StartupPhase Phase => StartupPhase.Foundation;
        
        /// <summary>
        /// Establishes basic infrastructure and settings
        /// </summary>
        public void InitializeService()
        {
            // Setup logging
            _log = CentralManager.Instance.loggerFactory.CreateLogger<ResultManager>();

            // Setup file registry eagerly
            _fileRegistry = new List<string>();

            // Initialize default directory (user's Documents folder + "Pseudorandom")
            ResultPath = string.IsNullOrEmpty(Settings.Default.ResultPath) || !FilesysUtil.IsValidDirectory(Settings.Default.ResultPath.Trim())
                ? FilesysUtil.EnsureDirectoryExists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Pseudorandom"))
                : Settings.Default.ResultPath;

            // Load existing results
            LoadFileRegistry(); // Scan for existing files first (fast)
            // This scans the folder again immediately after the previous call, and the ResultPath
            // setter may already have scanned it, so startup can run up to three full scans.
            RefreshFileRegistry(); // Refresh file registry paths (fast)

            _log.LogDebug("ResultManager initialization completed");
        }
        
        /// <summary>
        /// Connects to other services and starts processing
        /// </summary>
        public void ActivateService()
        {
            // Nothing runs at activation; all setup happens during the Foundation phase.
            _log.LogDebug("ResultManager activation completed");
        }
        
        /// <summary>
        /// Cleans up resources and reverses Initialize setup
        /// </summary>
        public void ShutdownService()
        {
        }
        #endregion
        
        
        
        #region Public Methods


        /// <summary>
        /// Saves endpoint results to a PNG file with embedded metadata and returns a RenderResult.
        /// This method is specifically for endpoint results that come with serialized snapshots and workflows.
        /// </summary>
        /// <param name="img">The rendered image bitmap</param>
        /// <param name="snapshot">The Snapshot data from the endpoint</param>
        /// <param name="workflow">The Workflow data from the endpoint</param>
        /// <param name="seed">The seed value from the endpoint</param>
        /// <param name="timings">Optional timing information from endpoint</param>
        /// <param name="environmental">Optional environmental context from endpoint</param>
        /// <returns>A new RenderResult containing the saved results with embedded metadata, or null if saving fails</returns>
        public RenderResult SaveEndpointResults(SKBitmap img, Snapshot snapshot, Workflow workflow, int seed, JobTimingsInfo timings = null, JobEnvironmentalInfo environmental = null)
        {
            // Any failure, including a validation exception from FromEndpointResults, is logged
            // and turned into null, and the event is not raised.
            try
            {
                RenderResult result;
                lock (_saveLock)
                {
                    // Generate a  filename using timestamp
                    string filename = $"{DateTime.Now:yyMMddHHmmssfff}.png";
                    // The file name is the local time to the millisecond (for example
                    // 250102143005123.png). Two saves in the same millisecond get a numbered suffix
                    // on the second name, so neither overwrites the other.
                    string output = Path.Combine(ResultPath, filename);
                    for (int n = 1; File.Exists(output) || _fileRegistry.Contains(output); n++)
                        output = Path.Combine(ResultPath, $"{Path.GetFileNameWithoutExtension(filename)}_{n}.png");
                
                    result = RenderResult.FromEndpointResults(img, snapshot, workflow, seed, output, timings, environmental);
                
                    // Instead of full refresh, just add the new result to the start of the registry
                    AddNewResult(output);
                }
                
                // Fire event to notify subscribers that a new result has been created
                OnNewResultCreated?.Invoke(result);
                
                // Return the new RenderResult
                return result;

            }
            catch (Exception ex)
            {
                _log.LogError("Error saving endpoint results: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Adds a new result file to the beginning of the registry (newest first).
        /// This avoids the need to scan the entire directory for performance.
        /// </summary>
        /// <param name="filePath">The new result file to add</param>
        private void AddNewResult(string filePath)
        {
            // The new file is inserted at the front without rescanning, which keeps the
            // newest-first order of the registry. A later rescan orders files by last-write time
            // instead.
            _fileRegistry.Insert(0, filePath); // Add at the beginning (newest first)
            _renderResultsList = null;
            OnPropertyChanged(nameof(FileRegistry));
            OnPropertyChanged(nameof(RenderResultsList));
            _log.LogTrace($"Added new result to registry: {Path.GetFileName(filePath)}");
        }
        
        
        /// <summary>
        /// Refreshes the file registry by rescanning the result path.
        /// </summary>
        public void RefreshFileRegistry()
        {
            // The counts before and after are only used for the log; a negative change means files
            // were removed or lost their metadata.
            int previousCount = _fileRegistry?.Count ?? 0;
            _log.LogDebug($"RefreshFileRegistry: Refreshing file registry (was {previousCount} files)");
            
            LoadFileRegistry(); // Refresh file registry paths
            
            int newCount = _fileRegistry?.Count ?? 0;
            _log.LogDebug($"RefreshFileRegistry: Completed - {newCount} files (changed: {newCount - previousCount:+0;-0;0})");
        }
        
        /// <summary>
        /// Quick scan for PNG files in the ResultPath that contain valid Pseudorandom metadata.
        /// Files are sorted by last write date with newest first.
        /// PERFORMANCE: Filters out non-Pseudorandom PNG files to show only user-generated results.
        /// </summary>
        private void LoadFileRegistry()
        {
            // A missing folder leaves the existing registry untouched instead of clearing it.
            if (string.IsNullOrEmpty(ResultPath) || !Directory.Exists(ResultPath))
            {
                _log.LogWarning("LoadFileRegistry: ResultPath is not set or directory does not exist: {0}", ResultPath);
                return;
            }

            var stopwatch = Stopwatch.StartNew();
            
            try
            {
                // The list is cleared before enumerating, so if an exception occurs the registry
                // may stay empty or only partly filled until the next scan.
                _fileRegistry.Clear();

                // Get all PNG files and sort by last write time (newest first)
                var pngFiles = Directory.GetFiles(ResultPath, "*.png")
                    .OrderByDescending(f => File.GetLastWriteTime(f))
                    .ToArray();

                // Every PNG file is opened to check for metadata, so the scan takes time in
                // proportion to the number of files in the folder.
                int validCount = 0;
                int skippedCount = 0;

                foreach (string file in pngFiles)
                {
                    // CRITICAL: Only include PNG files that contain Pseudorandom metadata
                    // This filters out non-Pseudorandom PNG files in the result directory
                    if (PngMetadataUtil.ContainsMetadata(file))
                    {
                        _fileRegistry.Add(file);
                        validCount++;
                    }
                    else
                    {
                        skippedCount++;
                    }
                }
                
                stopwatch.Stop();
                if (skippedCount > 0)
                {
                    _log.LogDebug($"LoadFileRegistry: {validCount} valid files from {pngFiles.Length} total ({skippedCount} skipped) in {stopwatch.ElapsedMilliseconds}ms");
                }
                else
                {
                    _log.LogDebug($"LoadFileRegistry: {validCount} files loaded in {stopwatch.ElapsedMilliseconds}ms");
                }
                
                // The notification is only raised after a successful scan; the error path does not
                // raise it.
                _renderResultsList = null;
                OnPropertyChanged(nameof(FileRegistry));
                OnPropertyChanged(nameof(RenderResultsList));
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _log.LogError($"LoadFileRegistry: Error loading file registry: " + ex.Message);
            }
        }
        

        #endregion
    }
}
