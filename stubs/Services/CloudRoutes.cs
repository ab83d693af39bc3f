// Stand-in for the Pseudorandom cloud engine (https://cloudengine.example, not reachable here):
// POST /ping, /initialize and /status/{id} as EndpointPseudorandomCloud calls them, each signed with
// X-Signature = hex HMAC-SHA256(body, intra-API secret). A job goes IN_QUEUE -> IN_PROGRESS ->
// COMPLETED over a few polls; its image is rendered from the posted graph and uploaded snapshot.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

public enum CloudJobStatus { IN_QUEUE, IN_PROGRESS, COMPLETED, FAILED, CANCELLED, TIMED_OUT }

public sealed class CloudJob
{
    public string Id { get; init; } = "";
    public string User { get; init; } = "";
    public JObject ComfyWorkflow { get; init; } = new();
    public JObject PseudorandomWorkflow { get; init; } = new();
    public string SnapshotUrl { get; init; } = "";
    public long Seed { get; init; }
    public DateTime CreatedAtUtc { get; init; }
    public int Polls { get; internal set; }
    public CloudJobStatus Status { get; internal set; } = CloudJobStatus.IN_QUEUE;
    public DateTime? ResolvedAtUtc { get; internal set; }
    public double ExecutionSeconds { get; internal set; }
    public string? FailureMessage { get; internal set; }
    public List<byte[]> Results { get; } = new();
    /// <summary>Set by POST /_stub/cloud/{id}/{cancel|timeout|fail}: applied at the next poll.</summary>
    internal CloudJobStatus? ForcedOutcome { get; set; }
}

public sealed class CloudState
{
    public ConcurrentDictionary<string, CloudJob> Jobs { get; } = new(StringComparer.Ordinal);
    internal void Clear() => Jobs.Clear();
}

internal static class CloudRoutes
{
    private static readonly string[] Editions = { "consumer", "enterprise" };

    public static void Map(WebApplication app, StubState state)
    {
        app.MapPost("/ping", (HttpContext ctx) => Ping(ctx, state));
        app.MapPost("/initialize", (HttpContext ctx) => Initialize(ctx, state));
        app.MapPost("/status/{id}", (HttpContext ctx, string id) => Status(ctx, state, id));
        app.MapGet("/cloud/results/{id}/{index:int}.png", (string id, int index) =>
            state.Cloud.Jobs.TryGetValue(id, out var job) && job.Status == CloudJobStatus.COMPLETED && index >= 0 && index < job.Results.Count
                ? Results.Bytes(job.Results[index], "image/png")
                : Results.NotFound());
    }

    private static IResult Error(string description, int status, JObject? extra = null)
    {
        var body = new JObject { ["description"] = description };
        if (extra != null) body.Merge(extra);
        return StubState.Json(body, status);
    }

    /// <summary>Signature check, then the body as an object with a user_signature object.</summary>
    private static (JObject? body, JObject? user, IResult? error) ReadSigned(HttpContext ctx, StubState state)
    {
        if (!state.CheckSignature(ctx))
            return (null, null, Error("Invalid or missing X-Signature.", 401));
        if (StubState.TryParseJson(StubState.RawBodyText(ctx)) is not JObject body)
            return (null, null, Error("The request body must be a JSON object.", 400));
        if (body["user_signature"] is not JObject user)
            return (body, null, Error("Missing user_signature in request body.", 400));
        return (body, user, null);
    }

    internal static string UserKey(JObject user) => user["zoo_sub"]?.ToString() ?? "";

    internal static bool IsVerified(StubState state, JObject user)
    {
        string sub = UserKey(user);
        string edition = user["zoo_product_edition"]?.ToString() ?? "";
        return sub.Length > 0
               && Editions.Contains(edition.ToLowerInvariant())
               && !state.Options.UnverifiedUsers.Contains(sub);
    }

