/*
 * Saves a PromptManager's state into a Rhino file archive as one nested ArchivableDictionary and
 * rebuilds the manager from that dictionary when the file is read. The dictionary holds a version
 * number, one JSON string per material prompt keyed by prompt id, the environmental prompts, their
 * fallback texts and a seed. SerializeToFile writes these keys and DeserializeFromFile reads the
 * same keys back, so the key strings on both sides must stay in step. Each material prompt goes
 * through the nested MaterialPromptSerializer, which turns a prompt and its material id into a
 * JSON object and back. A failed write logs and rethrows, while a failed read resets the manager
 * and only logs.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Render;
using System;
using System.Linq;
using Eto.Forms;
using System.Data;
using SkiaSharp;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.CentralManagement;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Pseudorandom.Common.PromptManagement
{
    public class PromptManagerSerializer
    {
        /// <summary>
        /// Written into every saved file; reading refuses any file whose stored version is lower,
        /// so a file marked 0.1 is rejected under 0.2, while a file marked higher than this value
        /// is still read.
        /// </summary>
        internal static readonly float Version = 0.2f;

        public static void SerializeToFile(PromptManager promptManager, RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            var logger = Pseudorandom.Common.CentralManagement.CentralManager.Instance.loggerFactory.CreateLogger("PromptManagerSerializer");
            logger?.LogDebug("Serializing to Rhino file");
            try
            {

                // Create the dictionary for our data  
                ArchivableDictionary PseudorandomDictionary = new ArchivableDictionary();
                // DeserializeFromFile checks this key first, and a file without it is treated as
                // unreadable as a whole.
                PseudorandomDictionary.Set("pseudorandom_prompt_manager_serializer_version", Version);
                // object prompt data  
                ArchivableDictionary ObjectPromptDictionary = new ArchivableDictionary();

                // Iterate through material prompts using the public property  
                foreach (var kvp in promptManager.MaterialPrompts)
                {
                    // The prompt id becomes the key in the stored dictionary and comes back as
                    // promptId on load; the material id travels inside the JSON value instead.
                    Guid promptKey = kvp.Key;
                    MaterialPrompt prompt = kvp.Value;

                    // Get the corresponding material ID from the mapping  
                    Guid materialId = promptManager.GetMaterialIdForPrompt(promptKey);

                    // Only serialize if we have a valid material ID  
                    if (materialId != Guid.Empty)
                    {
                        // Serialize the prompt with its material ID  
                        string jsonString = MaterialPromptSerializer.Serialize(prompt, materialId, logger);
                        // Only prompts mapped to a material are stored, so a prompt whose lookup
                        // gives Guid.Empty does not come back after a save and reload.
                        ObjectPromptDictionary.Set(promptKey.ToString(), jsonString);
                    }
                }

                // Save the object prompt dictionary  
                PseudorandomDictionary.Set("pseudorandom_object_prompts", ObjectPromptDictionary);

                // environmental prompt data  
                ArchivableDictionary EnvironmentalPromptDictionary = new ArchivableDictionary();

                // Save environmental prompts using the public properties  
                EnvironmentalPromptDictionary.Set("pmt_scene",
                    promptManager.IsScenePromptUsingFallback ? null : promptManager.ScenePrompt);

                // A prompt that is using its fallback is stored as null, so on load
                // SetEnvironmentalPrompt receives null for it and it is not counted; the fallback
                // text itself is stored separately below.
                EnvironmentalPromptDictionary.Set("pmt_style",
                    promptManager.IsStylePromptUsingFallback ? null : promptManager.StylePrompt);

                EnvironmentalPromptDictionary.Set("pmt_negative",
                    promptManager.IsNegativePromptUsingFallback ? null : promptManager.NegativePrompt);

                // Serialize style image using the public property  
                string styleImageBase64 = null;
                // The image is encoded only when the user set one; if encoding throws, the warning
                // is logged, null is stored and the rest of the save goes on.
                if (!promptManager.IsStyleImageUsingFallback && promptManager.StyleImage != null)
                {
                    try
                    {
                        styleImageBase64 = ImageUtil.BitmapToBase64(promptManager.StyleImage);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogWarning(ex, "Failed to serialize style image to base64");
                    }
                }

                // The key is written even when there is no image, so the loader sees it and skips
                // it because the value is empty.
                EnvironmentalPromptDictionary.Set("pmt_style_image", styleImageBase64);

                // Save the environmental prompt dictionary  
                PseudorandomDictionary.Set("pseudorandom_environmental_prompts", EnvironmentalPromptDictionary);

                // Serialize fallback values using the public properties  
                var fallbackValues = new ArchivableDictionary();
                // Fallbacks are written whether or not they are in use, so a file carries its own
                // fallback texts.
                fallbackValues.Set("pmt_scene_fallback", promptManager.ScenePromptFallback);
                fallbackValues.Set("pmt_style_fallback", promptManager.StylePromptFallback);
                fallbackValues.Set("pmt_negative_fallback", promptManager.NegativePromptFallback);

                PseudorandomDictionary.Set("pseudorandom_environmental_prompt_fallbacks", fallbackValues);

                // Serialize seed using the public property  
                PseudorandomDictionary.Set("pseudorandom_seed", promptManager.Seed);

                // Write the dictionary to the archive  
                archive.WriteDictionary(PseudorandomDictionary);

                // The material count includes prompts that were skipped for having no material id,
                // so it can exceed the number actually stored.
                logger?.LogTrace("Serialized {MaterialPromptCount} material prompts, {EnvironmentalPromptCount} environmental prompts, and fallback values to Rhino file",
                    promptManager.MaterialPrompts.Count, EnvironmentalPromptDictionary.Count);
            }
            catch (Exception ex)
            {
                logger?.LogError(ex, "Exception occurred while serializing prompt manager to file");
                // Rethrown after logging, so the failure reaches the caller of the save.
                throw;
            }
        }

        /// <summary>
        /// Rebuilds promptManager from a dictionary written by SerializeToFile. Any failure clears the
        /// manager again and only logs; nothing is thrown to the caller.
        /// </summary>
        public static void DeserializeFromFile(PromptManager promptManager, RhinoDoc doc, ArchivableDictionary dict, FileReadOptions options)
        {
            var logger = Pseudorandom.Common.CentralManagement.CentralManager.Instance.loggerFactory.CreateLogger("PromptManagerSerializer");

            logger?.LogDebug("Deserializing from Rhino file");

            // Clear existing material prompts  
            promptManager.Reinitialize();

            // Every check below throws into the catch at the end, which resets the manager again,
            // so a rejected file leaves it empty rather than half loaded.
            try
            {
                if (!dict.TryGetFloat("pseudorandom_prompt_manager_serializer_version", out float fileVersion))
                {
                    throw new Exception("This file contains unversioned prompts.");
                }

                // Only older files are refused; a file with a higher version passes this check.
                if (fileVersion < Version)
                {
                    throw new Exception("This file contatins information created for an earlier version of this software.");
                }

                // object prompt data  
                if (!dict.TryGetDictionary("pseudorandom_object_prompts", out ArchivableDictionary ObjectPromptDictionary))
                {
                    // The object and environmental sections are required, while fallbacks and seed
                    // are optional and simply skipped when absent.
                    throw new Exception("This file does not contain object prompt information.");
                }
                // environmental prompt data  
                if (!dict.TryGetDictionary("pseudorandom_environmental_prompts", out ArchivableDictionary EnvironmentalPromptDictionary))
                {
                    throw new Exception("This file does not contain environmental prompt information.");
                }
                // Load object prompts  
                int objectPromptCount = 0;
                // Entries whose key is not a GUID or whose value is not a string are skipped
                // without a message.
                foreach (var kvp in ObjectPromptDictionary)
                {
                    if (Guid.TryParse(kvp.Key, out Guid promptId) && kvp.Value is string jsonString)
                    {
                        // Deserialize rethrows on bad JSON or a bad field, so one broken prompt
                        // ends the whole load in the outer catch.
                        var result = MaterialPromptSerializer.Deserialize(jsonString, logger);
                        var prompt = result.Item1;
                        var materialId = result.Item2;
                        if (prompt != null)
                        {
                            // materialId is Guid.Empty when the JSON had no material_id or it
                            // could not be parsed.
                            promptManager.RestoreMaterialPrompt(promptId, materialId, prompt);
                            objectPromptCount++;
                        }
                    }
                }
                // Load environmental prompts  
                int environmentalPromptCount = 0;
                // The style image key is handled on its own; every other key, including any that
                // SerializeToFile never writes, is handed to SetEnvironmentalPrompt.
                foreach (var kvp in EnvironmentalPromptDictionary)
                {
                    string key = kvp.Key;
                    if (key == null)
                    {
                        continue;
                    }
                    if (key == "pmt_style_image")
                    {
                        string styleImageBase64 = kvp.Value as string;
                        // A null or empty value leaves the style image as Reinitialize left it.
                        if (!string.IsNullOrEmpty(styleImageBase64))
                        {
                            try
                            {
                                // A decode failure is only logged, so the load goes on without the
                                // image.
                                var styleImage = ImageUtil.Base64ToBitmap(styleImageBase64);
                                if (styleImage != null)
                                {
                                    promptManager.SetStyleImage(styleImage, true);
                                    environmentalPromptCount++;
                                    logger?.LogTrace("Deserialized style image from base64");
                                }
                            }
                            catch (Exception ex)
                            {
                                logger?.LogWarning(ex, "Failed to deserialize style image from base64");
                            }
                        }
                    }
                    else
                    {
                        // Handle other environmental prompts based on key  
                        string value = kvp.Value as string;
                        // The value is passed even when null, which happens for prompts saved
                        // while on their fallback or for values that are not strings; only
                        // non-null values are counted.
                        promptManager.SetEnvironmentalPrompt(key, value);

                        if (value != null)
                        {
                            environmentalPromptCount++;
                        }
                    }
                }
                // Load fallback values  
                if (dict.TryGetDictionary("pseudorandom_environmental_prompt_fallbacks", out ArchivableDictionary fallbackValues))
                {
                    // Missing keys read as null through the default argument.
                    string sceneFallback = fallbackValues.GetString("pmt_scene_fallback", null);
                    string styleFallback = fallbackValues.GetString("pmt_style_fallback", null);
                    string negativeFallback = fallbackValues.GetString("pmt_negative_fallback", null);

                    // Apply fallback values using SetFallbackValues  
                    if (sceneFallback != null || styleFallback != null || negativeFallback != null)
                    {
                        // Called only when at least one fallback was stored; any missing one is
                        // passed as null.
                        promptManager.SetFallbackValues(sceneFallback, styleFallback, negativeFallback);

                        logger?.LogTrace("Restored fallback values from file: scene='{SceneFallback}', style='{StyleFallback}', negative='{NegativeFallback}'",
                            sceneFallback, styleFallback, negativeFallback);
                    }
                }
                // Load seed  
                int seed = dict.Getint("pseudorandom_seed", -1);
                // -1 is both the default for a missing key and the marker for no seed, so a stored
                // seed of -1 leaves the manager's seed unchanged.
                if (seed != -1)
                {
                    promptManager.Seed = seed;
                }
                // Marks the active document, not the doc parameter, as changed, so Rhino treats it
                // as having unsaved edits.
                RhinoDoc.ActiveDoc.Modified = true;
                logger?.LogTrace("Deserialized {MaterialPromptCount} material prompts, {EnvironmentalPromptCount} environmental prompts, fallback values, and seed {Seed} from Rhino file",
                    objectPromptCount, environmentalPromptCount, seed);
            }
            catch (Exception ex)
            {
                // Resets a second time to drop anything restored before the failure, such as
                // prompts loaded before a later malformed one.
                promptManager.Reinitialize();

                // Only logged; the caller gets no exception and goes on with an empty manager.
                logger?.LogError("This Rhino file contains Pseudorandom data that could not be recovered. Any data contained here will be removed at the next save. Message: '{ErrorMessage}'", ex.Message);
            }
        }
        /// <summary>
        /// Converts one material prompt to and from a JSON object with the fields pmt_txt, pmt_img,
        /// pmt_index and material_id.
        /// </summary>
        private class MaterialPromptSerializer
        {
            /// <summary>
            /// Returns the prompt and its material id, or logs and rethrows when a required field
            /// is missing or invalid.
            /// </summary>
            public static (MaterialPrompt, Guid) Deserialize(string jsonString, Microsoft.Extensions.Logging.ILogger logger = null)
            {
                try
                {
                    JObject jsonObject = JObject.Parse(jsonString);

                    // Extract text prompt  
                    string textPrompt = jsonObject["pmt_txt"]?.ToString();
                    // The text field is required, while the image and material id are optional.
                    if (textPrompt == null)
                        throw new Exception("Field 'pmt_txt' is missing");

                    // Extract and decode image if present  
                    SkiaSharp.SKBitmap imagePrompt = null;
                    if (jsonObject["pmt_img"] != null)
                    {
                        imagePrompt = ImageUtil.Base64ToBitmap(jsonObject["pmt_img"].ToString());
                    }

                    // Extract material ID  
                    Guid materialId = Guid.Empty;
                    if (jsonObject["material_id"] != null)
                    {
                        // An unparseable id only logs a warning and leaves materialId as
                        // Guid.Empty instead of failing the prompt.
                        if (!Guid.TryParse(jsonObject["material_id"].ToString(), out materialId))
                        {
                            logger?.LogWarning("Failed to parse material_id from JSON, will use Guid.Empty");
                        }
                    }

                    if (jsonObject["pmt_index"] == null)
                    {
                        throw new Exception("Field 'pmt_index' is missing - this file format is not supported");
                    }

                    // Serialize writes the index as a string, so it is parsed back here rather
                    // than read as a JSON number.
                    if (!int.TryParse(jsonObject["pmt_index"].ToString(), out int promptIndex))
                    {
                        throw new Exception($"Field 'pmt_index' contains invalid _value '{jsonObject["pmt_index"]}'");
                    }

                    // Validate prompt index is within valid range for MaterialColorUtil  
                    if (!MaterialColorUtil.IsValidColorIndex(promptIndex))
                    {
                        // Indexes from 0 to MaxColorCount - 1 are accepted; anything else fails
                        // the prompt and thus the whole file load.
                        throw new Exception($"Field 'pmt_index' contains out-of-range _value {promptIndex} - must be between 0 and {MaterialColorUtil.MaxColorCount - 1}");
                    }

                    MaterialPrompt prompt = MaterialPrompt.CreateTentative(textPrompt, promptIndex, imagePrompt);
                    logger?.LogTrace("Deserialized MaterialPrompt with text '{TextPrompt}', {ImageStatus}, prompt index {PromptIndex}, and material ID {MaterialId}",
                        textPrompt, imagePrompt != null ? "image" : "no image", prompt.PromptIndex, materialId);
                    // Returned as a pair because the material id is not part of MaterialPrompt.
                    return (prompt, materialId);
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Exception occurred while deserializing MaterialPrompt from JSON string");
                    throw;
                }
            }

            /// <summary>
            /// Builds an indented JSON string from the prompt text, optional image, index and
            /// material id, and logs and rethrows on failure.
            /// </summary>
            public static string Serialize(MaterialPrompt prompt, Guid materialId, Microsoft.Extensions.Logging.ILogger logger = null)
            {
                try
                {
                    string imageBase64 = null;
                    if (prompt.ImagePrompt != null)
                    {
                        imageBase64 = ImageUtil.BitmapToBase64(prompt.ImagePrompt);
                    }

                    // Index and id are written as strings and the image as null when there is
                    // none, matching what Deserialize expects to read.
                    var data = new
                    {
                        pmt_txt = prompt.TextPrompt,
                        pmt_img = imageBase64,
                        pmt_index = prompt.PromptIndex.ToString(),
                        material_id = materialId.ToString()
                    };

                    string jsonString = JsonConvert.SerializeObject(data, Formatting.Indented);
                    logger?.LogTrace("Serialized MaterialPrompt with text '{TextPrompt}', {ImageStatus}, prompt index {PromptIndex}, and material ID {MaterialId} to JSON",
                        prompt.TextPrompt, prompt.ImagePrompt != null ? "image" : "no image", prompt.PromptIndex, materialId);
                    return jsonString;
                }
                catch (Exception ex)
                {
                    logger?.LogError(ex, "Exception occurred while serializing MaterialPrompt to JSON");
                    throw;
                }
            }
        }
    }
}
