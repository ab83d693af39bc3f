// Stand-in for the plug-in's remote servers (not reachable here): the in-memory state they share
// (received requests, bucket objects, usage counters, affordances) and small helpers.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

/// <summary>One request the stand-in received (everything but GET/HEAD and /_stub/*).</summary>
public sealed class ReceivedRequest
{
    public DateTime ReceivedAtUtc { get; init; }
    public string Method { get; init; } = "";
    /// <summary>Path as sent by the client (before double slashes were folded).</summary>
    public string RawPath { get; init; } = "";
    /// <summary>Path the stand-in routed (double slashes folded, host alias prefix removed).</summary>
    public string Path { get; init; } = "";
    public Dictionary<string, string> Headers { get; init; } = new();
    /// <summary>Body parsed as JSON when it is JSON, else the text (or base64 for binary bodies).</summary>
    public JToken? Body { get; init; }
    public int StatusCode { get; set; }
    /// <summary>For routes that check X-Signature: whether it matched the body.</summary>
    public bool? SignatureValid { get; set; }

    public JObject ToJson() => new()
    {
        ["received_at"] = ReceivedAtUtc.ToString("o"),
        ["method"] = Method,
        ["raw_path"] = RawPath,
        ["path"] = Path,
        ["headers"] = JObject.FromObject(Headers),
        ["body"] = Body?.DeepClone() ?? JValue.CreateNull(),
        ["status"] = StatusCode,
        ["signature_valid"] = SignatureValid.HasValue ? new JValue(SignatureValid.Value) : JValue.CreateNull(),
    };
}

/// <summary>An object stored through a bucket PUT.</summary>
public sealed record BucketObject(string Key, byte[] Data, string ContentType, DateTime StoredAtUtc)
{
    public string ETag => "\"" + Convert.ToHexString(MD5.HashData(Data)).ToLowerInvariant() + "\"";
}

/// <summary>State shared by every route of one running stand-in.</summary>
public sealed class StubState
{
    internal static readonly string[] HeadersOfInterest =
        { "X-Signature", "Authorization", "Content-Type", "User-Agent", "Content-Length" };

    private readonly object _lock = new();
    private readonly List<ReceivedRequest> _received = new();
    private Dictionary<string, List<string>> _affordances;
    private readonly ConcurrentDictionary<string, int> _tokensUsed = new(StringComparer.Ordinal);
    private int _gitHubRequests;

    public StubState(string secret, StubOptions options)
    {
        Secret = secret;
        Options = options;
        _affordances = options.Affordances ?? StubOptions.DefaultAffordances();
        Comfy = new ComfyState();
        Cloud = new CloudState();
    }

    public string Secret { get; }
    public StubOptions Options { get; }
    public ComfyState Comfy { get; }
    public CloudState Cloud { get; }

    /// <summary>Bucket objects keyed by routed path, e.g. "/snapshot-bucket/&lt;guid&gt;.json".</summary>
    public ConcurrentDictionary<string, BucketObject> Bucket { get; } = new(StringComparer.Ordinal);

    // ---- received requests ----

    internal void Record(ReceivedRequest r)
    {
        lock (_lock) _received.Add(r);
    }

    /// <summary>Copy of the received requests, optionally only those whose routed path starts with <paramref name="pathPrefix"/>.</summary>
    public List<ReceivedRequest> Received(string? pathPrefix = null)
    {
        lock (_lock)
            return _received.Where(r => pathPrefix == null || r.Path.StartsWith(pathPrefix, StringComparison.Ordinal)).ToList();
    }

    public void ClearReceived()
    {
        lock (_lock) _received.Clear();
    }

    // ---- affordances ----

    public Dictionary<string, List<string>> Affordances
    {
        get { lock (_lock) return _affordances.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()); }
    }

    /// <summary>Replaces what the ComfyUI stand-in offers (null: the default set).</summary>
    public void SetAffordances(Dictionary<string, List<string>>? affordances)
    {
        lock (_lock) _affordances = affordances?.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()) ?? StubOptions.DefaultAffordances();
    }

    // ---- cloud usage tokens ----

    public int TokensAllotted => Options.Tokens;

    public int TokensUsed(string user) => _tokensUsed.TryGetValue(user, out var n) ? n : 0;

    /// <summary>Takes one token from <paramref name="user"/>; false when none are left.</summary>
    internal bool TryChargeToken(string user)
    {
        while (true)
        {
            bool known = _tokensUsed.TryGetValue(user, out int used);
            if (used >= Options.Tokens) return false;
            if (known ? _tokensUsed.TryUpdate(user, used + 1, used) : _tokensUsed.TryAdd(user, 1)) return true;
        }
    }

    internal void RefundToken(string user) => _tokensUsed.AddOrUpdate(user, 0, (_, n) => Math.Max(0, n - 1));

    public void SetTokensUsed(string user, int used) => _tokensUsed[user] = used;

    public IReadOnlyDictionary<string, int> AllTokensUsed => new Dictionary<string, int>(_tokensUsed);

    // ---- GitHub rate limit ----

    internal int CountGitHubRequest() => Interlocked.Increment(ref _gitHubRequests);
    public int GitHubRequests => Volatile.Read(ref _gitHubRequests);

    /// <summary>Clears received requests, bucket objects, usage, GitHub counters and finished jobs.</summary>
    public void Reset()
    {
        ClearReceived();
        Bucket.Clear();
        _tokensUsed.Clear();
        Interlocked.Exchange(ref _gitHubRequests, 0);
        Comfy.ClearFinished();
        Cloud.Clear();
        SetAffordances(Options.Affordances);
    }

    // ---- helpers ----

    /// <summary>Lower-case hex HMAC-SHA256 of the body bytes keyed with the UTF-8 secret, as the
    /// plug-in computes X-Signature (EndpointPseudorandomCloud / AnalyticsAPIReporter).</summary>
    public static string Sign(byte[] body, string secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        return Convert.ToHexString(hmac.ComputeHash(body)).ToLowerInvariant();
    }

    public static string Sign(string body, string secret) => Sign(Encoding.UTF8.GetBytes(body), secret);

    /// <summary>Checks the X-Signature header against the raw body; marks the received record.</summary>
    internal bool CheckSignature(HttpContext ctx)
    {
        byte[] body = RawBody(ctx);
        string? given = ctx.Request.Headers["X-Signature"].FirstOrDefault();
        bool ok = false;
        if (!string.IsNullOrEmpty(given))
        {
            byte[] expected = Encoding.ASCII.GetBytes(Sign(body, Secret));
            byte[] actual = Encoding.ASCII.GetBytes(given.Trim().ToLowerInvariant());
            ok = CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        if (ctx.Items["stub.received"] is ReceivedRequest rec) rec.SignatureValid = ok;
        return ok;
    }

    internal static byte[] RawBody(HttpContext ctx) => ctx.Items["stub.body"] as byte[] ?? Array.Empty<byte>();

    internal static string RawBodyText(HttpContext ctx) => Encoding.UTF8.GetString(RawBody(ctx));

    internal static JToken? TryParseJson(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None };
            var token = JToken.ReadFrom(reader);
            while (reader.Read()) { if (reader.TokenType != JsonToken.Comment) return null; }
            return token;
        }
        catch (JsonException) { return null; }
    }

    internal static IResult Json(JToken body, int status = 200) =>
        Results.Text(body.ToString(Formatting.None), "application/json; charset=utf-8", Encoding.UTF8, status);

    /// <summary>Base address of this server as the client reached it (for URLs we hand out).</summary>
    internal static string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";
}
