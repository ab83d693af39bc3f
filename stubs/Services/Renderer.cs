// Stand-in for the image generation that ComfyUI and the cloud engine do (not available here): the
// output is computed from the request: the snapshot's depth or edge map (or an uploaded/embedded
// image) tinted with a colour derived from the prompt texts and the seed; a gradient when no image.
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;
using SkiaSharp;

namespace Pseudorandom.Services.Stub;

/// <summary>The parts of a plug-in snapshot (SnapshotSerializer v0.5 JSON) the renderer uses.</summary>
internal sealed class SnapshotData
{
    public int Width { get; init; }
    public int Height { get; init; }
    public string Scene { get; init; } = "";
    public string Style { get; init; } = "";
    public string Negative { get; init; } = "";
    public byte[]? Depth { get; init; }
    public byte[]? Edge { get; init; }
    public byte[]? StyleImage { get; init; }
    public List<string> RegionalTexts { get; init; } = new();

    /// <summary>Parses snapshot JSON; throws InvalidDataException when it is not one.</summary>
    public static SnapshotData Parse(string json)
    {
        if (StubState.TryParseJson(json) is not JObject o)
            throw new InvalidDataException("The snapshot is not a JSON object.");
        if (o["pseudorandom_snapshot_version"] == null)
            throw new InvalidDataException("The snapshot has no 'pseudorandom_snapshot_version'.");
        var gg = o["global_guidance"] as JObject ?? throw new InvalidDataException("The snapshot has no 'global_guidance'.");
        var sg = o["spatial_guidance"] as JObject;
        byte[]? Img(JToken? t) => t is JValue { Type: JTokenType.String } v ? ComfyGraph.TryDecodeEmbeddedImage((string)v!) : null;
        var snap = new SnapshotData
        {
            Width = o["width"]?.Type == JTokenType.Integer ? o["width"]!.Value<int>() : 0,
            Height = o["height"]?.Type == JTokenType.Integer ? o["height"]!.Value<int>() : 0,
            Scene = gg["txt_scene"]?.ToString() ?? "",
            Style = gg["txt_style"]?.ToString() ?? "",
            Negative = gg["txt_negative"]?.ToString() ?? "",
            StyleImage = Img(gg["img_style"]),
            Depth = Img(sg?["depth"]),
            Edge = Img(sg?["edge"]),
            RegionalTexts = (o["regional_guidance"] as JArray)?.Select(r => r["txt"]?.ToString() ?? "").Where(s => s.Length > 0).ToList() ?? new(),
        };
        if (snap.Depth == null && snap.Edge == null)
            throw new InvalidDataException("The snapshot holds neither a depth nor an edge map.");
        return snap;
    }
}

internal static class Renderer
{
    private const int MaxSide = 2048;

    /// <summary>Renders <see cref="RenderInputs.BatchSize"/> PNGs (seed, seed+1, ...).</summary>
    public static List<byte[]> Render(RenderInputs inputs, SnapshotData? snapshot, byte[]? fallbackImage)
    {
        var texts = new List<string>();
        if (snapshot != null)
        {
            texts.Add(snapshot.Scene);
            texts.Add(snapshot.Style);
            texts.AddRange(snapshot.RegionalTexts);
        }
        texts.AddRange(inputs.Texts);
        string text = string.Join("\n", texts.Where(t => !string.IsNullOrWhiteSpace(t)));

        byte[]? source = snapshot == null ? fallbackImage
            : inputs.PreferEdge ? snapshot.Edge ?? snapshot.Depth : snapshot.Depth ?? snapshot.Edge;

        int width = inputs.Width ?? (snapshot?.Width > 0 ? snapshot.Width : 0);
        int height = inputs.Height ?? (snapshot?.Height > 0 ? snapshot.Height : 0);

        var results = new List<byte[]>();
        for (int i = 0; i < inputs.BatchSize; i++)
            results.Add(RenderOne(text, inputs.Seed + i, source, width, height, inputs.Invert, inputs.Strength));
        return results;
    }

