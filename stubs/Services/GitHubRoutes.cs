// Stand-in for the GitHub REST contents API (https://api.github.com, not reachable here) and for
// raw file downloads, as GitHubClient.DownloadLibraryAsync / TestRepositoryAccessAsync and
// WorkflowLibrary read them: GET /repos/{owner}/{repo}/contents[/{path}] lists folders and returns
// files (base64 content) from library/<owner>/<repo>/...; download_url points back at this server.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

internal static class GitHubRoutes
{
    private const string Branch = "main";
    private static readonly FileExtensionContentTypeProvider ContentTypes = new();

    public static void Map(WebApplication app, StubState state, string libraryRoot)
    {
        app.MapGet("/repos/{owner}/{repo}", (HttpContext ctx, string owner, string repo) =>
            Api(ctx, state, () =>
            {
                var dir = RepoDir(libraryRoot, owner, repo);
                return dir == null ? NotFound() : StubState.Json(RepoJson(ctx, owner, repo, dir));
            }));
        app.MapGet("/repos/{owner}/{repo}/contents", (HttpContext ctx, string owner, string repo) =>
            Api(ctx, state, () => Contents(ctx, libraryRoot, owner, repo, "")));
        app.MapGet("/repos/{owner}/{repo}/contents/{**path}", (HttpContext ctx, string owner, string repo, string? path) =>
            Api(ctx, state, () => Contents(ctx, libraryRoot, owner, repo, path ?? "")));
        // The gitRef segment is ignored and the file is read as it is on disk, whereas GitHub's
        // raw download serves the file at the named branch, tag or commit.
        app.MapGet("/raw/{owner}/{repo}/{gitRef}/{**path}", (string owner, string repo, string gitRef, string? path) =>
        {
            var dir = RepoDir(libraryRoot, owner, repo);
            var fsi = dir == null ? null : Resolve(dir, path ?? "");
            if (fsi is not FileInfo file) return Results.Text("404: Not Found", "text/plain", statusCode: 404);
            return Results.Bytes(File.ReadAllBytes(file.FullName), ContentType(file.Name));
        });
    }

    private static string ContentType(string name) =>
        ContentTypes.TryGetContentType(name, out var ct) ? ct : "application/octet-stream";

    private static IResult NotFound() => StubState.Json(new JObject
    {
        ["message"] = "Not Found",
        ["documentation_url"] = "https://docs.github.com/rest/repos/contents#get-repository-content",
        ["status"] = "404",
    }, 404);

    /// <summary>Token check and rate limit, with GitHub's X-RateLimit-* headers.</summary>
    private static IResult Api(HttpContext ctx, StubState state, Func<IResult> handler)
    {
        string auth = ctx.Request.Headers.Authorization.FirstOrDefault() ?? "";
        // With no token configured, every Authorization header passes, whereas GitHub answers 401
        // to an invalid token.
        if (auth.Length > 0 && state.Options.GitHubToken != null)
        {
            string given = auth.StartsWith("token ", StringComparison.OrdinalIgnoreCase) ? auth[6..].Trim()
                : auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth[7..].Trim() : "";
            if (given != state.Options.GitHubToken)
                return StubState.Json(new JObject
                {
                    ["message"] = "Bad credentials",
                    ["documentation_url"] = "https://docs.github.com/rest",
                    ["status"] = "401",
                }, 401);
        }

        // Authenticated requests count against the same limit as anonymous ones, while GitHub
        // gives authenticated requests a higher limit.
        int used = state.CountGitHubRequest();
        int limit = state.Options.GitHubRateLimit;
        long reset = (DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 3600 + 1) * 3600;
        var h = ctx.Response.Headers;
        h["X-RateLimit-Limit"] = limit.ToString();
        h["X-RateLimit-Remaining"] = Math.Max(0, limit - used).ToString();
        h["X-RateLimit-Reset"] = reset.ToString();
        h["X-RateLimit-Used"] = Math.Min(used, limit).ToString();
        h["X-RateLimit-Resource"] = "core";
        h["X-GitHub-Media-Type"] = "github.v3; format=json";
        if (used > limit)
            return StubState.Json(new JObject
            {
                ["message"] = "API rate limit exceeded for 127.0.0.1. (But here's the good news: Authenticated requests get a higher rate limit. Check out the documentation for more details.)",
                ["documentation_url"] = "https://docs.github.com/rest/overview/resources-in-the-rest-api#rate-limiting",
            }, 403);
        return handler();
    }

    /// <summary>
    /// Any ref query parameter is ignored, whereas GitHub returns the contents at that ref.
    /// </summary>
    private static IResult Contents(HttpContext ctx, string libraryRoot, string owner, string repo, string path)
    {
        var dir = RepoDir(libraryRoot, owner, repo);
        if (dir == null) return NotFound();
        var fsi = Resolve(dir, path);
        if (fsi == null) return NotFound();
        string realOwner = dir.Parent!.Name, realRepo = dir.Name;
        if (fsi is DirectoryInfo d)
        {
            // Entries whose names start with a dot are dropped, whereas GitHub lists dotfiles such
            // as .gitignore.
            var items = new JArray(d.EnumerateFileSystemInfos()
                .Where(e => !e.Name.StartsWith('.'))
                .OrderBy(e => e.Name, StringComparer.Ordinal)
                .Select(e => ItemJson(ctx, realOwner, realRepo, dir, e)));
            return StubState.Json(items);
        }
        var file = (FileInfo)fsi;
        var json = ItemJson(ctx, realOwner, realRepo, dir, file);
        byte[] bytes = File.ReadAllBytes(file.FullName);
        json["content"] = Base64Lines(bytes);
        json["encoding"] = "base64";
        return StubState.Json(json);
    }

