using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;
using System.Drawing;
using Pseudorandom.Common.CentralManagement;
using Rhino.Geometry;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.PromptManagement;
using Rhino.UI.Controls;

namespace Pseudorandom.Common.SnapshotManagement
{
    /// <summary>
    /// Immutable data container that holds all captured outputs from a 3D capture operation.
    /// Contains semantic regional guidance, depth map, edge map, environmental prompts, 
    /// optional style image, and capture dimensions. Designed to be serialized to JSON 
    /// for backend rendering processing.
    /// </summary>
    /// <remarks>
    /// This class serves as the primary interface between 3D capture operations and remote rendering.
    /// All collections and properties are read-only to ensure data integrity after construction.
    /// The environmental prompts dictionary uses specific keys: "pmt_scene", "pmt_style", and "pmt_negative".
    /// </remarks>
    /// <examples>
    /// <code>
    /// var depthMap = new SKBitmap(512, 512);
    /// var edgeMap = new SKBitmap(512, 512);
    /// var environmentalPrompts = new Dictionary&lt;string, string&gt;
    /// {
    ///     { "pmt_scene", "Modern office building with glass facade" },
    ///     { "pmt_style", "Architectural visualization, high detail" },
    ///     { "pmt_negative", "low quality, blurry" }
    /// };
    /// 
    /// var snapshot = new Snapshot(regionalGuidance, depthMap, edgeMap, environmentalPrompts, 512, 512);
    /// string json = SnapshotSerializer.Serialize(snapshot);
    /// </code>
    /// </examples>
    public sealed class Snapshot : BaseManaged
    {
        /// <summary>
        /// Every field is readonly and set once in the constructor, so a Snapshot never changes
        /// after it is built. The getters hand out the stored bitmaps directly, not copies.
        /// </summary>
        private readonly int _width;
        private readonly int _height;
        private readonly string _scenePrompt;
        private readonly string _stylePrompt;
        private readonly string _negativePrompt;
        /// <summary>
        /// Null when no style image was given. SnapshotManager passes in a copy of the
        /// PromptManager image, so later edits to that image leave a captured snapshot unchanged.
        /// </summary>
        private readonly SKBitmap? _styleImage;
        /// <summary>
        /// This holds a private copy of the caller's list wrapped read-only, so adding to or
        /// removing from the source list later does not change this collection. The entries
        /// themselves are shared.
        /// </summary>
        private readonly IReadOnlyList<SemanticMapEntry> _regionalGuidance;
        private readonly SKBitmap _depthMap;
        private readonly SKBitmap _edgeMap;
        private readonly ILogger _log;
        /// <summary>
        /// Null for snapshots built without capture metrics, and also when the capture metadata
        /// passed to the conversion was null.
        /// </summary>
        private readonly SnapshotMetadata? _metadata;

        /// <summary>
        /// Gets the width of all captured bitmaps in pixels.
        /// </summary>
        /// <remarks>
        /// All output bitmaps (RegionalGuidance images, DepthMap, EdgeMap) share the same width value.
        /// </remarks>
        public int Width => _width;

        /// <summary>
        /// Gets the height of all captured bitmaps in pixels.
        /// </summary>
        /// <remarks>
        /// All output bitmaps (RegionalGuidance images, DepthMap, EdgeMap) share the same height value.
        /// </remarks>
        public int Height => _height;

        /// <summary>
        /// Gets the scene prompt extracted from the environmental prompts dictionary.
        /// </summary>
        /// <remarks>
        /// This property provides convenient access to the "pmt_scene" value without requiring dictionary lookup.
        /// Returns empty string if "pmt_scene" key is not present in the dictionary.
        /// </remarks>
        public string ScenePrompt => _scenePrompt;

        /// <summary>
        /// Gets the style prompt extracted from the environmental prompts dictionary.
        /// </summary>
        /// <remarks>
        /// This property provides convenient access to the "pmt_style" value without requiring dictionary lookup.
        /// Returns empty string if "pmt_style" key is not present in the dictionary.
        /// </remarks>
        public string StylePrompt => _stylePrompt;

