/*
 * Converts a SpatialPackage to and from indented JSON with a version, width, height, a Base64
 * depth image, an environment object with scene, style and negative prompts, and an array of
 * semantic maps. Deserialize throws an exception naming the first missing required field, rebuilds
 * each material prompt, and passes everything to the SpatialPackage constructor. Serialize reads
 * the same data back through the package's indexed accessors. Key names must therefore match
 * between the two methods.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;

namespace Pseudorandom.Common.SpatialPackageManagement
{
    internal class SpatialPackageSerializer
    {
        internal static readonly float Version;

        internal static SpatialPackage Deserialize(string jsonString)
        {
            JObject jsonObject = JObject.Parse(jsonString);
            var version = (jsonObject["pseudorandom_spatial_package_version"] ?? throw new Exception("Field 'pseudorandom_spatial_package_version' is missing")).ToObject<float>();
            if (version < Version)
            {
                throw new Exception("This spatial package was created for an earlier version of this software..");
            }

            // These values go straight to the constructor, and nothing here compares them with the
            // decoded depth bitmap's size.
            var width = (jsonObject["width"] ?? throw new Exception("Field 'width' is missing")).ToObject<int>();
            var height = (jsonObject["height"] ?? throw new Exception("Field 'height' is missing")).ToObject<int>();
            var depthImgString = jsonObject["img_depth"]?.ToString() ?? throw new Exception("Field 'img_depth' is missing");
            var depthBitmap = ImageUtil.Base64ToBitmap(depthImgString);

            // Deserialize PMTS environment
            var pmtsEnvironment = jsonObject["pmts_environment"] ?? throw new Exception("Field 'pmts_environment' is missing");
            var pmtScene = pmtsEnvironment["pmt_scene"]?.ToString() ?? throw new Exception("Field 'pmt_scene' is missing");
            var pmtStyle = pmtsEnvironment["pmt_style"]?.ToString() ?? throw new Exception("Field 'pmt_style' is missing");
            var pmtNegative = pmtsEnvironment["pmt_negative"]?.ToString() ?? throw new Exception("Field 'pmt_negative' is missing");

            // The keys reuse the JSON field names of the environment object.
            var promptSceneMap = new Dictionary<string, string>
            {
                { "pmt_scene", pmtScene },
                { "pmt_style", pmtStyle },
                { "pmt_negative", pmtNegative }
            };

            // Deserialize map_semantic
            var mapSemanticJArray = jsonObject["map_semantic"]?.ToObject<JArray>() ?? throw new Exception("Field 'map_semantic' is missing");

            // Each tuple holds the material prompt, the mask still in its serialized string form,
            // and pct. Tuples are kept in array order, so index i here is index i in Serialize.
            List<Tuple<MaterialPrompt, string, float>> semanticMaps = [];
            foreach (var sm in mapSemanticJArray)
            {
                SKBitmap imagePrompt = null;
                if (sm["pmt_img"] != null)
                {
                    imagePrompt = ImageUtil.Base64ToBitmap(sm["pmt_img"].ToString());
                }

                var textPrompt = sm["pmt_txt"]?.ToString() ?? throw new Exception("Field 'pmt_txt' is missing in map_semantic item");

                var maskString = sm["mask"]?.ToString() ?? throw new Exception("Field 'mask' is missing in map_semantic item");

                // pct is taken as written with no range check, so 0.25 stays 0.25.
                var pct = (sm["pct"] ?? throw new Exception("Field 'pct' is missing in map_semantic item")).ToObject<float>();

                var materialPrompt = MaterialPrompt.CreateTentative(textPrompt, 0, imagePrompt);
                semanticMaps.Add(new Tuple<MaterialPrompt, string, float>(materialPrompt, maskString, pct));
            }

            return new SpatialPackage(semanticMaps, depthBitmap, promptSceneMap, width, height);
        }

        internal static string Serialize(SpatialPackage package)
        {
            var depthImgString = ImageUtil.BitmapToBase64(package.DepthBitmap);

            // Serialize map_semantic
            var mapSemanticJArray = new List<object>();
            for (var i = 0; i < package.SemanticMapCount; i++)
            {
                var materialPrompt = package.GetSemanticMapObjectPrompt(i);
                var maskString = package.GetSemanticMapMaskString(i);
                var pct = package.GetSemanticMapPercent(i);

                string imgPromptString = null;
                if (materialPrompt.ImagePrompt != null)
                {
                    imgPromptString = ImageUtil.BitmapToBase64(materialPrompt.ImagePrompt);
                }

                // The anonymous property names become the keys Deserialize reads, and pct keeps
                // its variable name as its key.
                mapSemanticJArray.Add(new
                {
                    pmt_txt = materialPrompt.TextPrompt,
                    pmt_img = imgPromptString,
                    mask = maskString,
                    pct
                });
            }

            // Prepare JSON structure
            var jsonObject = new
            {
                pseudorandom_spatial_package_version = Version,
                width = package.DepthBitmap.Width,
                height = package.DepthBitmap.Height,
                pmts_environment = new
                {
                    pmt_scene = package.ScenePrompt,
                    pmt_style = package.StylePrompt,
                    pmt_negative = package.NegativePrompt,
                },
                map_semantic = mapSemanticJArray,
                img_depth = depthImgString
            };

            // The written width and height come from DepthBitmap rather than from the values given
            // to the constructor. A package loaded with mismatched fields is therefore saved with
            // the bitmap's dimensions.
            return JsonConvert.SerializeObject(jsonObject, Formatting.Indented);
        }
    }
}