    private static JObject UsageInfo(StubState state, string user)
    {
        var now = DateTime.UtcNow;
        var periodEnd = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
        return new JObject
        {
            ["tokens_used"] = state.TokensUsed(user),
            ["tokens_allotted"] = state.TokensAllotted,
            ["subscription_current_period_end"] = periodEnd.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"),
        };
    }

    private static JObject Envelope(StubState state, string user, bool verified)
    {
        var o = new JObject
        {
            ["user_verified"] = verified,
            ["endpoint_info"] = new JObject { ["id"] = "stub-cloud-engine", ["name"] = "Stand-in cloud engine (loopback)" },
        };
        if (verified) o["usage_info"] = UsageInfo(state, user);
        return o;
    }

    private static IResult Ping(HttpContext ctx, StubState state)
    {
        var (_, user, error) = ReadSigned(ctx, state);
        if (error != null) return error;
        bool verified = IsVerified(state, user!);
        return StubState.Json(Envelope(state, UserKey(user!), verified));
    }

    private static IResult Initialize(HttpContext ctx, StubState state)
    {
        var (body, user, error) = ReadSigned(ctx, state);
        if (error != null) return error;
        string userKey = UserKey(user!);
        if (!IsVerified(state, user!))
            return Error("Your account is not authorized to use the Pseudorandom Cloud.", 403, new JObject { ["user_verified"] = false });
        if (body!["environment_signature"] is not JObject)
            return Error("Missing environment_signature in request body.", 400);

        if (body["comfy_workflow"]?.Type != JTokenType.String || StubState.TryParseJson((string)body["comfy_workflow"]!) is not JObject graph)
            return Error("comfy_workflow must be a string holding a ComfyUI API-format graph.", 400);
        var validation = ComfyGraph.Validate(graph, null);
        if (!validation.Ok)
            return Error($"The workflow is invalid: {validation.Message}: {validation.Details}", 400);

        if (body["pseudorandom_workflow"]?.Type != JTokenType.String
            || StubState.TryParseJson((string)body["pseudorandom_workflow"]!) is not JObject prWorkflow
            || prWorkflow["pseudorandom_workflow_schema_version"] == null)
            return Error("pseudorandom_workflow must be a string holding a Pseudorandom workflow (with pseudorandom_workflow_schema_version).", 400);

        string? snapshotUrl = body["snapshot_url"]?.Type == JTokenType.String ? (string?)body["snapshot_url"] : null;
        if (snapshotUrl == null || !Uri.IsWellFormedUriString(snapshotUrl, UriKind.Absolute))
            return Error("snapshot_url must be the absolute URL of the uploaded snapshot.", 400);
        if (body["seed"] == null || !ComfyGraph.TryInt(body["seed"]!, out long seed))
            return Error("seed must be an integer.", 400);

        if (!state.TryChargeToken(userKey))
            return Error($"No usage tokens left: {state.TokensUsed(userKey)} of {state.TokensAllotted} used in the current period.", 402,
                Envelope(state, userKey, true));

        var job = new CloudJob
        {
            Id = Guid.NewGuid().ToString("N"),
            User = userKey,
            ComfyWorkflow = graph,
            PseudorandomWorkflow = prWorkflow,
            SnapshotUrl = snapshotUrl,
            Seed = seed,
            CreatedAtUtc = DateTime.UtcNow,
        };
        state.Cloud.Jobs[job.Id] = job;
        var response = Envelope(state, userKey, true);
        response.AddFirst(new JProperty("id", job.Id));
        return StubState.Json(response);
    }