        /// <summary>
        /// Gets the negative prompt extracted from the environmental prompts dictionary.
        /// </summary>
        /// <remarks>
        /// This property provides convenient access to the "pmt_negative" value without requiring dictionary lookup.
        /// Returns empty string if "pmt_negative" key is not present in the dictionary.
        /// </remarks>
        public string NegativePrompt => _negativePrompt;

        /// <summary>
        /// Gets the optional style image for i2i/img2img guidance.
        /// </summary>
        /// <remarks>
        /// When present, this image can be used by the remote rendering pipeline for image-to-image style transfer.
        /// Will be null if no style image was provided during construction.
        /// </remarks>
        public SKBitmap? StyleImage => _styleImage;

        /// <summary>
        /// Gets the number of entries in the RegionalGuidance collection.
        /// </summary>
        public int RegionalGuidanceCount => _regionalGuidance.Count;

        /// <summary>
        /// Gets the read-only collection of regional guidance entries.
        /// </summary>
        /// <remarks>
        /// Each entry contains a mask, color, text prompt, and generated image prompt for a segmented region.
        /// The collection is immutable after construction, ensuring data integrity.
        /// </remarks>
        public IReadOnlyList<SemanticMapEntry> RegionalGuidance => _regionalGuidance;

        /// <summary>
        /// Gets the depth map as an SKBitmap.
        /// </summary>
        /// <remarks>
        /// Contains normalized depth information (0-255) where closer objects are brighter/whiter.
        /// Background pixels are pure white (255, 255, 255).
        /// </remarks>
        public SKBitmap DepthMap => _depthMap;

        /// <summary>
        /// Gets the edge map as an SKBitmap.
        /// </summary>
        /// <remarks>
        /// Contains 3D object outline extraction where edges are black on white background.
        /// </remarks>
        public SKBitmap EdgeMap => _edgeMap;

        /// <summary>
        /// Gets the optional capture timing and quality metrics metadata.
        /// </summary>
        /// <remarks>
        /// This metadata is populated during capture operations to provide insights into performance and coverage.
        /// Will be null for snapshots created through deserialization or other means that don't capture timing data.
        /// Contains comprehensive metrics including timing breakdowns, density counts, coverage percentages, and scene information.
        /// </remarks>
        public SnapshotMetadata? Metadata => _metadata;

        /// <summary>
        /// Initializes a new instance of the Snapshot class with the specified components.
        /// </summary>
        /// <param name="regionalGuidance">Collection of regional guidance entries.</param>
        /// <param name="depthMap">The captured depth map bitmap.</param>
        /// <param name="edgeMap">The captured edge map bitmap.</param>
        /// <param name="environmentalPrompts">Dictionary of environmental prompts (expected keys: "pmt_scene", "pmt_style", "pmt_negative").</param>
        /// <param name="width">The width of all captured bitmaps in pixels.</param>
        /// <param name="height">The height of all captured bitmaps in pixels.</param>
        /// <param name="styleImage">Optional style image for i2i/img2img guidance.</param>
        /// <param name="metadata">Optional capture timing and quality metrics metadata.</param>
        /// <exception cref="ArgumentNullException">Thrown when required parameters are null.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when width or height is less than or equal to zero.</exception>
        public Snapshot(
            IReadOnlyList<SemanticMapEntry> regionalGuidance,
            SKBitmap depthMap,
            SKBitmap edgeMap,
            Dictionary<string, string> environmentalPrompts,
            int width,
            int height,
            SKBitmap? styleImage = null,
            SnapshotMetadata? metadata = null)
        {
            // Parameter validation
            if (regionalGuidance == null) throw new ArgumentNullException(nameof(regionalGuidance));
            // Only depthMap is checked for null. edgeMap is stored as given.
            if (depthMap == null) throw new ArgumentNullException(nameof(depthMap));
            if (environmentalPrompts == null) throw new ArgumentNullException(nameof(environmentalPrompts));
            // Zero or negative sizes are rejected here. The bitmaps are not checked against width
            // and height, so matching sizes depend on the caller.
            if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Width must be positive");
            if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height), "Height must be positive");

