using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;

namespace Pseudorandom.Common.ResultManagement
{
    /// <summary>
    /// Container class for render results with embedded metadata in PNG format.
    /// Stores complete information about render jobs including the generated image,
    /// original snapshot, workflow, and seed used.
    /// </summary>
    public class RenderResult : BaseManaged, IEquatable<RenderResult>
    {
        /// <summary>
        /// Only these fields hold state; every public property reads them directly, so a property
        /// is only as current as its last load or save.
        /// </summary>
        private SKBitmap _img;
        private Snapshot _snapshot;
        private Workflow _workflow;
        private int _seed;
        private string _path;
        private TimingDataDto _timings;
        private EnvironmentalDataDto _environmental;

        #region Public Properties

        /// <summary>
        /// The rendered image bitmap
        /// </summary>
        public SKBitmap Img => _img;

        /// <summary>
        /// The original snapshot that generated this result
        /// </summary>
        public Snapshot Snapshot => _snapshot;

        /// <summary>
        /// The workflow configuration used for processing
        /// </summary>
        public Workflow Workflow => _workflow;

        /// <summary>
        /// The seed value used for the generation
        /// </summary>
        public int Seed => _seed;

        /// <summary>
        /// True if the metadata is loaded (Snapshot, Workflow)
        /// </summary>
        public bool IsMetadataLoaded => _snapshot != null && _workflow != null;

        /// <summary>
        /// True if the image is loaded 
        /// </summary>
        public bool IsImageLoaded => _img != null;

        /// <summary>
        /// The file path where this result is stored
        /// </summary>
        public string Path => _path;

        /// <summary>
        /// Job execution timing information (if available)
        /// </summary>
        public TimingDataDto Timings => _timings;

        /// <summary>
        /// Environmental context for the job (if available)
        /// </summary>
        public EnvironmentalDataDto Environmental => _environmental;

        #endregion

        #region Logging Setup

        private readonly ILogger _log;

        #endregion
        
        
        
