// Stand-in for the plug-in's remote servers (not reachable here): the settings of the stand-in,
// given on the command line or by a test that starts it in-process.
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Services.Stub;

/// <summary>Settings of the stand-in server. Every member has a usable default.</summary>
public sealed class StubOptions
{
    /// <summary>Folder holding &lt;owner&gt;/&lt;repo&gt;/... trees served as GitHub repositories.
    /// Null: the library/ folder copied next to the assembly (or the project's own library/).</summary>
    public string? LibraryRoot { get; set; }

    /// <summary>What GET /api/pseudorandom/affordances reports and what POST /prompt accepts
    /// (model names, Pseudorandom* nodes). Null: <see cref="DefaultAffordances"/>.</summary>
    public Dictionary<string, List<string>>? Affordances { get; set; }

    /// <summary>Behave like a ComfyUI without the Pseudocomfy node pack: the affordances route
    /// answers 404.</summary>
    public bool AffordancesRouteMissing { get; set; }

    /// <summary>Cloud usage tokens allotted to each user (zoo_sub) per period; one render costs one.</summary>
    public int Tokens { get; set; } = 100;

    /// <summary>Users (zoo_sub values) the cloud engine reports as user_verified=false.</summary>
    public HashSet<string> UnverifiedUsers { get; set; } = new(StringComparer.Ordinal);

    /// <summary>If set, every ComfyUI route needs "Authorization: Bearer &lt;token&gt;" (401 otherwise).</summary>
    public string? ComfyToken { get; set; }

    /// <summary>If set, a GitHub request carrying an Authorization header with any other token gets
    /// 401 "Bad credentials". Requests without the header are always served (public repos).</summary>
    public string? GitHubToken { get; set; }

    /// <summary>GitHub API requests allowed before 403 "API rate limit exceeded".</summary>
    public int GitHubRateLimit { get; set; } = 5000;

    /// <summary>How long a ComfyUI job stays in queue_running.</summary>
    public int ComfyRenderMilliseconds { get; set; } = 1500;

    /// <summary>Cloud status polls answered IN_QUEUE, then IN_PROGRESS, before COMPLETED.</summary>
    public int CloudQueuedPolls { get; set; } = 1;
    public int CloudRunningPolls { get; set; } = 1;

    /// <summary>Log requests to the console (off by default: tests stay quiet).</summary>
    public bool Verbose { get; set; }

    public static Dictionary<string, List<string>> DefaultAffordances() => new()
    {
        ["custom_nodes"] = new() { "pseudocomfy", "comfyui_controlnet_aux" },
        ["checkpoints"] = new() { "sd_xl_base_1.0.safetensors", "v1-5-pruned-emaonly.safetensors" },
        ["controlnet"] = new() { "controlnet-depth-sdxl-1.0.safetensors", "control_v11p_sd15_canny.pth" },
        ["loras"] = new() { "watercolor_v1.safetensors" },
        ["vae"] = new() { "sdxl_vae.safetensors" },
    };

    /// <summary>Reads an affordances file: {"category": ["id", ...], ...}.</summary>
    public static Dictionary<string, List<string>> LoadAffordancesFile(string path)
    {
        var token = JToken.Parse(File.ReadAllText(path));
        if (token is not JObject obj)
            throw new InvalidDataException($"Affordances file '{path}' must hold a JSON object of string arrays.");
        var result = new Dictionary<string, List<string>>();
        foreach (var prop in obj.Properties())
        {
            if (prop.Value is not JArray arr)
                throw new InvalidDataException($"Affordances category '{prop.Name}' must be an array of strings.");
            result[prop.Name] = arr.Select(t => t.ToString()).ToList();
        }
        return result;
    }

    /// <summary>Parses the command line. Returns the port (0: any free port) and the secret.</summary>
    public static (int port, string? secret, StubOptions options) ParseArgs(string[] args)
    {
        var o = new StubOptions();
        int port = 0;
        string? secret = null;
        for (int i = 0; i < args.Length; i++)
        {
            string a = args[i];
            string Next()
            {
                if (i + 1 >= args.Length) throw new ArgumentException($"Option {a} needs a value.");
                return args[++i];
            }
            switch (a)
            {
                case "--port": port = int.Parse(Next()); break;
                case "--secret": secret = Next(); break;
                case "--library": o.LibraryRoot = Next(); break;
                case "--affordances":
                    {
                        string v = Next();
                        if (v == "none") o.AffordancesRouteMissing = true;
                        else o.Affordances = LoadAffordancesFile(v);
                        break;
                    }
                case "--tokens": o.Tokens = int.Parse(Next()); break;
                case "--unverified-user":
                    foreach (var u in Next().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        o.UnverifiedUsers.Add(u);
                    break;
                case "--comfy-token": o.ComfyToken = Next(); break;
                case "--github-token": o.GitHubToken = Next(); break;
                case "--github-rate-limit": o.GitHubRateLimit = int.Parse(Next()); break;
                case "--render-ms": o.ComfyRenderMilliseconds = int.Parse(Next()); break;
                case "--cloud-queued-polls": o.CloudQueuedPolls = int.Parse(Next()); break;
                case "--cloud-running-polls": o.CloudRunningPolls = int.Parse(Next()); break;
                case "--verbose": o.Verbose = true; break;
                default: throw new ArgumentException($"Unknown option '{a}'.");
            }
        }
        return (port, secret, o);
    }

    internal StubOptions Clone() => new()
    {
        LibraryRoot = LibraryRoot,
        Affordances = Affordances?.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
        AffordancesRouteMissing = AffordancesRouteMissing,
        Tokens = Tokens,
        UnverifiedUsers = new HashSet<string>(UnverifiedUsers, StringComparer.Ordinal),
        ComfyToken = ComfyToken,
        GitHubToken = GitHubToken,
        GitHubRateLimit = GitHubRateLimit,
        ComfyRenderMilliseconds = ComfyRenderMilliseconds,
        CloudQueuedPolls = CloudQueuedPolls,
        CloudRunningPolls = CloudRunningPolls,
        Verbose = Verbose,
    };
}
