/*
 * Converts a Snapshot to and from an indented JSON document whose images are base64 strings.
 * Deserialize checks the version first, then requires the dimensions, the three global prompts,
 * the regional guidance list and at least one spatial map, and reads the optional metadata block
 * only for version 0.5 or later. Serialize builds nested anonymous objects in the same key layout
 * and always stamps the current Version. The metadata helpers come in matching read/write pairs
 * per section: each read helper returns null for an absent or JSON-null section, and each write
 * helper emits null for a null section, so empty sections round-trip as null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.Util;
using System;
using System.Collections.Generic;
using SkiaSharp;

namespace Pseudorandom.Common.SnapshotManagement
{
    /// <summary>
    /// Internal class for serializable output of the snapshot.
    /// </summary>
    internal class SnapshotSerializer
    {
        /// <summary>
        /// The current version of the snapshot serializer.
        /// Increment this when the serialized format changes in a backward-incompatible way.
        /// </summary>
        internal static readonly float Version = 0.5f;

        /// <summary>
        /// Throws on any missing required field rather than filling a default. Only the style
        /// image, each item's img, txt and pct, either one of the spatial maps (not both) and the
        /// metadata may be absent.
        /// </summary>
        internal static Snapshot Deserialize(string jsonString)
        {
            if (string.IsNullOrEmpty(jsonString))
            {
                throw new ArgumentException("JSON string cannot be null or empty", nameof(jsonString));
            }

            // JObject.Parse throws on malformed JSON or when the root is not an object, before any
            // field is checked.
            JObject json = JObject.Parse(jsonString);

            // Check version
            float version = json["pseudorandom_snapshot_version"]?.ToObject<float>() ?? throw new Exception("Field 'pseudorandom_snapshot_version' is missing");
            // Older versions are accepted and read with the same rules; only newer ones are
            // refused. For example, a 0.6 file throws, while a 0.4 file passes and skips metadata.
            if (version > Version)
            {
                throw new Exception($"This snapshot version {version} is not supported. Expected version {Version} or lower.");
            }

            // Read width/height fields
            int width = json["width"]?.ToObject<int>() ?? throw new Exception("Field 'width' is missing");
            int height = json["height"]?.ToObject<int>() ?? throw new Exception("Field 'height' is missing");

            // Read global guidance items
            JToken globalGuidance = json["global_guidance"] ?? throw new Exception("Field 'global_guidance' is missing");
            // The three text prompts must be present, but an empty string is accepted for each.
            string scenePrompt = globalGuidance["txt_scene"]?.ToString() ?? throw new Exception("Field 'txt_scene' is missing");
            string stylePrompt = globalGuidance["txt_style"]?.ToString() ?? throw new Exception("Field 'txt_style' is missing");
            string negativePrompt = globalGuidance["txt_negative"]?.ToString() ?? throw new Exception("Field 'txt_negative' is missing");
            SKBitmap styleImage = null;

            if (globalGuidance["img_style"] != null)
            {
                // The style image is optional; when present it is decoded with the same base64
                // helper used for every image in the file.
                styleImage = ImageUtil.Base64ToBitmap(globalGuidance["img_style"].ToString());
            }

            // The prompts are handed to Snapshot under pmt_ keys, not the txt_ keys used in the
            // JSON.
            Dictionary<string, string> globalPromptsDict = new Dictionary<string, string>
            {
                { "pmt_scene", scenePrompt },
                { "pmt_style", stylePrompt },
                { "pmt_negative", negativePrompt }
            };

            // Read regional guidance items
            JArray regionalGuidanceArray = json["regional_guidance"]?.ToObject<JArray>();

            // An empty array is allowed and yields a snapshot with no regional entries.
            if (regionalGuidanceArray == null)
            {
                throw new Exception("Field 'regional_guidance' is missing");
            }

            List<SemanticMapEntry> entries = new List<SemanticMapEntry>();

            foreach (JToken regionalGuidanceItem in regionalGuidanceArray)
            {
                SKBitmap i2i = null;
                if (regionalGuidanceItem["img"] != null)
                {
                    i2i = ImageUtil.Base64ToBitmap(regionalGuidanceItem["img"].ToString());
                }

                // A missing txt becomes an empty string and a missing pct becomes 0, so a region
                // with only a mask and image still loads; the mask itself is mandatory.
                string txt = regionalGuidanceItem["txt"]?.ToString() ?? string.Empty;
                string mask = regionalGuidanceItem["mask"]?.ToString() ?? throw new Exception("Field 'mask' is missing in regional_guidance item");
                float pct = regionalGuidanceItem["pct"]?.ToObject<float>() ?? 0.0f;

                // Entries are added in array order, which is the index order Serialize later
                // walks.
                SKBitmap decodedMask = ImageUtil.Base64ToBitmap(mask);
                SemanticMapEntry entry = new SemanticMapEntry(txt, i2i, decodedMask, pct);
                entries.Add(entry);
            }

            // Read depth and edge maps
            JToken spatialMaps = json["spatial_guidance"];
            SKBitmap depthMap = null;
            SKBitmap edgeMap = null;
            // The spatial_guidance object itself may be missing; that only fails below if neither
            // map was decoded.
            if (spatialMaps != null)
            {
                if (spatialMaps["depth"] != null)
                {
                    depthMap = ImageUtil.Base64ToBitmap(spatialMaps["depth"].ToString());
                }

                if (spatialMaps["edge"] != null)
                {
                    edgeMap = ImageUtil.Base64ToBitmap(spatialMaps["edge"].ToString());
                }
            }

            if (depthMap == null && edgeMap == null)
            {
                throw new Exception("At least one spatial guidance map (depth or edge) must be present");
            }

            // Deserialize metadata if present (v0.5+)
            SnapshotMetadata metadata = null;
            // Because of this version gate, a pre-0.5 file's metadata key, if any, is ignored and
            // Snapshot receives null metadata.
            if (version >= 0.5f)
            {
                metadata = DeserializeMetadata(json["metadata"]);
            }

            // Every image string has been decoded to a bitmap by this point, so Snapshot is built
            // from bitmaps only.
            return new Snapshot(entries, depthMap, edgeMap, globalPromptsDict, width, height, styleImage, metadata);
        }

        /// <summary>
        /// Mirrors the layout Deserialize expects, writing absent optional images as JSON null
        /// rather than omitting the key.
        /// </summary>
        internal static string Serialize(Snapshot package)
        {
            // Build regional guidance array
            List<object> regionalGuidanceArray = new List<object>();
            // Walks entries by index so the output array keeps the snapshot's regional order.
            for (int i = 0; i < package.RegionalGuidanceCount; i++)
            {
                SemanticMapEntry entry = package.GetRegionalGuidanceEntry(i);
                // The mask comes from the snapshot already as a base64 string, unlike the other
                // images, which are encoded here from bitmaps.
                string maskBase64 = package.GetRegionalGuidanceMaskBase64String(i);

                string img = null;
                if (entry.ImagePrompt != null)
                {
                    img = ImageUtil.BitmapToBase64(entry.ImagePrompt);
                }

                regionalGuidanceArray.Add(new
                {
                    txt = entry.TextPrompt,
                    img = img,
                    mask = maskBase64,
                    pct = entry.CoveragePercent
                });
            }

            // Write json
            var serializable = new
            {
                pseudorandom_snapshot_version = Version,
                width = package.Width,
                height = package.Height,
                global_guidance = new
                {
                    txt_scene = package.ScenePrompt,
                    txt_style = package.StylePrompt,
                    txt_negative = package.NegativePrompt,
                    img_style = package.StyleImage != null ? ImageUtil.BitmapToBase64(package.StyleImage) : null
                },
                regional_guidance = regionalGuidanceArray,
                spatial_guidance = new
                {
                    depth = package.DepthMap != null ? ImageUtil.BitmapToBase64(package.DepthMap) : null,
                    edge = package.EdgeMap != null ? ImageUtil.BitmapToBase64(package.EdgeMap) : null
                },
                metadata = package.Metadata != null ? SerializeMetadata(package.Metadata) : null
            };

            // The version written is always the current Version, whatever version the snapshot was
            // loaded from, so re-saving a snapshot read from an older file stamps it 0.5.
            return JsonConvert.SerializeObject(
                serializable,
                Formatting.Indented
            );
        }

        // ---- v0.5 Metadata Deserialization ----

        private static SnapshotMetadata DeserializeMetadata(JToken metadataToken)
        {
            // Both a missing key and an explicit JSON null give null metadata, matching what
            // SerializeMetadata writes for a null section. Each section is read independently, so
            // one absent section does not discard the others.
            if (metadataToken == null || metadataToken.Type == JTokenType.Null)
            {
                return null;
            }

            CaptureInfo capture = DeserializeCaptureInfo(metadataToken["capture"]);
            CaptureTimingsInfo timings = DeserializeTimingsInfo(metadataToken["timings"]);
            CountsInfo counts = DeserializeCountsInfo(metadataToken["counts"]);
            CoverageInfo coverage = DeserializeCoverageInfo(metadataToken["coverage"]);
            SceneInfo scene = DeserializeSceneInfo(metadataToken["scene"]);
            EnvironmentInfo environment = DeserializeEnvironmentInfo(metadataToken["environment"]);

            return new SnapshotMetadata(capture, timings, counts, coverage, scene, environment);
        }

        private static CaptureInfo DeserializeCaptureInfo(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // A missing or null viewport size becomes 0: ToObject<int?> yields null and the ??
            // supplies the default.
            return new CaptureInfo(
                viewName: token["view_name"]?.ToString(),
                viewportWidth: token["viewport_width"]?.ToObject<int?>() ?? 0,
                viewportHeight: token["viewport_height"]?.ToObject<int?>() ?? 0
            );
        }

        private static CaptureTimingsInfo DeserializeTimingsInfo(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Check if all values are valid numbers - if not, return null entirely
            try
            {
                // Timings are all-or-nothing. SafeGetDouble turns a missing, null or non-numeric
                // value into null, and any single null discards the whole block. For example,
                // {"total_ms":12,"semantic_ms":"3",...} returns null because "3" is a string
                // token, not a number.
                double? totalMs = SafeGetDouble(token["total_ms"]);
                double? semanticMs = SafeGetDouble(token["semantic_ms"]);
                double? depthMs = SafeGetDouble(token["depth_ms"]);
                double? edgeMs = SafeGetDouble(token["edge_ms"]);
                double? postprocessMs = SafeGetDouble(token["postprocess_ms"]);

                // If any value is missing, the timings are incomplete - return null
                if (totalMs == null || semanticMs == null || depthMs == null || edgeMs == null || postprocessMs == null)
                {
                    return null;
                }

                return new CaptureTimingsInfo(
                    totalMs: totalMs,
                    semanticMs: semanticMs,
                    depthMs: depthMs,
                    edgeMs: edgeMs,
                    postprocessMs: postprocessMs
                );
            }
            catch
            {
                // If parsing fails for any reason, return null as this is optional metadata
                return null;
            }
        }

        /// <summary>
        /// Accepts only JSON Float and Integer tokens. Strings, booleans, objects and arrays give
        /// null even when the text looks numeric, and the catch maps any conversion error to null
        /// instead of throwing.
        /// </summary>
        private static double? SafeGetDouble(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            try
            {
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                {
                    // Integer tokens widen to double, so 5 reads as 5.0.
                    return token.Value<double>();
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        private static CountsInfo DeserializeCountsInfo(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Counts stay nullable with no default. These ToObject calls are not inside a try, so
            // a value that cannot convert to int? throws out of Deserialize instead of becoming
            // null.
            return new CountsInfo(
                docObjectCount: token["doc_object_count"]?.ToObject<int?>(),
                promptCount: token["prompt_count"]?.ToObject<int?>(),
                regionalGuidanceCount: token["regional_guidance_count"]?.ToObject<int?>()
            );
        }

        private static CoverageInfo DeserializeCoverageInfo(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // Both percentages stay null when absent, and no range is applied to them here.
            return new CoverageInfo(
                overallGuidedPct: token["overall_guided_pct"]?.ToObject<double?>(),
                unguidedPct: token["unguided_pct"]?.ToObject<double?>()
            );
        }

        private static SceneInfo DeserializeSceneInfo(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            Rhino.Geometry.BoundingBox? modelBboxWorld = null;
            // The pattern match skips a missing key, and the type check skips a null or non-object
            // value; in either case the box stays null.
            if (token["model_bbox_world"] is JToken bboxToken && bboxToken.Type == JTokenType.Object)
            {
                JObject bboxObj = (JObject)bboxToken;
                JToken minToken = bboxObj["min"];
                JToken maxToken = bboxObj["max"];

                // The box is built only when both corners are objects. A missing coordinate inside
                // a corner defaults to 0, so a min of {"x":1} gives the point (1,0,0).
                if (minToken != null && minToken.Type == JTokenType.Object &&
                    maxToken != null && maxToken.Type == JTokenType.Object)
                {
                    JObject minObj = (JObject)minToken;
                    JObject maxObj = (JObject)maxToken;

                    modelBboxWorld = new Rhino.Geometry.BoundingBox(
                        new Rhino.Geometry.Point3d(SafeGetDouble(minObj["x"]) ?? 0, SafeGetDouble(minObj["y"]) ?? 0, SafeGetDouble(minObj["z"]) ?? 0),
                        new Rhino.Geometry.Point3d(SafeGetDouble(maxObj["x"]) ?? 0, SafeGetDouble(maxObj["y"]) ?? 0, SafeGetDouble(maxObj["z"]) ?? 0)
                    );
                }
            }

            Rhino.Geometry.Point3d? cameraPosition = null;
            // Camera position and target follow the same rule: null unless an object is present,
            // then 0 for any missing or non-numeric axis.
            if (token["camera_position"] is JToken posToken && posToken.Type == JTokenType.Object)
            {
                JObject posObj = (JObject)posToken;
                cameraPosition = new Rhino.Geometry.Point3d(
                    SafeGetDouble(posObj["x"]) ?? 0, SafeGetDouble(posObj["y"]) ?? 0, SafeGetDouble(posObj["z"]) ?? 0
                );
            }

            Rhino.Geometry.Point3d? cameraTarget = null;
            if (token["camera_target"] is JToken targetToken && targetToken.Type == JTokenType.Object)
            {
                JObject targetObj = (JObject)targetToken;
                cameraTarget = new Rhino.Geometry.Point3d(
                    SafeGetDouble(targetObj["x"]) ?? 0, SafeGetDouble(targetObj["y"]) ?? 0, SafeGetDouble(targetObj["z"]) ?? 0
                );
            }

            // unit_system is taken as text as-is. The three scalar fields go through
            // SafeGetDouble, so a string value there reads as null.
            return new SceneInfo(
                unitSystem: token["unit_system"]?.ToString(),
                modelBboxWorld: modelBboxWorld,
                cameraPosition: cameraPosition,
                cameraTarget: cameraTarget,
                cameraFovDeg: SafeGetDouble(token["camera_fov_deg"]),
                frustumNear: SafeGetDouble(token["frustum_near"]),
                frustumFar: SafeGetDouble(token["frustum_far"])
            );
        }

        private static EnvironmentInfo DeserializeEnvironmentInfo(JToken token)
        {
            if (token == null || token.Type == JTokenType.Null)
            {
                return null;
            }

            // All four fields are kept as plain strings, with null for an absent key.
            return new EnvironmentInfo(
                pluginVersion: token["plugin_version"]?.ToString(),
                hardwareGraphics: token["hardware_graphics"]?.ToString(),
                hardwareRam: token["hardware_ram"]?.ToString(),
                hardwareProcessor: token["hardware_processor"]?.ToString()
            );
        }

        // ---- v0.5 Metadata Serialization ----

        private static object SerializeMetadata(SnapshotMetadata metadata)
        {
            // A null section becomes JSON null, which DeserializeMetadata reads back as null
            // metadata.
            if (metadata == null)
            {
                return null;
            }

            // Each section key is written even when its value is null, so all six keys are present
            // in the output.
            return new
            {
                capture = SerializeCaptureInfo(metadata.Capture),
                timings = SerializeTimingsInfo(metadata.Timings),
                counts = SerializeCountsInfo(metadata.Counts),
                coverage = SerializeCoverageInfo(metadata.Coverage),
                scene = SerializeSceneInfo(metadata.Scene),
                environment = SerializeEnvironmentInfo(metadata.Environment)
            };
        }

        private static object SerializeCaptureInfo(CaptureInfo capture)
        {
            if (capture == null)
            {
                return null;
            }

            // Viewport sizes are written as numbers, so a snapshot read with a missing size saves
            // it back as 0.
            return new
            {
                view_name = capture.ViewName,
                viewport_width = capture.ViewportWidth,
                viewport_height = capture.ViewportHeight
            };
        }

        private static object SerializeTimingsInfo(CaptureTimingsInfo timings)
        {
            if (timings == null)
            {
                return null;
            }

            // Fields are written as stored, nulls included; on reading, one null field voids the
            // whole timings block.
            return new
            {
                total_ms = timings.TotalMs,
                semantic_ms = timings.SemanticMs,
                depth_ms = timings.DepthMs,
                edge_ms = timings.EdgeMs,
                postprocess_ms = timings.PostprocessMs
            };
        }

        /// <summary>
        /// Unknown counts are written as JSON null, which DeserializeCountsInfo reads back as null.
        /// </summary>
        private static object SerializeCountsInfo(CountsInfo counts)
        {
            if (counts == null)
            {
                return null;
            }

            return new
            {
                doc_object_count = counts.DocObjectCount,
                prompt_count = counts.PromptCount,
                regional_guidance_count = counts.RegionalGuidanceCount
            };
        }

        private static object SerializeCoverageInfo(CoverageInfo coverage)
        {
            if (coverage == null)
            {
                return null;
            }

            return new
            {
                overall_guided_pct = coverage.OverallGuidedPct,
                unguided_pct = coverage.UnguidedPct
            };
        }

        private static object SerializeSceneInfo(SceneInfo scene)
        {
            if (scene == null)
            {
                return null;
            }

            string unitSystem = scene.UnitSystem;
            // Writes the nested min/max and x/y/z objects that DeserializeSceneInfo expects, with
            // a null box, position or target written as JSON null.
            object modelBboxWorld = scene.ModelBboxWorld == null ? null : new
            {
                min = new { x = scene.ModelBboxWorld.Value.Min.X, y = scene.ModelBboxWorld.Value.Min.Y, z = scene.ModelBboxWorld.Value.Min.Z },
                max = new { x = scene.ModelBboxWorld.Value.Max.X, y = scene.ModelBboxWorld.Value.Max.Y, z = scene.ModelBboxWorld.Value.Max.Z }
            };
            object cameraPosition = scene.CameraPosition == null ? null : new { x = scene.CameraPosition.Value.X, y = scene.CameraPosition.Value.Y, z = scene.CameraPosition.Value.Z };
            object cameraTarget = scene.CameraTarget == null ? null : new { x = scene.CameraTarget.Value.X, y = scene.CameraTarget.Value.Y, z = scene.CameraTarget.Value.Z };
            double? cameraFovDeg = scene.CameraFovDeg;
            double? frustumNear = scene.FrustumNear;
            double? frustumFar = scene.FrustumFar;

            return new
            {
                unit_system = unitSystem,
                model_bbox_world = modelBboxWorld,
                camera_position = cameraPosition,
                camera_target = cameraTarget,
                camera_fov_deg = cameraFovDeg,
                frustum_near = frustumNear,
                frustum_far = frustumFar
            };
        }

        private static object SerializeEnvironmentInfo(EnvironmentInfo environment)
        {
            if (environment == null)
            {
                return null;
            }

            // These four key names must match the ones DeserializeEnvironmentInfo reads, or the
            // values will not round-trip.
            return new
            {
                plugin_version = environment.PluginVersion,
                hardware_graphics = environment.HardwareGraphics,
                hardware_ram = environment.HardwareRam,
                hardware_processor = environment.HardwareProcessor
            };
        }
    }
}
