// Stand-in for the analytics API (https://analytics.example, not reachable here): POST
// /report_usage and /report_error as AnalyticsAPIReporter.SendToApi sends them, signed with
// X-Signature = hex HMAC-SHA256(body, intra-API secret). Everything received is kept in memory and
// listed at GET /_stub/received.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

internal static class AnalyticsRoutes
{
    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/report_usage", (HttpContext ctx) => Report(ctx, state, usage: true));
        app.MapPost("/report_error", (HttpContext ctx) => Report(ctx, state, usage: false));
    }

    private static IResult Error(string description, int status) =>
        StubState.Json(new JObject { ["description"] = description }, status);

    private static IResult Report(HttpContext ctx, StubState state, bool usage)
    {
        if (!state.CheckSignature(ctx))
            return Error("Invalid or missing X-Signature.", 401);
        var parsed = StubState.TryParseJson(StubState.RawBodyText(ctx));
        if (parsed is not JObject body)
            return Error("The request body must be a JSON object" + (parsed?.Type == JTokenType.Null ? " (got null)." : "."), 400);
        if (body["user_signature"] is not JObject)
            return Error("Missing user_signature.", 400);
        if (body["environment_signature"] is not JObject)
            return Error("Missing environment_signature.", 400);
        if (body["date_reported"]?.Type != JTokenType.String)
            return Error("Missing date_reported.", 400);

        if (usage)
        {
            if (body["jobs"] is not JArray jobs)
                return Error("Missing jobs array.", 400);
            if (jobs.Any(j => j is not JObject))
                return Error("Every entry of jobs must be an object.", 400);
            return StubState.Json(new JObject { ["received"] = true, ["jobs_recorded"] = jobs.Count });
        }

        if (body["error"] is not JObject err || err["message"] == null)
            return Error("Missing error.message.", 400);
        int logCount = body["logs"] is JArray logs ? logs.Count : 0;
        return StubState.Json(new JObject
        {
            ["received"] = true,
            ["report_id"] = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(StubState.RawBody(ctx)))[..16].ToLowerInvariant(),
            ["logs_recorded"] = logCount,
        });
    }
}
