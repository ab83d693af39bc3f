/*
 * Holds one captured or loaded scene: image size, a depth bitmap, three environment prompts and a
 * semantic map of (material prompt, base64 mask string, float share) entries. A parallel _masks
 * list caches each entry's decoded mask bitmap by the same index. The constructor fills that cache
 * on a background task, and GetSemanticMapMaskBitmap decodes on demand whenever a slot is still
 * null. FromCapture builds the map by resolving each capture GUID against a prompt dictionary
 * before calling the constructor. Prompt setters and prompt replacement raise change notifications
 * through the BaseManaged base.
 */
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Pseudorandom.Common.SpatialPackageManagement
{
    public class SpatialPackage : BaseManaged
    {
        // PRIVATE FIELDS
        private int _width;
        private int _height;

        private SKBitmap _depthBitmap;

        private string _scenePrompt;
        private string _stylePrompt;
        private string _negativePrompt;

        /// <summary>
        /// Each entry is (MaterialPrompt, base64 mask string, float). GetSemanticMapPercent reports
        /// the float as the mask's share of the image.
        /// </summary>
        private List<Tuple<MaterialPrompt, string, float>> _semanticMap;

        // Map from Map Item index => mask
        private List<SKBitmap> _masks;
        private readonly ILogger _log;

        // Member properties
        public int Width => _width;
        public int Height => _height;
        public SKBitmap DepthBitmap => _depthBitmap;

        public string ScenePrompt
        {
            get => _scenePrompt;
            set
            {
                // A notification fires only when the value actually differs, so assigning the same
                // string again does nothing.
                if (_scenePrompt != value)
                {
                    _scenePrompt = value;
                    OnPropertyChanged(nameof(ScenePrompt));
                }
            }
        }
        public string StylePrompt
        {
            get => _stylePrompt;
            set
            {
                if (_stylePrompt != value)
                {
                    _stylePrompt = value;
                    OnPropertyChanged(nameof(StylePrompt));
                }
            }
        }

        public string NegativePrompt
        {
            get => _negativePrompt;
            set
            {
                if (_negativePrompt != value)
                {
                    _negativePrompt = value;
                    OnPropertyChanged(nameof(NegativePrompt));
                }
            }
        }

        /// <summary>
        /// Set the MaterialPrompt for a specific item in the SemanticMap.
        /// </summary>
        public void SetSemanticMapObjectPrompt(int index, MaterialPrompt materialPrompt)
        {
            // Valid indices are 0 to Count-1; with a 3-item map, index 3 or -1 throws. Every
            // index-based accessor below repeats this check.
            if (index < 0 || index >= _semanticMap.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for SemanticMap with {SemanticMapCount} items.");
            }
            var oldTuple = _semanticMap[index];
            // Tuples are immutable, so a new tuple is built that keeps the old mask string and
            // float and swaps only the prompt. The cached bitmap in _masks stays valid because the
            // mask string is unchanged.
            var newTuple = new Tuple<MaterialPrompt, string, float>(materialPrompt, oldTuple.Item2, oldTuple.Item3);
            _semanticMap[index] = newTuple;
            // Listeners receive the class name, not a property name, as the changed name.
            OnPropertyChanged(nameof(SpatialPackage));
        }

        /// <summary>
        /// Get a count of the items in the SemanticMap.
        /// </summary>
        public int SemanticMapCount => _semanticMap.Count;

        /// <summary>
        /// Get the item at the specified index in the SemanticMap.
        /// </summary>
        internal Tuple<MaterialPrompt, string, float> GetSemanticMapItem(int index)
        {
            if (index < 0 || index >= _semanticMap.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for SemanticMap with {SemanticMapCount} items.");
            }
            return _semanticMap[index];
        }

        /// <summary>
        /// Get a MaterialPrompt for the item at the specified index in the SemanticMap.
        /// </summary>
        public MaterialPrompt GetSemanticMapObjectPrompt(int index)
        {
            if (index < 0 || index >= _semanticMap.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for SemanticMap with {SemanticMapCount} items.");
            }
            return _semanticMap[index].Item1;
        }

        /// <summary>
        /// Get the base64 string of the mask for the item at the specified index in the SemanticMap.
        /// </summary>
        public string GetSemanticMapMaskString(int index)
        {
            if (index < 0 || index >= _semanticMap.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for SemanticMap with {SemanticMapCount} items.");
            }
            return _semanticMap[index].Item2;
        }

        /// <summary>
        /// Get the percentage of the image that the mask at the specified index in the SemanticMap occupies.
        /// </summary>
        public float GetSemanticMapPercent(int index)
        {
            if (index < 0 || index >= _semanticMap.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for SemanticMap with {SemanticMapCount} items.");
            }
            return _semanticMap[index].Item3;
        }

        /// <summary>
        /// Get the mask bitmap for the item at the specified index in the SemanticMap.
        /// </summary>
        public SKBitmap GetSemanticMapMaskBitmap(int index)
        {
            if (index < 0 || index >= _semanticMap.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(index), $"Index {index} is out of range for SemanticMap with {SemanticMapCount} items.");
            }
            // A non-null slot is a mask that was already decoded, either by an earlier call or by
            // the constructor's background loop.
            if (_masks[index] != null)
            {
                return _masks[index];
            }
            else
            {
                // Decodes the stored base64 mask into a bitmap of the package's width and height.
                // It caches the result, so later calls for this index skip decoding.
                var bitmap = ImageUtil.SemanticMaskBase64ToBitmap(_semanticMap[index].Item2, _width, _height);
                _masks[index] = bitmap;
                return bitmap;
            }
        }

        /// <summary>
        /// Method for a "fully formed" SpatialPackage, 
        /// typically used via JSON deserialization.
        /// </summary>
        public SpatialPackage(
            List<Tuple<MaterialPrompt, string, float>> semanticMap,
            SKBitmap depthBitmap,
            Dictionary<string, string> environmentalPrompts,
            int width,
            int height)
        {
            _semanticMap = semanticMap;
            _depthBitmap = depthBitmap;
            _width = width;
            _height = height;
            // The dictionary indexer throws KeyNotFoundException if any of the three keys is
            // absent. That happens before the logger and mask cache are set up.
            _scenePrompt = environmentalPrompts["pmt_scene"];
            _stylePrompt = environmentalPrompts["pmt_style"];
            _negativePrompt = environmentalPrompts["pmt_negative"];
            _log = BaseManagerSingleton<CentralManager>.Instance.loggerFactory.CreateLogger<SpatialPackage>();
            // Creates one null slot per map entry. GetSemanticMapMaskBitmap indexes _masks with
            // the same index as _semanticMap, so the two counts must match.
            _masks = [.. new SKBitmap[SemanticMapCount]];

            // Warms the mask cache by decoding every entry in order. The task is neither awaited
            // nor stored, so the constructor returns at once and any exception inside it does not
            // reach the caller.
            Task.Run(() =>
            {
                for (int i = 0; i < _semanticMap.Count; i++)
                {
                    this.GetSemanticMapMaskBitmap(i);
                }
            }); 
        }

        /// <summary>
        /// Construct SpatialPackage from a raw Capture.
        /// </summary>
        internal static SpatialPackage FromCapture(
            List<Tuple<Guid, string, float>> semanticCaptureResult,
            SKBitmap depthBitmap,
            Dictionary<string, string> environmentalPrompts,
            Dictionary<Guid, MaterialPrompt> objectPrompts,
            int width,
            int height)
        {
            List<Tuple<MaterialPrompt, string, float>> semanticMap = new List<Tuple<MaterialPrompt, string, float>>();
            // Entries are converted in order, so map index i corresponds to capture result index
            // i.
            foreach (var item in semanticCaptureResult)
            {
                Guid guid = item.Item1;
                if (objectPrompts.TryGetValue(guid, out var materialPrompt))
                {
                    semanticMap.Add(new Tuple<MaterialPrompt, string, float>(materialPrompt, item.Item2, item.Item3));
                }
                else
                {
                    // A single unknown GUID aborts the whole build; no partial package is
                    // returned.
                    throw new InvalidOperationException($"MaterialPrompt not found for GUID: {guid}");
                }
            }

            return new SpatialPackage(semanticMap, depthBitmap, environmentalPrompts, width, height);
        }

        public List<string> GetSemanticMapTextPrompts()
        {
            // Collects the non-null TextPrompt values in map order. Entries without one are
            // skipped, so list positions may not match map indices. An empty map yields an empty
            // list.
            List<string> prompts = [];
            foreach(var item in _semanticMap)
            {
                var prompt = item.Item1;
                if (prompt.TextPrompt != null)
                {
                    prompts.Add(prompt.TextPrompt);
                }
            }
            return prompts;
        }

        public string GetSimpleDescription()
        {
            // For example, a 1024 by 768 package with 3 entries gives "1024x768 with 3 maps".
            return $"{Width}x{Height} with {SemanticMapCount} maps";
        }
    }
}