        /// <summary>
        /// Equality is by file path alone, so two instances for the same file compare equal whether
        /// or not their image or metadata has been loaded.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as RenderResult;
            return other != null && Equals(other);
        }
        /// <summary>
        /// Paths are compared ordinal and case-insensitive, which matches how the file system
        /// treats file names on Windows.
        /// </summary>
        public bool Equals(RenderResult other)
        {
            if (other == null)
                return false;
            if (ReferenceEquals(this, other))
                return true;

            // Compare based on path (file location) as the primary identifier
            return string.Equals(_path, other._path, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Must agree with Equals: the same case-insensitive comparer is used, so paths differing
        /// only in case give equal hashes. A null path hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            if (_path == null) return 0;
            return StringComparer.OrdinalIgnoreCase.GetHashCode(_path);
        }
        


        /// <summary>
        /// Private constructor for casting from existing image (used by static factory methods)
        /// </summary>
        private RenderResult(string filePath, bool skipImageLoad)
        {
            // The logger is created before the path check, so a failing call still has a logger
            // available during construction.
            _log = CentralManager.Instance.loggerFactory.CreateLogger<RenderResult>();
            
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

            // Seed -1 marks "not yet loaded"; a valid seed only appears after LoadMetadataFromPath
            // or when built from endpoint results.
            _img = null;
            _snapshot = null;
            _workflow = null;
            _seed = -1;
            _path = filePath;
            _timings = null;
            _environmental = null;
        }

        /// <summary>
        /// Private Constructor. Creates an instance for the given file and loads its image synchronously.
        /// Metadata is not loaded here.
        /// </summary>
        /// <param name="filePath">Path to the image file</param>
        /// <param name="cancellationToken">Cancellation token</param>
        private RenderResult(string filePath, CancellationToken cancellationToken = default)
        {
            // The overall stopwatch is stopped but only the image stopwatch's time is ever logged.
            var stopwatch = Stopwatch.StartNew();
            _log = CentralManager.Instance.loggerFactory.CreateLogger<RenderResult>();
            
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
            
            _img = null;
            _snapshot = null;
            _workflow = null;
            _seed = -1;
            _path = filePath;
            _timings = null;
            _environmental = null;
            
            // Load image synchronously for non-lazy loading
            var imageStopwatch = Stopwatch.StartNew();
            try
            {
                // A decode failure is caught and leaves the image null instead of throwing, so
                // callers must check IsImageLoaded.
                _img = SKBitmap.Decode(filePath);
                imageStopwatch.Stop();
            }
            catch (Exception ex)
            {
                imageStopwatch.Stop();
                _log.LogError($"Error loading image in {imageStopwatch.ElapsedMilliseconds}ms from file {filePath}: {ex.Message}");
                _img = null;
            }
            
            stopwatch.Stop();
            
            // Anything over 100 ms is logged as slow at debug level; a failed load only logs a
            // warning and the instance is still returned.
            if (_img == null)
            {
                _log.LogWarning($"Failed to load image: {System.IO.Path.GetFileName(filePath)}");
            }
            else if (imageStopwatch.ElapsedMilliseconds > 100)
            {
                _log.LogDebug($"Slow image load: {System.IO.Path.GetFileName(filePath)} took {imageStopwatch.ElapsedMilliseconds}ms");
            }
        }

        /// <summary>
        /// Constructs a new RenderResult from a file path, loading the image.
        /// </summary>
        /// <param name="filePath">The path to the image file.</param>
        /// <param name="cancellationToken"></param>
        /// <returns>A new RenderResult instance, or null if the path is empty or metadata is missing.</returns>  
        public static RenderResult FromFilePath(string filePath, CancellationToken cancellationToken = default)
        {
            // Returns null rather than throwing for an empty path or a PNG without embedded
            // metadata, so callers must handle null.
            var stopwatch = Stopwatch.StartNew();
            var log = CentralManager.Instance.loggerFactory.CreateLogger<RenderResult>();

            if (string.IsNullOrEmpty(filePath))
            {
                log.LogError("CreateFromFilePath() with path: '" + filePath + "' failed - Path is null or empty");
                return null;
            }

            // Only the metadata's presence is checked here; snapshot and workflow stay unloaded
            // until EnsureMetadataLoadedAsync is called.
            if (!PngMetadataUtil.ContainsMetadata(filePath))
            {
                return null; // Metadata is required for this method
            }

            // The image is decoded synchronously on the calling thread.
            var result = new RenderResult(filePath, cancellationToken);

            stopwatch.Stop();
            log.LogTrace($"CreateFromFilePath() with path: '{filePath}'completed in {stopwatch.ElapsedMilliseconds}ms");

            return result;
        }
        
        
        /// <summary>
        /// Same checks as FromFilePath, but the metadata presence check still runs on the caller's
        /// thread before the image decode moves to the thread pool.
        /// </summary>
        public static async Task<RenderResult> FromFilePathAsync(
            string filePath, 
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrEmpty(filePath))
                return null;

            // Quick metadata check
            if (!PngMetadataUtil.ContainsMetadata(filePath))
                return null;

            // Load on background thread
            return await Task.Run(() =>
            {
                // Cancellation is only checked before decoding starts; once decoding has begun it
                // runs to completion.
                cancellationToken.ThrowIfCancellationRequested();
                return new RenderResult(filePath, cancellationToken);
            }, cancellationToken);
        }
        
        
        /// <summary>
        /// Validates the inputs, then writes the PNG immediately. Timings and environmental data
        /// are only written into the file; this instance keeps them null until the metadata is
        /// reloaded.
        /// </summary>
        public static RenderResult FromEndpointResults(SKBitmap image, Snapshot snapshot, Workflow workflow, int seed, string filePath, JobTimingsInfo timings = null, JobEnvironmentalInfo environmental = null)
        {
            var stopwatch = Stopwatch.StartNew();
            var log = CentralManager.Instance.loggerFactory.CreateLogger<RenderResult>();

            if (image == null)
                throw new ArgumentNullException(nameof(image));
            if (snapshot == null) 
                throw new ArgumentNullException(nameof(snapshot));
            if (workflow == null) 
                throw new ArgumentNullException(nameof(workflow));
            if (string.IsNullOrEmpty(filePath))
                throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

            // The constructor that skips the image load is used because the bitmap is already in
            // memory; fields are assigned through the initializer so no disk read happens.
            var result = new RenderResult(filePath, skipImageLoad: true)
            {
                _img = image,
                _snapshot = snapshot,
                _workflow = workflow,
                _seed = seed
            };
            
            // Save the result to the specified path with timing and environmental data
            result.SaveToPath(filePath, timings, environmental);

            stopwatch.Stop();
            log.LogTrace($"FromEndpointResults saved to path: '{filePath}' completed in {stopwatch.ElapsedMilliseconds}ms");

            return result;
        }


        /// <summary>
        /// Saves the RenderResult to a file path, embedding metadata in the PNG.
        /// If the file exists, it will be overwritten.
        /// </summary>
        /// <param name="filePath">Path to save to.</param>
        /// <param name="timings">Optional timing information from endpoint</param>
        /// <param name="environmental">Optional environmental context from endpoint</param>
        private void SaveToPath(string filePath, JobTimingsInfo timings = null, JobEnvironmentalInfo environmental = null)
        {
            // All three values must be present, because the embedded metadata and the image are
            // written together in one file.
            if (Snapshot == null || Workflow == null || Img == null)
                throw new Exception("Cannot save RenderResult to path because one or more required properties are null.");

            // Serialize timing and environmental data to JSON strings
            string timingsJson = PngMetadataUtil.SerializeTimings(timings);
            string environmentalJson = PngMetadataUtil.SerializeEnvironmental(environmental);

            // The workflow is serialized with its variable state included, matching the LoadState
            // mode used when reading it back.
            var metadata = new PngMetadataUtil.Metadata
            {
                Snapshot = SnapshotSerializer.Serialize(Snapshot),
                Workflow = WorkflowSerializer.Serialize(Workflow, logger: null, VariableStateMode.IncludeState),
                Seed = Seed,
                Timings = timingsJson,
                Environmental = environmentalJson
            };

            PngMetadataUtil.SavePngWithEmbeddedMetadata(Img, filePath, metadata);

            // The path is updated only after the write returns, so a failed save leaves the
            // previous path in place.
            _path = filePath;
        }