    private static IResult Status(HttpContext ctx, StubState state, string id)
    {
        var (_, user, error) = ReadSigned(ctx, state);
        if (error != null) return error;
        string userKey = UserKey(user!);
        if (!state.Cloud.Jobs.TryGetValue(id, out var job))
            return Error("Job not found.", 404);
        if (job.User != userKey)
            return Error("Job doesn't belong to requesting user.", 403);

        lock (job) Advance(state, job);

        var jobJson = new JObject { ["id"] = job.Id, ["status"] = job.Status.ToString() };
        switch (job.Status)
        {
            case CloudJobStatus.IN_QUEUE:
                jobJson["position_in_queue"] = state.Cloud.Jobs.Values.Count(j =>
                    j != job && j.CreatedAtUtc < job.CreatedAtUtc && j.Status is CloudJobStatus.IN_QUEUE or CloudJobStatus.IN_PROGRESS);
                break;
            case CloudJobStatus.COMPLETED:
                string baseUrl = StubState.BaseUrl(ctx);
                jobJson["result_urls"] = new JArray(Enumerable.Range(0, job.Results.Count).Select(i => $"{baseUrl}/cloud/results/{job.Id}/{i}.png"));
                jobJson["timing_info"] = new JObject
                {
                    ["date_created"] = job.CreatedAtUtc.ToString("o"),
                    ["date_resolved"] = job.ResolvedAtUtc?.ToString("o"),
                    ["time_execution"] = Math.Round(job.ExecutionSeconds, 3),
                };
                // Figures derived from the work done (pixels rendered), not a stored answer.
                double megapixels = job.Results.Sum(PngMegapixels);
                jobJson["environmental_info"] = new JObject
                {
                    ["energy_kwh"] = Math.Round(0.0009 * megapixels + 0.0001, 6),
                    ["carbon_kgco2e"] = Math.Round(0.0004 * megapixels + 0.00005, 6),
                    ["water_l"] = Math.Round(0.002 * megapixels + 0.0002, 6),
                    ["worker_location"] = "loopback (127.0.0.1)",
                };
                break;
            case CloudJobStatus.FAILED:
                jobJson["failure_message"] = job.FailureMessage;
                break;
        }
        var response = Envelope(state, userKey, IsVerified(state, user!));
        response.AddFirst(new JProperty("job", jobJson));
        return StubState.Json(response);
    }

    /// <summary>One poll moves the job on: queued polls, running polls, then the render.</summary>
    private static void Advance(StubState state, CloudJob job)
    {
        if (job.Status is CloudJobStatus.COMPLETED or CloudJobStatus.FAILED or CloudJobStatus.CANCELLED or CloudJobStatus.TIMED_OUT)
            return;
        job.Polls++;
        if (job.ForcedOutcome is { } forced)
        {
            job.Status = forced;
            job.FailureMessage = forced == CloudJobStatus.FAILED ? "The job was failed on request (stand-in test hook)." : null;
            job.ResolvedAtUtc = DateTime.UtcNow;
            state.RefundToken(job.User);
            return;
        }
        if (job.Polls <= state.Options.CloudQueuedPolls) { job.Status = CloudJobStatus.IN_QUEUE; return; }
        if (job.Polls <= state.Options.CloudQueuedPolls + state.Options.CloudRunningPolls) { job.Status = CloudJobStatus.IN_PROGRESS; return; }

        var started = DateTime.UtcNow;
        var inputs = ComfyGraph.ExtractRenderInputs(job.ComfyWorkflow);
        var references = new List<string> { job.SnapshotUrl };
        references.AddRange(inputs.SnapshotReferences.Where(r => r != job.SnapshotUrl));
        var snapshot = SnapshotResolver.Resolve(state, references, out string? problem);
        if (snapshot == null)
        {
            job.Status = CloudJobStatus.FAILED;
            job.FailureMessage = problem;
            job.ResolvedAtUtc = DateTime.UtcNow;
            state.RefundToken(job.User);
            return;
        }
        // The graph carries the seed (__PSEUDORANDOM_SEED__); the posted "seed" is the fallback.
        if (inputs.Seed == 0) inputs.Seed = job.Seed;
        job.Results.AddRange(Renderer.Render(inputs, snapshot, null));
        job.ExecutionSeconds = (DateTime.UtcNow - started).TotalSeconds;
        job.ResolvedAtUtc = DateTime.UtcNow;
        job.Status = CloudJobStatus.COMPLETED;
    }

    private static double PngMegapixels(byte[] png)
    {
        if (png.Length < 24) return 0;
        int w = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int h = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        return w * (double)h / 1_000_000.0;
    }
}
