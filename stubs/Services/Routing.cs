// Stand-in for the plug-in's remote servers (not reachable here): request plumbing shared by all
// stand-ins: path folding (the analytics client sends "//report_usage"), host-alias prefixes,
// body buffering for signature checks, and the record behind GET /_stub/received.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

internal static class Routing
{
    /// <summary>First path segments that name a real host; a base address configured as
    /// http://127.0.0.1:PORT/&lt;alias&gt; then reaches the same routes as the bare address.</summary>
    internal static readonly string[] HostAliases =
        { "cloudengine", "cloudengine.example", "analytics", "analytics.example", "api.github.com", "github" };

    internal static string FoldSlashes(string path)
    {
        if (!path.Contains("//", StringComparison.Ordinal)) return path;
        var sb = new StringBuilder(path.Length);
        foreach (char c in path)
            if (!(c == '/' && sb.Length > 0 && sb[^1] == '/')) sb.Append(c);
        return sb.ToString();
    }

    internal static string StripAlias(string path)
    {
        foreach (string alias in HostAliases)
        {
            string p = "/" + alias + "/";
            if (path.StartsWith(p, StringComparison.OrdinalIgnoreCase) && path.Length > p.Length)
                return path[(p.Length - 1)..];
        }
        return path;
    }

    /// <summary>Must run before UseRouting.</summary>
    public static void UsePlumbing(WebApplication app, StubState state)
    {
        app.Use(async (ctx, next) =>
        {
            string rawPath = ctx.Request.Path.Value ?? "/";
            string routed = StripAlias(FoldSlashes(rawPath));
            if (routed != rawPath) ctx.Request.Path = new PathString(routed);

            // Buffer the body once: signatures are checked over the exact bytes sent.
            byte[] body = Array.Empty<byte>();
            if (ctx.Request.ContentLength is > 0 || ctx.Request.Headers.TransferEncoding.Count > 0)
            {
                // Multipart uploads (/upload/image) are left to ReadFormAsync.
                if (ctx.Request.ContentType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) != true)
                {
                    using var ms = new MemoryStream();
                    await ctx.Request.Body.CopyToAsync(ms);
                    body = ms.ToArray();
                    ctx.Request.Body = new MemoryStream(body);
                }
            }
            ctx.Items["stub.body"] = body;

            bool record = !HttpMethods.IsGet(ctx.Request.Method) && !HttpMethods.IsHead(ctx.Request.Method)
                          && !routed.StartsWith("/_stub", StringComparison.Ordinal);
            ReceivedRequest? rec = null;
            if (record)
            {
                rec = new ReceivedRequest
                {
                    ReceivedAtUtc = DateTime.UtcNow,
                    Method = ctx.Request.Method,
                    RawPath = rawPath,
                    Path = routed,
                    Headers = StubState.HeadersOfInterest
                        .Where(h => ctx.Request.Headers.ContainsKey(h))
                        .ToDictionary(h => h, h => ctx.Request.Headers[h].ToString()),
                    Body = DescribeBody(body, ctx.Request.ContentType),
                };
                ctx.Items["stub.received"] = rec;
            }

            await next();

            if (rec != null)
            {
                rec.StatusCode = ctx.Response.StatusCode;
                state.Record(rec);
            }
            if (state.Options.Verbose)
                Console.WriteLine($"{ctx.Request.Method} {rawPath}{ctx.Request.QueryString} -> {ctx.Response.StatusCode}");
        });
    }

    private static JToken? DescribeBody(byte[] body, string? contentType)
    {
        if (body.Length == 0) return null;
        string text;
        try { text = new UTF8Encoding(false, true).GetString(body); }
        catch (DecoderFallbackException) { return new JObject { ["base64"] = Convert.ToBase64String(body) }; }
        return StubState.TryParseJson(text) ?? new JValue(text);
    }
}