            // Store read-only references to prevent external modification
            _regionalGuidance = new List<SemanticMapEntry>(regionalGuidance).AsReadOnly();
            // The bitmaps are stored by reference, not copied. Whoever passes them in must not
            // dispose or change them while this snapshot is still in use.
            _depthMap = depthMap;
            _edgeMap = edgeMap;
            _width = width;
            _height = height;
            _styleImage = styleImage;
            _metadata = metadata;

            // Extract environmental prompts using defined keys
            _scenePrompt = environmentalPrompts.TryGetValue("pmt_scene", out var scene) ? scene : string.Empty;
            _stylePrompt = environmentalPrompts.TryGetValue("pmt_style", out var style) ? style : string.Empty;
            _negativePrompt = environmentalPrompts.TryGetValue("pmt_negative", out var negative) ? negative : string.Empty;

            //initialize logger
            var loggerFactory = BaseManagerSingleton<CentralManager>.Instance.loggerFactory;
            _log = loggerFactory.CreateLogger<Snapshot>();
        }

        /// <summary>
        /// Creates a Snapshot from capture output components.
        /// This is the main factory method used by the capture system.
        /// </summary>
        /// <param name="semanticCaptureResult">Raw semantic capture result (guid, color, mask, coveragePercent tuples).</param>
        /// <param name="depthMap">The captured depth map bitmap.</param>
        /// <param name="edgeMap">The captured edge map bitmap.</param>
        /// <param name="environmentalPrompts">Dictionary of environmental prompts from PromptManager.</param>
        /// <param name="objectPrompts">Dictionary mapping object IDs to MaterialPrompt objects from PromptManager.</param>
        /// <param name="width">The width of all captured bitmaps in pixels.</param>
        /// <param name="height">The height of all captured bitmaps in pixels.</param>
        /// <param name="styleImage">Optional style image for i2i/img2img guidance.</param>
        /// <param name="metadata">Optional capture timing and quality metrics metadata.</param>
        /// <returns>A new Snapshot instance containing all provided components.</returns>
        /// <exception cref="ArgumentNullException">Thrown when required parameters are null.</exception>
        /// <exception cref="InvalidOperationException">Thrown when a guid doesn't exist in the objectPrompts dictionary.</exception>
        internal static Snapshot FromCapture(
            List<Tuple<Guid, Color, SKBitmap, float>> semanticCaptureResult,
            SKBitmap depthMap,
            SKBitmap edgeMap,
            Dictionary<string, string> environmentalPrompts,
            Dictionary<Guid, MaterialPrompt> objectPrompts,
            int width,
            int height,
            SKBitmap? styleImage = null,
            SnapshotMetadata? metadata = null)
        {
            // Parameter validation
            if (semanticCaptureResult == null) throw new ArgumentNullException(nameof(semanticCaptureResult));
            // FromCapture repeats the constructor's null checks so it fails before the conversion
            // loop runs.
            if (depthMap == null) throw new ArgumentNullException(nameof(depthMap));
            if (environmentalPrompts == null) throw new ArgumentNullException(nameof(environmentalPrompts));
            if (objectPrompts == null) throw new ArgumentNullException(nameof(objectPrompts));

            // Convert semantic capture results to SemanticMapEntry objects
            var semanticMapEntries = new List<SemanticMapEntry>();

            // The output keeps the same order as the capture results, so index i in
            // RegionalGuidance matches item i of semanticCaptureResult.
            foreach (var item in semanticCaptureResult)
            {
                var guid = item.Item1; // Use existing guid from PromptManagement
                // Item2, the capture colour, is not used. The colour of each entry comes from its
                // MaterialPrompt.
                var maskBitmap = item.Item3;
                var coveragePercent = item.Item4;

                // Last line of defense: Look up MaterialPrompt directly from PromptManager dictionary
                if (objectPrompts.TryGetValue(guid, out var matchingPrompt))
                {
                    // Create SemanticMapEntry with the matching MaterialPrompt
                    var semanticMapEntry = SemanticMapEntry.FromMaterialPrompt(matchingPrompt, maskBitmap, coveragePercent);
                    semanticMapEntries.Add(semanticMapEntry);
                }
                else
                {

                    // One unknown GUID aborts the whole snapshot instead of being skipped. This
                    // keeps every captured region paired with a prompt. An empty capture list is
                    // allowed and gives zero entries.
                    throw new InvalidOperationException($"MaterialPrompt not found for GUID: {guid}");
                }
            }

            // Create and return Snapshot from the SemanticMapEntry list
            return new Snapshot(
                semanticMapEntries,
                depthMap,
                edgeMap,
                environmentalPrompts,
                width,
                height,
                styleImage,
                metadata);
        }

        /// <summary>
        /// Gets a specific regional guidance entry by index.
        /// </summary>
        /// <param name="index">The zero-based index of the entry to retrieve.</param>
        /// <returns>The SemanticMapEntry at the specified index.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when index is out of range.</exception>
        public SemanticMapEntry GetRegionalGuidanceEntry(int index)
        {
            // This one bounds check serves every index-based getter below, so all of them throw
            // ArgumentOutOfRangeException the same way.
            if (index < 0 || index >= _regionalGuidance.Count)
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for RegionalGuidance with {RegionalGuidanceCount} items.");

            return _regionalGuidance[index];
        }

        /// <summary>
        /// Gets the text prompt from a specific regional guidance entry.
        /// </summary>
        /// <param name="index">The zero-based index of the entry.</param>
        /// <returns>The TextPrompt string from the specified entry.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when index is out of range.</exception>
        public string GetRegionalGuidanceTextPrompt(int index)
        {
            return GetRegionalGuidanceEntry(index).TextPrompt;
        }

        /// <summary>
        /// Gets all text prompts from the regional guidance collection.
        /// </summary>
        /// <returns>A read-only list of all text prompts in the regional guidance.</returns>
        public IReadOnlyList<string> GetRegionalGuidanceTextPrompts()
        {
            // The result is a new list built on each call, so it is a snapshot of the prompts at
            // call time.
            return _regionalGuidance.Select(entry => entry.TextPrompt).ToList().AsReadOnly();
        }

        /// <summary>
        /// Gets the image prompt from a specific regional guidance entry.
        /// </summary>
        /// <param name="index">The zero-based index of the entry.</param>
        /// <returns>The ImagePrompt bitmap from the specified entry.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when index is out of range.</exception>
        public SKBitmap GetRegionalGuidanceImagePrompt(int index)
        {
            return GetRegionalGuidanceEntry(index).ImagePrompt;
        }

        /// <summary>
        /// Gets the mask bitmap from a specific regional guidance entry.
        /// </summary>
        /// <param name="index">The zero-based index of the entry.</param>
        /// <returns>The Mask bitmap from the specified entry.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when index is out of range.</exception>
        public SKBitmap GetRegionalGuidanceMaskBitmap(int index)
        {
            return GetRegionalGuidanceEntry(index).Mask;
        }

        /// <summary>
        /// Gets the mask bitmap from a specific regional guidance entry as a base64 string.
        /// </summary>
        /// <param name="index">The zero-based index of the entry.</param>
        /// <returns>The base64 string representation of the mask bitmap from the specified entry.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when index is out of range.</exception>
        public string GetRegionalGuidanceMaskBase64String(int index)
        {
            var maskBitmap = GetRegionalGuidanceEntry(index).Mask;
            // The mask is encoded again on every call. Callers that need the same mask many times
            // should keep the string.
            return Util.ImageUtil.BitmapToBase64(maskBitmap);
        }


        /// <summary>
        /// Creates a simple string representation showing dimensions and basic info.
        /// </summary>
        /// <returns>A string describing the Snapshot dimensions and content.</returns>
        public string GetSimpleDescription()
        {
            // Example output: "1024x768 with 3 regional guidance entries".
            return $"{Width}x{Height} with {RegionalGuidanceCount} regional guidance entries";
        }
    }
}
