// Stand-in for the public upload buckets (snapshot-bucket, snapshot-storage, upload-bucket,
// spatial-package-bucket; not reachable here): PUT stores the body in memory under its path, GET
// serves it back. Hosts are told apart by path only, e.g. PUT /snapshot-bucket/<guid>.json.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

internal static class BucketRoutes
{
    public static void Map(WebApplication app, StubState state)
    {
        // Catch-alls have the lowest route precedence, so every named route wins over these.
        app.MapPut("/{**key}", (HttpContext ctx) =>
        {
            string key = ctx.Request.Path.Value ?? "/";
            if (key == "/" || key.EndsWith('/'))
                return StubState.Json(new JObject { ["error"] = "InvalidKey", ["message"] = "An object key (file name) is required." }, 400);
            string contentType = ctx.Request.ContentType ?? "application/octet-stream";
            var obj = new BucketObject(key, StubState.RawBody(ctx), contentType, DateTime.UtcNow);
            state.Bucket[key] = obj;
            ctx.Response.Headers.ETag = obj.ETag;
            return Results.Ok();
        });

        app.MapGet("/{**key}", (HttpContext ctx) =>
        {
            var obj = Find(state, ctx.Request.Path.Value ?? "/");
            if (obj == null)
                return StubState.Json(new JObject { ["error"] = "NoSuchKey", ["message"] = "The specified key does not exist." }, 404);
            ctx.Response.Headers.ETag = obj.ETag;
            return Results.Bytes(obj.Data, obj.ContentType);
        });
    }

    /// <summary>Looks an object up by path; falls back to the file name alone, so a URL whose host
    /// part was mapped to a different path prefix still finds the (GUID-named) object.</summary>
    internal static BucketObject? Find(StubState state, string path)
    {
        path = Routing.FoldSlashes(path);
        if (state.Bucket.TryGetValue(path, out var obj)) return obj;
        string name = path[(path.LastIndexOf('/') + 1)..];
        if (name.Length == 0) return null;
        return state.Bucket.Values
            .Where(o => o.Key.EndsWith("/" + name, StringComparison.Ordinal))
            .OrderByDescending(o => o.StoredAtUtc)
            .FirstOrDefault();
    }
}