    /// <summary>The tint for a text and seed: a hue from SHA-256 of both.</summary>
    public static SKColor TintFor(string text, long seed)
    {
        byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes(text + "\u0000" + seed.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        float hue = (h[0] | (h[1] << 8)) % 360;
        float sat = 55 + h[2] % 35;
        float val = 75 + h[3] % 25;
        return SKColor.FromHsv(hue, sat, val);
    }

    /// <summary>
    /// This stands in for model-based generation in ComfyUI or the cloud engine: the picture is
    /// only the source map's luminance tinted with a colour from the prompt text and seed, or a
    /// gradient when there is no image, plus small seeded noise.
    /// </summary>
    public static byte[] RenderOne(string text, long seed, byte[]? sourceImage, int width, int height, bool invert, float strength)
    {
        SKColor tint = TintFor(text, seed);
        using SKBitmap? decoded = sourceImage != null ? SKBitmap.Decode(sourceImage) : null;

        if (width <= 0 || height <= 0)
        {
            width = decoded?.Width ?? 512;
            height = decoded?.Height ?? 512;
        }
        width = Math.Clamp(width, 8, MaxSide);
        height = Math.Clamp(height, 8, MaxSide);

        var noise = new Random(unchecked((int)(seed ^ (seed >> 32))));
        byte[] outPixels = new byte[width * height * 4];

        if (decoded != null)
        {
            using var scaled = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(scaled))
            {
                canvas.Clear(SKColors.Black);
                using var paint = new SKPaint { FilterQuality = SKFilterQuality.Medium, IsAntialias = true };
                canvas.DrawBitmap(decoded, new SKRect(0, 0, width, height), paint);
            }
            ReadOnlySpan<byte> src = scaled.GetPixelSpan();
            for (int i = 0; i < outPixels.Length; i += 4)
            {
                float lum = (0.2126f * src[i] + 0.7152f * src[i + 1] + 0.0722f * src[i + 2]) / 255f;
                if (invert) lum = 1f - lum;
                float n = noise.Next(-2, 3);
                outPixels[i] = Mix(tint.Red, lum, strength, n);
                outPixels[i + 1] = Mix(tint.Green, lum, strength, n);
                outPixels[i + 2] = Mix(tint.Blue, lum, strength, n);
                outPixels[i + 3] = 255;
            }
        }
        else
        {
            // No image to work from: a diagonal gradient from the tint to its complement.
            tint.ToHsv(out float hue, out float sat, out float val);
            SKColor other = SKColor.FromHsv((hue + 180) % 360, sat, val * 0.6f);
            for (int y = 0, i = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++, i += 4)
                {
                    float t = (x / (float)Math.Max(1, width - 1) + y / (float)Math.Max(1, height - 1)) / 2f;
                    if (invert) t = 1f - t;
                    int n = noise.Next(-2, 3);
                    outPixels[i] = Lerp(tint.Red, other.Red, t, n);
                    outPixels[i + 1] = Lerp(tint.Green, other.Green, t, n);
                    outPixels[i + 2] = Lerp(tint.Blue, other.Blue, t, n);
                    outPixels[i + 3] = 255;
                }
            }
        }

        using var output = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
        System.Runtime.InteropServices.Marshal.Copy(outPixels, 0, output.GetPixels(), outPixels.Length);
        using var image = SKImage.FromBitmap(output);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }

    /// <summary>Grey from the luminance, blended towards the tint (dark areas keep a little tint).</summary>
    private static byte Mix(byte tint, float lum, float strength, float noise)
    {
        float tinted = lum * tint + (1f - lum) * tint * 0.12f;
        return (byte)Math.Clamp((1f - strength) * lum * 255f + strength * tinted + noise, 0f, 255f);
    }

    private static byte Lerp(byte a, byte b, float t, int noise) => (byte)Math.Clamp(a + (b - a) * t + noise, 0, 255);
}
