// Stand-in for the ComfyUI server (not available here): checks that a posted prompt is a ComfyUI
// API-format node graph, and pulls out what the stand-in "render" uses (texts, seed, size, images).
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

internal sealed class GraphValidation
{
    public bool Ok => Message == null;
    public string? Message { get; init; }
    public string Details { get; init; } = "";
    public JObject NodeErrors { get; init; } = new();
    public List<string> OutputNodeIds { get; init; } = new();

    /// <summary>Body of a refusal, shaped as ComfyUI's POST /prompt error (the plug-in reads
    /// error.message and error.details when the body contains "invalid_prompt").</summary>
    public JObject ToErrorBody() => new()
    {
        ["error"] = new JObject
        {
            ["type"] = "invalid_prompt",
            ["message"] = Message,
            ["details"] = Details,
            ["extra_info"] = new JObject(),
        },
        ["node_errors"] = NodeErrors,
    };
}

/// <summary>What a graph asks of the stand-in renderer.</summary>
internal sealed class RenderInputs
{
    public List<string> Texts { get; } = new();
    public long Seed { get; set; }
    public bool Invert { get; set; }
    public float Strength { get; set; } = 0.65f;
    public int? Width { get; set; }
    public int? Height { get; set; }
    public int BatchSize { get; set; } = 1;
    public bool PreferEdge { get; set; }
    /// <summary>String values that may name a snapshot (URL or local path).</summary>
    public List<string> SnapshotReferences { get; } = new();
    /// <summary>LoadImage names (uploaded through /upload/image).</summary>
    public List<string> UploadedImageNames { get; } = new();
    /// <summary>Images embedded in the graph as base64 strings.</summary>
    public List<byte[]> EmbeddedImages { get; } = new();
}

internal static class ComfyGraph
{
    /// <summary>Node classes a plain ComfyUI install has (the subset a stand-in needs to know).</summary>
    internal static readonly HashSet<string> BuiltinNodes = new(StringComparer.Ordinal)
    {
        "CheckpointLoaderSimple", "CheckpointLoader", "CLIPTextEncode", "CLIPTextEncodeSDXL", "CLIPSetLastLayer",
        "KSampler", "KSamplerAdvanced", "SamplerCustom", "VAEDecode", "VAEEncode", "VAELoader", "VAEDecodeTiled",
        "EmptyLatentImage", "EmptySD3LatentImage", "LatentUpscale", "SaveImage", "PreviewImage", "LoadImage",
        "LoadImageMask", "ImageScale", "ImageScaleBy", "ImageInvert", "ImageBlend", "ImageToMask", "MaskToImage",
        "ControlNetLoader", "ControlNetApply", "ControlNetApplyAdvanced", "LoraLoader", "LoraLoaderModelOnly",
        "UNETLoader", "DualCLIPLoader", "CLIPLoader", "FluxGuidance", "ConditioningCombine",
        "ConditioningSetMask", "ConditioningSetArea", "ConditioningZeroOut", "CLIPVisionLoader", "CLIPVisionEncode",
        "unCLIPConditioning", "StyleModelLoader", "StyleModelApply", "ModelSamplingFlux", "BasicGuider",
        "BasicScheduler", "KSamplerSelect", "RandomNoise", "SamplerCustomAdvanced", "Canny",
    };

    /// <summary>Nodes that custom node packs add, keyed by the pack's custom_nodes affordance id.</summary>
    internal static readonly Dictionary<string, Func<string, bool>> CustomNodePacks = new(StringComparer.OrdinalIgnoreCase)
    {
        ["pseudocomfy"] = c => c.StartsWith("Pseudorandom", StringComparison.Ordinal),
        ["comfyui_controlnet_aux"] = c => c.EndsWith("Preprocessor", StringComparison.Ordinal),
    };

    /// <summary>Input names that hold a model file, and the affordance category they are looked up in.</summary>
    internal static readonly Dictionary<string, string> ModelInputs = new(StringComparer.Ordinal)
    {
        ["ckpt_name"] = "checkpoints",
        ["control_net_name"] = "controlnet",
        ["lora_name"] = "loras",
        ["unet_name"] = "diffusion_models",
        ["vae_name"] = "vae",
        ["clip_name"] = "clip",
        ["clip_name1"] = "clip",
        ["clip_name2"] = "clip",
        ["style_model_name"] = "style_models",
    };