        /// <summary>
        /// Loads metadata from the PNG file at the current Path into this instance.
        /// Returns true on success, false if loading failed.
        /// </summary>
        public async Task<bool> LoadMetadataFromPath()
        {
            // This check throws instead of returning false; EnsureMetadataLoadedAsync catches the
            // exception and turns it into false.
            if (!PngMetadataUtil.ContainsMetadata(_path))
            {
                throw new InvalidOperationException("Metadata not found for the specified path.");
            }

        
            try
            {
                // Run metadata loading on background thread to avoid blocking UI
                await Task.Run(() =>
                {
                    var metadata = PngMetadataUtil.ExtractMetadataFromPng(_path);
                    
                    // The seed is copied before validation but only stored once both
                    // deserializations have succeeded, so a failure leaves every field unchanged.
                    var seed = metadata.Seed;
                    
                    // Validate strings before deserializing
                    if (string.IsNullOrEmpty(metadata.Snapshot))
                        throw new InvalidOperationException("Snapshot metadata is null or empty");
                    if (string.IsNullOrEmpty(metadata.Workflow))
                        throw new InvalidOperationException("Workflow metadata is null or empty");

                    // Deserialize both snapshot and workflow on background threads
                    var snapshotTask = Task.Run(() => SnapshotSerializer.Deserialize(metadata.Snapshot));
                    // Snapshot and workflow are deserialized in parallel. Task.WaitAll wraps any
                    // failure in an AggregateException, which the general catch below handles.
                    var workflowTask = Task.Run(() => WorkflowSerializer.Deserialize(metadata.Workflow, null, null, null, VariableStateMode.LoadState));
                    
                    // Wait for both to complete
                    Task.WaitAll(snapshotTask, workflowTask);
                    
                    // Fields are assigned from a pool thread, so concurrent readers may briefly
                    // see the snapshot set before the workflow.
                    _snapshot = snapshotTask.Result;
                    _workflow = workflowTask.Result;
                    _seed = seed;
                    
                    // Parse timing and environmental data if present
                    _timings = PngMetadataUtil.DeserializeTimings(metadata.Timings);
                    _environmental = PngMetadataUtil.DeserializeEnvironmental(metadata.Environmental);
                });

                return true;
            }
            catch (ArgumentException argEx) when (argEx.ParamName == "jsonString")
            {
                // This filter only matches an ArgumentException that reaches it unwrapped with
                // parameter name "jsonString"; an exception wrapped in an AggregateException falls
                // through to the general catch.
                _log.LogWarning($"Metadata contains null or empty JSON strings for file {_path}: {argEx.Message}");
                return false;
            }
            catch (Exception ex)
            {
                _log.LogError($"Error loading RenderResult metadata from file {_path}: {ex.Message}");
                return false;
            }
        }


        /// <summary>
        /// Loads the image of the PNG file at the current Path into this instance, off the calling
        /// thread; it stays null if the file cannot be decoded.
        /// </summary>
        public async Task LoadImageFromPath()
        {
            _img = await Task.Run(() => SKBitmap.Decode(_path));
            OnPropertyChanged(nameof(Img));
        }

        /// <summary>
        /// Ensures that metadata (snapshot and workflow) is loaded. Loads it lazily if not already loaded.
        /// </summary>
        public async Task<bool> EnsureMetadataLoadedAsync()
        {
            // Both snapshot and workflow must be set to count as loaded, so a partly loaded
            // instance tries the load again.
            if (IsMetadataLoaded)
                return true; // Already loaded

            if (string.IsNullOrEmpty(_path))
            {
                _log.LogWarning($"Cannot load metadata - no file path available");
                return false;
            }

            var stopwatch = Stopwatch.StartNew();
            try
            {
                var result = await LoadMetadataFromPath();
                stopwatch.Stop();
                
                _log.LogTrace($"Lazy metadata load completed in {stopwatch.ElapsedMilliseconds}ms - Success: {result}");
                
                return result;
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                _log.LogError($"Lazy metadata load failed in {stopwatch.ElapsedMilliseconds}ms - Error: {ex.Message}");
                return false;
            }
        }
        
    }
}