    /// <summary>GitHub wraps base64 content at 60 characters with "\n".</summary>
    private static string Base64Lines(byte[] bytes)
    {
        string b64 = Convert.ToBase64String(bytes);
        var sb = new StringBuilder(b64.Length + b64.Length / 60 + 1);
        for (int i = 0; i < b64.Length; i += 60)
            sb.Append(b64, i, Math.Min(60, b64.Length - i)).Append('\n');
        return sb.ToString();
    }

    private static JObject RepoJson(HttpContext ctx, string owner, string repo, DirectoryInfo dir)
    {
        string baseUrl = StubState.BaseUrl(ctx);
        string fullName = $"{dir.Parent!.Name}/{dir.Name}";
        return new JObject
        {
            ["id"] = BitConverter.ToInt32(SHA1.HashData(Encoding.UTF8.GetBytes(fullName)), 0) & int.MaxValue,
            ["name"] = dir.Name,
            ["full_name"] = fullName,
            ["private"] = false,
            ["owner"] = new JObject { ["login"] = dir.Parent!.Name, ["type"] = "Organization" },
            ["html_url"] = $"https://github.com/{fullName}",
            ["description"] = $"Stand-in repository served from {dir.FullName}",
            ["url"] = $"{baseUrl}/repos/{fullName}",
            ["contents_url"] = $"{baseUrl}/repos/{fullName}/contents/{{+path}}",
            ["default_branch"] = Branch,
        };
    }

    private static JObject ItemJson(HttpContext ctx, string owner, string repo, DirectoryInfo repoDir, FileSystemInfo e)
    {
        string baseUrl = StubState.BaseUrl(ctx);
        string rel = Path.GetRelativePath(repoDir.FullName, e.FullName).Replace('\\', '/');
        string escaped = string.Join('/', rel.Split('/').Select(Uri.EscapeDataString));
        bool isDir = e is DirectoryInfo;
        string sha = isDir ? TreeSha((DirectoryInfo)e) : BlobSha(File.ReadAllBytes(e.FullName));
        string self = $"{baseUrl}/repos/{owner}/{repo}/contents/{escaped}?ref={Branch}";
        string git = $"{baseUrl}/repos/{owner}/{repo}/git/{(isDir ? "trees" : "blobs")}/{sha}";
        string html = $"https://github.com/{owner}/{repo}/{(isDir ? "tree" : "blob")}/{Branch}/{escaped}";
        return new JObject
        {
            ["name"] = e.Name,
            ["path"] = rel,
            ["sha"] = sha,
            ["size"] = isDir ? 0 : ((FileInfo)e).Length,
            ["url"] = self,
            ["html_url"] = html,
            ["git_url"] = git,
            ["download_url"] = isDir ? JValue.CreateNull() : $"{baseUrl}/raw/{owner}/{repo}/{Branch}/{escaped}",
            ["type"] = isDir ? "dir" : "file",
            ["_links"] = new JObject { ["self"] = self, ["git"] = git, ["html"] = html },
        };
    }

    /// <summary>Git's blob id: SHA-1 of "blob {size}\0" + content.</summary>
    private static string BlobSha(byte[] content)
    {
        byte[] header = Encoding.ASCII.GetBytes($"blob {content.Length}\0");
        return Convert.ToHexString(SHA1.HashData(header.Concat(content).ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// This is not git's tree id, which hashes a "tree {size}\0" header followed by binary entries
    /// of mode, name and raw SHA; here "name:sha" text lines are hashed instead, so the value
    /// differs from the sha GitHub reports.
    /// </summary>
    private static string TreeSha(DirectoryInfo d)
    {
        var sb = new StringBuilder();
        foreach (var e in d.EnumerateFileSystemInfos().OrderBy(x => x.Name, StringComparer.Ordinal))
            sb.Append(e.Name).Append(':').Append(e is DirectoryInfo sub ? TreeSha(sub) : BlobSha(File.ReadAllBytes(e.FullName))).Append('\n');
        return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("tree\0" + sb))).ToLowerInvariant();
    }

    /// <summary>Owner and repository names match case-insensitively, as on GitHub.</summary>
    internal static DirectoryInfo? RepoDir(string libraryRoot, string owner, string repo)
    {
        if (!Directory.Exists(libraryRoot) || !SafeSegment(owner) || !SafeSegment(repo)) return null;
        var ownerDir = new DirectoryInfo(libraryRoot).EnumerateDirectories()
            .FirstOrDefault(d => string.Equals(d.Name, owner, StringComparison.OrdinalIgnoreCase));
        return ownerDir?.EnumerateDirectories().FirstOrDefault(d => string.Equals(d.Name, repo, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Paths inside a repository are case-sensitive; "." and ".." segments are refused.</summary>
    private static FileSystemInfo? Resolve(DirectoryInfo repoDir, string path)
    {
        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        FileSystemInfo current = repoDir;
        foreach (string raw in segments)
        {
            string seg = Uri.UnescapeDataString(raw);
            if (!SafeSegment(seg) || current is not DirectoryInfo dir) return null;
            var next = dir.EnumerateFileSystemInfos().FirstOrDefault(e => e.Name == seg);
            if (next == null) return null;
            current = next;
        }
        return current;
    }

    private static bool SafeSegment(string s) =>
        s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(new[] { '/', '\\', '\0' }) < 0;
}
