// Stand-in for the plug-in's remote servers (ComfyUI, GitHub contents API, cloud engine, analytics,
// upload buckets; none reachable here): builds and starts the one loopback web application, either
// from Program.Main or in-process from a test (StubServer.StartAsync).
using System.Net;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

/// <summary>A running stand-in. Dispose to stop it.</summary>
public sealed class StubHost : IAsyncDisposable
{
    internal StubHost(WebApplication app, StubState state, int port)
    {
        App = app;
        State = state;
        Port = port;
    }

    public WebApplication App { get; }
    public StubState State { get; }
    public int Port { get; }
    /// <summary>"http://127.0.0.1:PORT" (no trailing slash).</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    public async ValueTask DisposeAsync()
    {
        await App.StopAsync();
        await App.DisposeAsync();
    }
}

/// <summary>Host lifetime that neither prints nor hooks process signals.</summary>
internal sealed class QuietLifetime : IHostLifetime
{
    /// <summary>
    /// Both methods return at once, so start-up waits for nothing and no Ctrl+C or SIGTERM handler
    /// is hooked, unlike the default console lifetime of a .NET host, which hooks those signals to
    /// stop the application and writes start-up messages.
    /// </summary>
    public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

public static class StubServer
{
    /// <summary>Default secret when none is given (printed at start-up so signed calls can be made).</summary>
    public const string DefaultSecret = "pseudorandom-stand-in-secret";

    /// <summary>
    /// Starts the stand-in on 127.0.0.1:<paramref name="port"/> (0: a free port; see
    /// <see cref="StubHost.Port"/>). <paramref name="secret"/> is the intra-API secret that
    /// X-Signature headers are checked with.
    /// </summary>
    public static async Task<StubHost> StartAsync(int port, string secret, StubOptions? options = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(secret);
        options = options?.Clone() ?? new StubOptions();
        string libraryRoot = ResolveLibraryRoot(options.LibraryRoot);
        var state = new StubState(secret, options);

        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ApplicationName = typeof(StubServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            Args = Array.Empty<string>(),
        });
        builder.Logging.ClearProviders();
        if (options.Verbose) builder.Logging.AddConsole().SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, port);
            k.Limits.MaxRequestBodySize = 512L * 1024 * 1024;
        });
        builder.WebHost.UseUrls(); // only the Listen() above; ignore ASPNETCORE_URLS
        builder.Services.AddSingleton<IHostLifetime, QuietLifetime>(); // leave Ctrl+C/SIGTERM to the caller
        builder.Services.AddSingleton(state);
        builder.Services.AddHostedService<ComfyWorker>();

        var app = builder.Build();
        Routing.UsePlumbing(app, state);
        app.UseRouting();

        ComfyRoutes.Map(app, state);
        CloudRoutes.Map(app, state);
        AnalyticsRoutes.Map(app, state);
        GitHubRoutes.Map(app, state, libraryRoot);
        MapControlRoutes(app, state, libraryRoot);
        BucketRoutes.Map(app, state);

        await app.StartAsync(cancellationToken);

        int actualPort = port;
        var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()?.Addresses;
        var first = addresses?.FirstOrDefault();
        if (first != null && Uri.TryCreate(first, UriKind.Absolute, out var uri)) actualPort = uri.Port;
        return new StubHost(app, state, actualPort);
    }

    /// <summary>Test hooks, all under /_stub (never recorded).</summary>
    private static void MapControlRoutes(WebApplication app, StubState state, string libraryRoot)
    {
        app.MapGet("/_stub/received", (HttpContext ctx) =>
        {
            string? prefix = ctx.Request.Query["path"].FirstOrDefault();
            return StubState.Json(new JArray(state.Received(prefix).Select(r => r.ToJson())));
        });
        app.MapDelete("/_stub/received", () => { state.ClearReceived(); return Results.NoContent(); });
        app.MapPost("/_stub/reset", () => { state.Reset(); return Results.NoContent(); });

        app.MapGet("/_stub/state", () => StubState.Json(new JObject
        {
            ["library_root"] = libraryRoot,
            ["affordances"] = JObject.FromObject(state.Affordances),
            ["tokens_allotted"] = state.TokensAllotted,
            ["tokens_used"] = JObject.FromObject(state.AllTokensUsed),
            ["github_requests"] = state.GitHubRequests,
            ["bucket_keys"] = new JArray(state.Bucket.Keys.OrderBy(k => k, StringComparer.Ordinal)),
            ["comfy_jobs"] = new JArray(state.Comfy.Jobs.Select(j => new JObject { ["id"] = j.Id, ["state"] = j.State.ToString() })),
            ["cloud_jobs"] = new JArray(state.Cloud.Jobs.Values.OrderBy(j => j.CreatedAtUtc)
                .Select(j => new JObject { ["id"] = j.Id, ["user"] = j.User, ["status"] = j.Status.ToString(), ["polls"] = j.Polls })),
        }));

        app.MapPut("/_stub/affordances", (HttpContext ctx) =>
        {
            if (StubState.TryParseJson(StubState.RawBodyText(ctx)) is not JObject o || o.Properties().Any(p => p.Value is not JArray))
                return StubState.Json(new JObject { ["error"] = "Body must be {\"category\": [\"id\", ...]}" }, 400);
            state.SetAffordances(o.Properties().ToDictionary(p => p.Name, p => p.Value.Select(t => t.ToString()).ToList()));
            return Results.NoContent();
        });
        app.MapDelete("/_stub/affordances", () => { state.SetAffordances(null); return Results.NoContent(); });

        // {"user": "<zoo_sub>", "used": N}
        app.MapPost("/_stub/tokens", (HttpContext ctx) =>
        {
            if (StubState.TryParseJson(StubState.RawBodyText(ctx)) is not JObject o || o["user"] == null || o["used"]?.Type != JTokenType.Integer)
                return StubState.Json(new JObject { ["error"] = "Body must be {\"user\": \"<zoo_sub>\", \"used\": N}" }, 400);
            state.SetTokensUsed(o["user"]!.ToString(), o["used"]!.Value<int>());
            return Results.NoContent();
        });

        // outcome: cancel | timeout | fail — applied at the job's next status poll.
        app.MapPost("/_stub/cloud/{id}/{outcome}", (string id, string outcome) =>
        {
            if (!state.Cloud.Jobs.TryGetValue(id, out var job)) return Results.NotFound();
            CloudJobStatus? s = outcome switch
            {
                "cancel" => CloudJobStatus.CANCELLED,
                "timeout" => CloudJobStatus.TIMED_OUT,
                "fail" => CloudJobStatus.FAILED,
                _ => null,
            };
            if (s == null) return Results.BadRequest();
            job.ForcedOutcome = s;
            return Results.NoContent();
        });
    }

    /// <summary>The library folder: the given one, else library/ next to the assembly, else the
    /// project's own library/ folder.</summary>
    internal static string ResolveLibraryRoot(string? configured)
    {
        if (!string.IsNullOrEmpty(configured)) return Path.GetFullPath(configured);
        string copied = Path.Combine(AppContext.BaseDirectory, "library");
        if (Directory.Exists(copied)) return copied;
        string? projectDir = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "StubProjectDir")?.Value;
        if (projectDir != null && Directory.Exists(Path.Combine(projectDir, "library")))
            return Path.Combine(projectDir, "library");
        return copied;
    }
}
