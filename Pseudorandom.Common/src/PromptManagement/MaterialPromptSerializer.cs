/*
 * Converts a MaterialPrompt to and from indented JSON holding a version number, the text prompt
 * and an optional Base64 image. Deserialize throws when the version or text field is missing or
 * when the version is below Version.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common;
using Pseudorandom.Common.Util;
using System;

namespace Pseudorandom.Common.PromptManagement
{
    public class MaterialPromptSerializer
    {
        internal static readonly float Version;

        internal static MaterialPrompt Deserialize(string jsonString)
        {
            JObject jsonObject = JObject.Parse(jsonString);
            // The JObject indexer gives null for an absent key, so ?? turns absence into an
            // exception, while a non-numeric value fails inside ToObject instead.
            var version = (jsonObject["pseudorandom_material_prompt_version"] ?? throw new Exception("Field 'pseudorandom_material_prompt_version' is missing")).ToObject<float>();
            if (version < Version)
            {
                throw new Exception("This material prompt was created for an earlier version of this software..");
            }

            var textPrompt = jsonObject["pmt_txt"]?.ToString() ?? throw new Exception("Field 'pmt_txt' is missing");
            // An absent pmt_img key yields a null image rather than an error.
            var imagePrompt = jsonObject["pmt_img"] != null ? ImageUtil.Base64ToBitmap(jsonObject["pmt_img"].ToString()) : null;

            return MaterialPrompt.CreateTentative(textPrompt, 0, imagePrompt);
        }

        internal static string Serialize(MaterialPrompt prompt)
        {
            string imgPromptString = null;
            if (prompt.ImagePrompt != null)
            {
                // Without an image, pmt_img is still written, as a JSON null.
                imgPromptString = ImageUtil.BitmapToBase64(prompt.ImagePrompt);
            }

            // Prepare JSON structure
            var jsonObject = new
            {
                pseudorandom_material_prompt_version = Version,
                pmt_txt = prompt.TextPrompt,
                pmt_img = imgPromptString
            };

            return JsonConvert.SerializeObject(jsonObject, Formatting.Indented);
        }
    }
}
