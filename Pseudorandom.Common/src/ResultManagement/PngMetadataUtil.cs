/*
 * Stores a JSON record of a generation run inside a PNG as a tEXt chunk and reads it back. On
 * save, SkiaSharp encodes the bitmap to PNG, the Metadata object is serialized to JSON, and
 * WriteCustomChunk splices in one chunk directly after IHDR: the versioned keyword, a zero
 * separator, the UTF-8 JSON and a CRC. On read, the file is loaded into memory and its chunks are
 * walked from just past the 8-byte signature until a tEXt chunk's keyword matches the current
 * versioned keyword. ContainsMetadata does this with bounds checks, while ExtractStringFromPng
 * returns the chunk's text. Separate helpers turn timing and environmental info into JSON strings
 * and parse them back, returning null instead of throwing on bad input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Microsoft.Extensions.Logging;
using SkiaSharp;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Common.ResultManagement
{
    /// <summary>
    /// Utility class for embedding and extracting metadata from PNG files.  
    /// Hidden away to allow the schema to change without affecting the rest of the codebase.
    /// </summary>
    internal class PngMetadataUtil
    {
        /// <summary>
        /// Payload embedded in the PNG. SavePngWithEmbeddedMetadata serializes the whole object
        /// into one JSON string, so Timings and Environmental, being strings, end up as escaped
        /// JSON string values rather than nested objects.
        /// </summary>
        internal class Metadata
        {
            public string Snapshot { get; set; }
            public string Workflow { get; set; }
            public int Seed { get; set; }
            public string Timings { get; set; }
            public string Environmental { get; set; }
        }

        /// <summary>
        /// Prefix of the tEXt keyword. GetVersionedMetadataKeyword appends both schema versions to
        /// it, and only that full form is written and matched.
        /// </summary>
        private static readonly string MetadataKeyword = "pseudorandom";

        /// <summary>
        /// Writers and readers both call this, so a PNG written while either version had another
        /// value carries a different keyword and is treated as having no metadata. For example,
        /// versions 3 and 2 would give pseudorandom_v3_2.
        /// </summary>
        private static string GetVersionedMetadataKeyword()
        {
            return $"{MetadataKeyword}_v{SnapshotSerializer.Version}_{WorkflowSchemaVersion.Version}";
        }

        /// <summary>
        /// Returns true only when a tEXt chunk with the current versioned keyword is found. A
        /// malformed or truncated chunk layout returns false instead of throwing.
        /// </summary>
        internal static bool ContainsMetadata(string imgPath)
        {
            using (var fileStream = File.OpenRead(imgPath))
            using (var memoryStream = new MemoryStream())
            {
                // The whole file is copied into memory so that Length and Position can be compared
                // before each read.
                fileStream.CopyTo(memoryStream);
                memoryStream.Position = 0;

                using (var reader = new BinaryReader(memoryStream, System.Text.Encoding.ASCII, leaveOpen: true))
                {
                    // Eight bytes is the PNG signature length. The signature bytes themselves are
                    // skipped, not checked.
                    if (memoryStream.Length < 8)
                        return false;  // no PNG header

                    reader.ReadBytes(8); // skip PNG header

                    while (memoryStream.Position < memoryStream.Length)
                    {
                        // Each chunk starts with a 4-byte length and a 4-byte type, so fewer than
                        // 8 remaining bytes cannot form one.
                        if (memoryStream.Length - memoryStream.Position < 8)
                            return false; // not enough bytes left for a chunk

                        // PNG stores chunk lengths big-endian, so the four bytes are reversed
                        // before BitConverter reads them. A length with the top bit set reads as
                        // negative and is rejected by the check below.
                        int chunkLength = BitConverter.ToInt32(reader.ReadBytes(4).Reverse().ToArray(), 0);

                        // Validate chunk length to prevent EndOfStreamException on crafted files
                        if (chunkLength < 0 || memoryStream.Length - memoryStream.Position < chunkLength + 8)
                        {
                            // After the length field, the remaining bytes must hold 4 type bytes,
                            // the data and 4 CRC bytes. For example, with 20 bytes left and a
                            // length of 13, 13 + 8 = 21 exceeds 20, so the scan ends with false.
                            return false; // chunk extends beyond file or invalid negative length - prevent crash
                        }

                        // The reader was built with ASCII encoding, so these four chars are the
                        // four type bytes. Chunk types are case-sensitive, so only exactly tEXt
                        // matches.
                        string chunkType = new string(reader.ReadChars(4));

                        if (chunkType == "tEXt")
                        {
                            // Validate we have enough bytes for chunk data + 4 bytes CRC
                            if (memoryStream.Length - memoryStream.Position < chunkLength + 4)
                                return false;

                            // The data holds the keyword, a zero byte, then the text. The CRC is
                            // skipped without being verified.
                            byte[] data = reader.ReadBytes(chunkLength);
                            reader.ReadBytes(4);                   // skip CRC safely

                            // A tEXt chunk without a zero separator has no keyword boundary. Its
                            // bytes are already consumed, so the loop moves on to the next chunk.
                            int keywordEnd = Array.IndexOf(data, (byte)0);
                            if (keywordEnd == -1)
                                continue;

                            // Only the keyword part is decoded here; the text after the separator
                            // is not read.
                            string keyword = System.Text.Encoding.UTF8.GetString(data, 0, keywordEnd);

                            if (keyword == GetVersionedMetadataKeyword())
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (memoryStream.Position + chunkLength + 4 > memoryStream.Length)
                                break;                             // malformed chunk → stop parsing

                            // Skips the data and CRC of every other chunk type, including IHDR,
                            // IDAT and IEND, so the scan runs until a match or the end of the
                            // buffer.
                            reader.ReadBytes(chunkLength + 4);      // skip normal chunk
                        }
                    }

                    // Reached when the buffer ends exactly on a chunk boundary with no match, or
                    // when the skip guard breaks out of the loop.
                    return false;   // not found
                }
            }
        }

        /// <summary>
        /// Serializes the metadata with JsonConvert and embeds the result through
        /// SavePngWithEmbeddedString, which creates or overwrites newPngPath.
        /// </summary>
        internal static void SavePngWithEmbeddedMetadata(
            SKBitmap bmp,
            string newPngPath,
            Metadata metadata)
        {

            string serializedMetadata = JsonConvert.SerializeObject(metadata);

            SavePngWithEmbeddedString(bmp, newPngPath, serializedMetadata);
        }

        /// <summary>
        /// Reverses SavePngWithEmbeddedMetadata. ExtractStringFromPng yields null when no chunk
        /// carries the current keyword, and ContainsMetadata performs the same search with bounds
        /// checks, so it can be called first.
        /// </summary>
        internal static Metadata ExtractMetadataFromPng(string imgPath)
        {
            return JsonConvert.DeserializeObject<Metadata>(ExtractStringFromPng(imgPath));
        }
        
        /// <summary>
        /// Serializes complete timing data as v1.0.0.
        /// Returns null if data is unavailable or incomplete.
        /// </summary>
        internal static string SerializeTimings(JobTimingsInfo timings)
        {
            // A missing timings object is stored as null rather than as an empty record.
            if (timings == null)
                return null;

            try
            {
                // Values come from JobTimingsInfo's getters. Any exception while reading them or
                // serializing makes the whole result null, so partial timing data is never
                // returned.
                var dto = new TimingDataDto
                {
                    Phase1TotalMs = timings.GetPhase1TotalMs(),
                    Phase2TotalMs = timings.GetPhase2TotalMs(),
                    Phase3TotalMs = timings.GetPhase3TotalMs(),
                    TotalJobMs = timings.GetTotalJobMs(),
                    Phase1Breakdown = timings.GetPhase1Breakdown(),
                    Phase2Breakdown = timings.GetPhase2Breakdown(),
                    Phase3Breakdown = timings.GetPhase3Breakdown(),
                    EndpointExecutionMs = timings.GetEndpointExecutionMs(),
                    HasEndpointTiming = timings.HasEndpointTiming(),
                    SnapshotTimings = timings.SnapshotTimings != null ? new SnapshotTimingsDto
                    {
                        TotalMs = timings.SnapshotTimings.TotalMs,
                        SemanticMs = timings.SnapshotTimings.SemanticMs,
                        DepthMs = timings.SnapshotTimings.DepthMs,
                        EdgeMs = timings.SnapshotTimings.EdgeMs,
                        PostprocessMs = timings.SnapshotTimings.PostprocessMs
                    } : null
                };

                // A null SnapshotTimings on the source leaves the DTO's SnapshotTimings null
                // rather than building an empty one.
                return JsonConvert.SerializeObject(dto);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Serializes environmental data as v1.0.0.
        /// Returns null if data is unavailable or incomplete.
        /// </summary>
        internal static string SerializeEnvironmental(JobEnvironmentalInfo environmental)
        {
            // Both a null object and one reporting no environmental data produce null, so a
            // non-null result is built only after HasEnvironmentalData returned true.
            if (environmental == null)
                return null;

            // Check if environmental data is available
            if (!environmental.HasEnvironmentalData())
                return null;

            try
            {
                // HasEnvironmentalData is read again rather than set to true, so the DTO carries
                // the object's own answer at build time.
                var dto = new EnvironmentalDataDto
                {
                    EnergyKwh = environmental.GetEnergyKwh(),
                    CarbonKgco2e = environmental.GetCarbonKgco2e(),
                    WaterLiters = environmental.GetWaterLiters(),
                    WorkerLocation = environmental.WorkerLocation,
                    HasEnvironmentalData = environmental.HasEnvironmentalData()
                };

                return JsonConvert.SerializeObject(dto);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Deserializes timing data from JSON.
        /// Returns null if data is invalid or missing required fields.
        /// </summary>
        internal static TimingDataDto DeserializeTimings(string timingsJson)
        {
            // The logger is resolved on each call and is null when the CentralManager instance or
            // its loggerFactory is absent. Every log call below is null-conditional and at trace
            // level.
            var logger = BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance
                ?.loggerFactory?.CreateLogger<PngMetadataUtil>();

            // Empty or whitespace input returns null without parsing.
            if (string.IsNullOrWhiteSpace(timingsJson))
                return null;

            try
            {
                // Malformed text, or a root that is not an object such as an array, makes
                // JObject.Parse throw. The catch blocks below turn that into null.
                var jObject = JObject.Parse(timingsJson);

                // Required fields - return null if missing
                string[] requiredFields = { "phase1_total_ms", "phase2_total_ms", "phase3_total_ms",
                                            "total_job_ms", "phase1_breakdown", "phase2_breakdown",
                                            "phase3_breakdown", "endpoint_execution_ms", "has_endpoint_timing",
                                            "snapshot_timings" };

                // Check all required fields exist
                foreach (var field in requiredFields)
                {
                    // Presence is checked by key only. A key holding a JSON null passes here, so
                    // the totals and endpoint_execution_ms may come back null.
                    if (!jObject.ContainsKey(field))
                    {
                        logger?.LogTrace("DeserializeTimings: Schema mismatch - missing field: {Field}", field);
                        return null;
                    }
                }

                // Check required fields are not null
                string[] mustBeNonNull = { "phase1_breakdown", "phase2_breakdown", "phase3_breakdown", "has_endpoint_timing" };
                // These four keys must hold a value. A has_endpoint_timing that is present but not
                // a boolean still passes here and later reads as false.
                foreach (var field in mustBeNonNull)
                {
                    var token = jObject[field];
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        logger?.LogTrace("DeserializeTimings: Required field is null: {Field}", field);
                        return null;
                    }
                }

                // snapshot_timings can be null if not available
                var snapshotToken = jObject["snapshot_timings"];
                // A present snapshot_timings must be an object carrying all five keys. Their
                // values may still be null or non-numeric, and those map to null fields.
                if (snapshotToken != null && snapshotToken.Type != JTokenType.Null)
                {
                    if (snapshotToken.Type != JTokenType.Object)
                    {
                        return null;
                    }
                    var snapshotObject = (JObject)snapshotToken;
                    string[] snapshotFields = { "total_ms", "semantic_ms", "depth_ms", "edge_ms", "postprocess_ms" };
                    foreach (var field in snapshotFields)
                    {
                        if (!snapshotObject.ContainsKey(field))
                        {
                            logger?.LogTrace("DeserializeTimings: Schema mismatch - missing snapshot field: {Field}", field);
                            return null;
                        }
                    }
                }

                // Extract values, ensuring safe type checking
                double? p1Total = GetNullableDouble(jObject["phase1_total_ms"]);
                // Each total is converted on its own, so one missing, null or unparsable value
                // only nulls that field.
                double? p2Total = GetNullableDouble(jObject["phase2_total_ms"]);
                double? p3Total = GetNullableDouble(jObject["phase3_total_ms"]);
                double? totalJob = GetNullableDouble(jObject["total_job_ms"]);

                // A breakdown that is not an object, such as an array, converts to null and is
                // rejected below, even though it passed the non-null check.
                var bd1 = GetNullableDoubleDictionary(jObject["phase1_breakdown"]);
                var bd2 = GetNullableDoubleDictionary(jObject["phase2_breakdown"]);
                var bd3 = GetNullableDoubleDictionary(jObject["phase3_breakdown"]);

                double? endpointMs = GetNullableDouble(jObject["endpoint_execution_ms"]);
                // SafeGetBool gives false for anything but a JSON boolean, including the string
                // "true".
                bool hasEndpoint = SafeGetBool(jObject["has_endpoint_timing"]);

                // snapshot_timings was validated above, so this yields either null or a DTO whose
                // five values may each be null.
                var snapshotTimings = GetSnapshotTimings(jObject["snapshot_timings"]);

                // Ensure breakdown dictionaries are not null (required fields must be non-null)
                if (bd1 == null || bd2 == null || bd3 == null)
                {
                    logger?.LogTrace("DeserializeTimings: Required breakdown dictionary is null");
                    return null;
                }

                // Every check has passed at this point, so the returned DTO always has three
                // non-null breakdown dictionaries.
                return new TimingDataDto
                {
                    Phase1TotalMs = p1Total,
                    Phase2TotalMs = p2Total,
                    Phase3TotalMs = p3Total,
                    TotalJobMs = totalJob,
                    Phase1Breakdown = bd1,
                    Phase2Breakdown = bd2,
                    Phase3Breakdown = bd3,
                    EndpointExecutionMs = endpointMs,
                    HasEndpointTiming = hasEndpoint,
                    SnapshotTimings = snapshotTimings
                };
            }
            catch (JsonException ex)
            {
                // Both catch blocks log at trace level and return null, so callers see the same
                // null result for every kind of failure.
                logger?.LogTrace("DeserializeTimings: JSON parsing exception - {Message}", ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                logger?.LogTrace("DeserializeTimings: Unexpected exception - {Type}: {Message}", ex.GetType().Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Deserializes environmental data from JSON.
        /// Returns null if data is invalid or missing required fields.
        /// </summary>
        internal static EnvironmentalDataDto DeserializeEnvironmental(string environmentalJson)
        {
            var logger = BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance
                ?.loggerFactory?.CreateLogger<PngMetadataUtil>();

            if (string.IsNullOrWhiteSpace(environmentalJson))
                return null;

            try
            {
                var jObject = JObject.Parse(environmentalJson);

                // Required fields
                string[] requiredFields = { "energy_kwh", "carbon_kgco2e", "water_l", "has_environmental_data" };
                // Only has_environmental_data must hold a value. The three measurements must be
                // present as keys but may be null.
                string[] mustBeNonNull = { "has_environmental_data" };

                // Check all required fields exist
                foreach (var field in requiredFields)
                {
                    if (!jObject.ContainsKey(field))
                    {
                        logger?.LogTrace("DeserializeEnvironmental: Schema mismatch - missing field: {Field}", field);
                        return null;
                    }
                }

                // Check required fields are not null
                foreach (var field in mustBeNonNull)
                {
                    var token = jObject[field];
                    if (token == null || token.Type == JTokenType.Null)
                    {
                        logger?.LogTrace("DeserializeEnvironmental: Required field is null: {Field}", field);
                        return null;
                    }
                }

                // Extract values with safe type checking
                double? energy = GetNullableDouble(jObject["energy_kwh"]);
                double? carbon = GetNullableDouble(jObject["carbon_kgco2e"]);
                double? water = GetNullableDouble(jObject["water_l"]);
                // A stored true comes back as true; any non-boolean value reads as false.
                bool hasEnvironmental = SafeGetBool(jObject["has_environmental_data"]);

                // Optional fields - handle gracefully if missing or null
                string workerLocation = null;
                // worker_location is optional. When present and not null, any token type is kept
                // through ToString, so a number or an object becomes its text form.
                if (jObject.TryGetValue("worker_location", out var workerLocToken) && workerLocToken != null && workerLocToken.Type != JTokenType.Null)
                {
                    workerLocation = workerLocToken.ToString();
                }

                return new EnvironmentalDataDto
                {
                    EnergyKwh = energy,
                    CarbonKgco2e = carbon,
                    WaterLiters = water,
                    WorkerLocation = workerLocation,
                    HasEnvironmentalData = hasEnvironmental
                };
            }
            catch (JsonException ex)
            {
                logger?.LogTrace("DeserializeEnvironmental: JSON parsing exception - {Message}", ex.Message);
                return null;
            }
            catch (Exception ex)
            {
                logger?.LogTrace("DeserializeEnvironmental: Unexpected exception - {Type}: {Message}", ex.GetType().Name, ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Type-safe getter for boolean values from JToken.
        /// Returns false if token is null, not bool type, or evaluation fails.
        /// </summary>
        private static bool SafeGetBool(JToken token)
        {
            // Never throws. Null, JSON null and every non-boolean type, including strings and
            // numbers such as 1, return false.
            if (token == null || token.Type == JTokenType.Null)
                return false;

            try
            {
                if (token.Type == JTokenType.Boolean)
                    return token.Value<bool>();
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Helper method to safely extract nullable double from JToken.
        /// </summary>
        private static double? GetNullableDouble(JToken token)
        {
            // Integers and floats convert directly. Strings go through double.TryParse with the
            // current culture, so "12.5" gives 12.5 where the decimal separator is a dot.
            // Booleans, arrays, objects and unparsable strings give null.
            if (token == null || token.Type == JTokenType.Null)
                return null;

            try
            {
                if (token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                    return token.Value<double>();
                
                if (token.Type == JTokenType.String && double.TryParse(token.Value<string>(), out double result))
                    return result;
                
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Helper method to safely extract nullable double dictionary from JToken.
        /// </summary>
        private static Dictionary<string, double?> GetNullableDoubleDictionary(JToken token)
        {
            // Returns null for anything but a JSON object. Each property becomes an entry, and
            // non-numeric values are stored as null rather than rejected: {"a": 5, "b": "x"} gives
            // a = 5 and b = null. An empty object gives an empty dictionary.
            if (token == null || token.Type == JTokenType.Null)
                return null;

            try
            {
                if (token.Type == JTokenType.Object)
                {
                    var dict = new Dictionary<string, double?>();
                    var jObj = (JObject)token;
                    foreach (var prop in jObj.Properties())
                    {
                        dict[prop.Name] = GetNullableDouble(prop.Value);
                    }
                    return dict;
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Helper method to safely extract SnapshotTimingsDto from JToken.
        /// </summary>
        private static SnapshotTimingsDto GetSnapshotTimings(JToken token)
        {
            // Returns null unless given an object. Absent keys make JObject's indexer return null,
            // and those keys map to null fields just like non-numeric values.
            if (token == null || token.Type == JTokenType.Null)
                return null;

            try
            {
                if (token.Type == JTokenType.Object)
                {
                    var jObj = (JObject)token;
                    return new SnapshotTimingsDto
                    {
                        TotalMs = GetNullableDouble(jObj["total_ms"]),
                        SemanticMs = GetNullableDouble(jObj["semantic_ms"]),
                        DepthMs = GetNullableDouble(jObj["depth_ms"]),
                        EdgeMs = GetNullableDouble(jObj["edge_ms"]),
                        PostprocessMs = GetNullableDouble(jObj["postprocess_ms"])
                    };
                }
                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Walks the chunks the same way as ContainsMetadata, with no bounds checks before reading.
        /// Returns the UTF-8 text of the first tEXt chunk with the current keyword, or null if no
        /// chunk matches.
        /// </summary>
        private static string ExtractStringFromPng(string imgPath)
        {
            using (var fileStream = File.OpenRead(imgPath))
            using (var memoryStream = new MemoryStream())
            {
                fileStream.CopyTo(memoryStream);
                memoryStream.Position = 0;

                using (var reader = new BinaryReader(memoryStream, System.Text.Encoding.ASCII, leaveOpen: true))
                {
                    reader.ReadBytes(8); // skip PNG header

                    while (memoryStream.Position < memoryStream.Length)
                    {
                        int chunkLength = BitConverter.ToInt32(reader.ReadBytes(4).Reverse().ToArray(), 0);
                        string chunkType = new string(reader.ReadChars(4));

                        if (chunkType == "tEXt")
                        {
                            byte[] data = reader.ReadBytes(chunkLength);
                            reader.ReadBytes(4); // skip CRC

                            int keywordEnd = Array.IndexOf(data, (byte)0);
                            if (keywordEnd == -1) continue;

                            string keyword = System.Text.Encoding.UTF8.GetString(data, 0, keywordEnd);
                            // The content is everything after the zero separator. For example,
                            // with 20 data bytes and the separator at index 17, the content is the
                            // last 20 - 17 - 1 = 2 bytes.
                            string content = System.Text.Encoding.UTF8.GetString(data, keywordEnd + 1, data.Length - keywordEnd - 1);

                            if (keyword == GetVersionedMetadataKeyword())
                            {
                                return content;
                            }
                        }
                        else
                        {
                            // Skips the data and CRC of every chunk that is not tEXt.
                            reader.ReadBytes(chunkLength + 4);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Re-encodes the bitmap as PNG with SkiaSharp and splices the metadata chunk into the
        /// encoded bytes before writing the file.
        /// </summary>
        private static void SavePngWithEmbeddedString(
            SKBitmap bmp, 
            string newPngPath, 
            string metadataString)
        {

            // Encode SKBitmap → PNG bytes
            using (var image = SKImage.FromBitmap(bmp))
            using (var encoded = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                byte[] pngBytes = encoded.ToArray();

                // Insert the tEXt chunk into the PNG byte array
                using (var ms = new MemoryStream())
                {
                    // Write PNG signature and IHDR chunk (first 33 bytes)
                    ms.Write(pngBytes, 0, 33);
                    // The first 33 bytes are the 8-byte signature plus the IHDR chunk (4 length +
                    // 4 type + 13 data + 4 CRC). PNG requires IHDR first, so the tEXt chunk goes
                    // right after it and ahead of the image data.
                    WriteCustomChunk(ms, metadataString);
                    // The rest of the encoded PNG follows unchanged, ending with its own chunks
                    // through IEND.
                    ms.Write(pngBytes, 33, pngBytes.Length - 33);
                    // File.WriteAllBytes creates the target file or overwrites an existing one.
                    File.WriteAllBytes(newPngPath, ms.ToArray());
                }
            }
        }

        /// <summary>
        /// Appends one complete tEXt chunk: big-endian length, type, the ASCII keyword, a zero
        /// byte, the UTF-8 text, then the CRC. For a 17-byte keyword and 100-byte text, the data
        /// length is 118.
        /// </summary>
        private static void WriteCustomChunk(MemoryStream stream, string text)
        {
            byte[] keyword = System.Text.Encoding.ASCII.GetBytes(GetVersionedMetadataKeyword());
            byte[] value = System.Text.Encoding.UTF8.GetBytes(text);

            // Build chunk data
            byte[] chunkData = new byte[keyword.Length + value.Length + 1];
            Buffer.BlockCopy(keyword, 0, chunkData, 0, keyword.Length);
            chunkData[keyword.Length] = 0; // separator
            Buffer.BlockCopy(value, 0, chunkData, keyword.Length + 1, value.Length);

            // Compute length & CRC
            byte[] lengthBytes = BitConverter.GetBytes(chunkData.Length);
            // BitConverter produced the length in host byte order. Reversing it here mirrors the
            // reversal ContainsMetadata applies on read.
            Array.Reverse(lengthBytes);

            byte[] chunkType = System.Text.Encoding.ASCII.GetBytes("tEXt");

            // Write: Length → Type → Data → CRC
            stream.Write(lengthBytes, 0, lengthBytes.Length);
            stream.Write(chunkType, 0, chunkType.Length);
            stream.Write(chunkData, 0, chunkData.Length);

            // As PNG defines, the CRC covers the type and data but not the length field. A fresh
            // Crc32 is created, so no state carries over from another chunk.
            var crc = new Crc32();
            crc.Update(chunkType);
            crc.Update(chunkData);

            byte[] crcBytes = crc.ValueAsBigEndianBytes();
            stream.Write(crcBytes, 0, crcBytes.Length);
        }

        /// <summary>
        /// Table-driven CRC as carried by PNG chunks. The register starts at all ones, each byte is
        /// folded in least-significant bit first, and the result is inverted when read.
        /// </summary>
        private class Crc32
        {
            private readonly uint[] table;
            private uint crc = 0xFFFFFFFF;

            public Crc32()
            {
                // For each byte value, the table holds the register after eight shift-and-xor
                // steps, so Update processes a whole byte with one lookup.
                table = new uint[256];

                for (uint i = 0; i < 256; i++)
                {
                    uint c = i;
                    for (uint j = 8; j > 0; j--)
                    {
                        if ((c & 1) == 1)
                            c = (0xEDB88320) ^ (c >> 1);
                        else
                            c >>= 1;
                    }
                    table[i] = c;
                }
            }

            public void Update(byte[] buffer)
            {
                foreach (var b in buffer)
                {
                    // The low byte of the register combined with the input byte picks the table
                    // entry. The register then shifts right by 8 and is xored with that entry.
                    byte index = (byte)((crc & 0xFF) ^ b);
                    crc = (crc >> 8) ^ table[index];
                }
            }

            public byte[] ValueAsBigEndianBytes()
            {
                // The final inversion is applied to a copy, so crc itself is unchanged and further
                // Update calls continue from the same state. Reversing gives the big-endian order
                // PNG stores.
                byte[] bytes = BitConverter.GetBytes(~crc);
                Array.Reverse(bytes);
                return bytes;
            }
        }
    }
}