    private static readonly HashSet<string> IntInputs = new(StringComparer.Ordinal)
        { "seed", "noise_seed", "steps", "width", "height", "batch_size", "start_at_step", "end_at_step" };
    private static readonly HashSet<string> FloatInputs = new(StringComparer.Ordinal)
        { "cfg", "denoise", "strength", "start_percent", "end_percent", "guidance", "scale_by", "strength_model", "strength_clip" };
    private static readonly HashSet<string> BoolInputs = new(StringComparer.Ordinal) { "invert" };
    private static readonly HashSet<string> OutputNodes = new(StringComparer.Ordinal) { "SaveImage", "PreviewImage" };
    private static readonly Regex Placeholder = new("^__[A-Z0-9_]+__$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Checks a prompt graph. With <paramref name="affordances"/> null only the structure is checked
    /// (used by the cloud stand-in, which "has every model"); otherwise node classes and model file
    /// names must be ones the stand-in offers.
    /// </summary>
    public static GraphValidation Validate(JToken? prompt, Dictionary<string, List<string>>? affordances)
    {
        if (prompt is not JObject graph)
            return new GraphValidation { Message = "Prompt is not a node graph", Details = "The prompt must be a JSON object mapping node ids to nodes (ComfyUI API format)." };
        if (!graph.HasValues)
            return new GraphValidation { Message = "Prompt has no nodes", Details = "The node graph is empty." };

        var nodeErrors = new JObject();
        var detailLines = new List<string>();
        void NodeError(string id, string classType, string type, string message, string details)
        {
            if (nodeErrors[id] is not JObject ne)
            {
                ne = new JObject { ["errors"] = new JArray(), ["dependent_outputs"] = new JArray(), ["class_type"] = classType };
                nodeErrors[id] = ne;
            }
            ((JArray)ne["errors"]!).Add(new JObject { ["type"] = type, ["message"] = message, ["details"] = details, ["extra_info"] = new JObject() });
            detailLines.Add($"{classType} #{id}: {message}: {details}");
        }

        var outputs = new List<string>();
        foreach (var prop in graph.Properties())
        {
            string id = prop.Name;
            if (prop.Value is not JObject node)
                return new GraphValidation { Message = "Invalid node", Details = $"Node '{id}' is not an object." };
            string? classType = (node["class_type"] as JValue)?.Value as string;
            if (string.IsNullOrWhiteSpace(classType))
                return new GraphValidation { Message = "Cannot execute because a node is missing the class_type property.", Details = $"Node ID '#{id}'" };
            if (node["inputs"] is not JObject inputs)
                return new GraphValidation { Message = "Invalid node", Details = $"Node '#{id}' ({classType}) has no 'inputs' object." };

            if (affordances != null && !NodeClassAvailable(classType, affordances))
                return new GraphValidation { Message = $"Cannot execute because node {classType} does not exist.", Details = $"Node ID '#{id}'" };

            if (OutputNodes.Contains(classType)) outputs.Add(id);

            foreach (var input in inputs.Properties())
            {
                string name = input.Name;
                JToken v = input.Value;
                if (v is JArray link)
                {
                    // A link is [source node id, output index].
                    if (link.Count != 2 || link[0].Type is not (JTokenType.String or JTokenType.Integer) || link[1].Type != JTokenType.Integer)
                    {
                        NodeError(id, classType, "bad_linked_input", "Bad linked input, must be a length-2 list of [node_id, slot_index]", $"{name}, {link.ToString(Newtonsoft.Json.Formatting.None)}");
                        continue;
                    }
                    string src = link[0].ToString();
                    if (graph[src] == null)
                        NodeError(id, classType, "missing_node", "Required input is linked to a node that does not exist", $"{name} -> node '{src}'");
                    else if (link[1].Value<long>() < 0)
                        NodeError(id, classType, "bad_linked_input", "Output slot index must not be negative", name);
                    continue;
                }

                if (v.Type == JTokenType.String && Placeholder.IsMatch((string)v!))
                {
                    NodeError(id, classType, "unresolved_placeholder", "Workflow placeholder was not replaced", $"{name}: '{v}'");
                    continue;
                }
                if (IntInputs.Contains(name) && !TryInt(v, out _))
                    NodeError(id, classType, "invalid_input_type", "Failed to convert an input value to a INT value", $"{name}, {v}");
                else if (FloatInputs.Contains(name) && !TryFloat(v, out _))
                    NodeError(id, classType, "invalid_input_type", "Failed to convert an input value to a FLOAT value", $"{name}, {v}");
                else if (BoolInputs.Contains(name) && !TryBool(v, out _))
                    NodeError(id, classType, "invalid_input_type", "Failed to convert an input value to a BOOLEAN value", $"{name}, {v}");

                if (affordances != null && ModelInputs.TryGetValue(name, out var category) && v.Type == JTokenType.String)
                {
                    var offered = affordances.TryGetValue(category, out var l) ? l : new List<string>();
                    if (!offered.Contains((string)v!))
                        NodeError(id, classType, "value_not_in_list", "Value not in list",
                            $"{name}: '{v}' not in [{string.Join(", ", offered.Select(s => "'" + s + "'"))}]");
                }
            }
        }

        if (outputs.Count == 0)
            return new GraphValidation { Message = "Prompt has no outputs", Details = "The graph needs a SaveImage or PreviewImage node." };
        foreach (var ne in nodeErrors.Properties())
            ne.Value["dependent_outputs"] = new JArray(outputs);
        if (nodeErrors.HasValues)
            return new GraphValidation { Message = "Prompt outputs failed validation", Details = string.Join("; ", detailLines), NodeErrors = nodeErrors };
        return new GraphValidation { OutputNodeIds = outputs };
    }

    private static bool NodeClassAvailable(string classType, Dictionary<string, List<string>> affordances)
    {
        if (BuiltinNodes.Contains(classType)) return true;
        var packs = affordances.TryGetValue("custom_nodes", out var l) ? l : new List<string>();
        foreach (var pack in packs)
            if (CustomNodePacks.TryGetValue(pack, out var provides) && provides(classType)) return true;
        return false;
    }

    /// <summary>Collects what the stand-in renderer uses from a (valid) graph.</summary>
    public static RenderInputs ExtractRenderInputs(JObject graph)
    {
        var r = new RenderInputs();
        bool sizeFromLatent = false;
        foreach (var prop in graph.Properties())
        {
            if (prop.Value is not JObject node || node["inputs"] is not JObject inputs) continue;
            string classType = node["class_type"]?.ToString() ?? "";
            if (classType.Contains("Edge", StringComparison.OrdinalIgnoreCase) || classType.Contains("Canny", StringComparison.OrdinalIgnoreCase)
                || classType.Contains("Lineart", StringComparison.OrdinalIgnoreCase))
                r.PreferEdge = true;

            bool isLatent = classType.Contains("Latent", StringComparison.Ordinal);
            foreach (var input in inputs.Properties())
            {
                JToken v = input.Value;
                if (v is JArray) continue;
                switch (input.Name)
                {
                    case "text" or "text_g" or "text_l" or "extra_text" or "prompt":
                        if (v.Type == JTokenType.String && !string.IsNullOrWhiteSpace((string?)v)) r.Texts.Add((string)v!);
                        break;
                    case "seed" or "noise_seed":
                        if (TryInt(v, out var seed)) r.Seed = seed;
                        break;
                    case "invert":
                        if (TryBool(v, out var inv)) r.Invert = inv;
                        break;
                    case "strength":
                        if (TryFloat(v, out var s)) r.Strength = Math.Clamp((float)s, 0f, 1f);
                        break;
                    case "width" when isLatent || !sizeFromLatent:
                        if (TryInt(v, out var w)) { r.Width = (int)w; sizeFromLatent |= isLatent; }
                        break;
                    case "height" when isLatent || !sizeFromLatent:
                        if (TryInt(v, out var h)) { r.Height = (int)h; sizeFromLatent |= isLatent; }
                        break;
                    case "batch_size":
                        if (TryInt(v, out var b)) r.BatchSize = (int)Math.Clamp(b, 1, 4);
                        break;
                    case "image" when classType == "LoadImage" && v.Type == JTokenType.String:
                        r.UploadedImageNames.Add((string)v!);
                        break;
                }
                if (v.Type == JTokenType.String)
                {
                    string str = (string)v!;
                    if (LooksLikeSnapshotReference(str)) r.SnapshotReferences.Add(str);
                    else if (str.Length > 64 && TryDecodeEmbeddedImage(str) is { } img) r.EmbeddedImages.Add(img);
                }
            }
        }
        return r;
    }

    private static bool LooksLikeSnapshotReference(string s)
    {
        if (s.Length == 0 || s.Length > 4096) return false;
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return true;
        // Local endpoint: a folder (holding snapshot.json) or a .json file on this machine.
        return s.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(s);
    }

    internal static byte[]? TryDecodeEmbeddedImage(string s)
    {
        int comma = s.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
        if (s.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && comma > 0) s = s[(comma + 7)..];
        if (s.Length % 4 != 0) return null;
        try
        {
            byte[] bytes = Convert.FromBase64String(s);
            bool png = bytes.Length > 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G';
            bool jpg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8;
            return png || jpg ? bytes : null;
        }
        catch (FormatException) { return null; }
    }

    internal static bool TryInt(JToken v, out long value)
    {
        value = 0;
        switch (v.Type)
        {
            case JTokenType.Integer: value = v.Value<long>(); return true;
            case JTokenType.Float:
                double d = v.Value<double>();
                if (Math.Abs(d - Math.Round(d)) > 1e-9) return false;
                value = (long)Math.Round(d); return true;
            case JTokenType.String:
                return long.TryParse((string?)v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            default: return false;
        }
    }

    internal static bool TryFloat(JToken v, out double value)
    {
        value = 0;
        switch (v.Type)
        {
            case JTokenType.Integer or JTokenType.Float: value = v.Value<double>(); return true;
            case JTokenType.String:
                return double.TryParse((string?)v, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            default: return false;
        }
    }

    internal static bool TryBool(JToken v, out bool value)
    {
        value = false;
        switch (v.Type)
        {
            case JTokenType.Boolean: value = v.Value<bool>(); return true;
            case JTokenType.String: return bool.TryParse((string?)v, out value);
            case JTokenType.Integer: value = v.Value<long>() != 0; return true;
            default: return false;
        }
    }
}
