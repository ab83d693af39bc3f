// Stand-in for the plug-in's remote servers (ComfyUI, GitHub contents API, cloud engine, analytics,
// upload buckets; none reachable here): command-line entry point.
//   dotnet run --project stubs/Services -- --port 5123 --secret <s> [--library <folder>]
//     [--affordances <file>|none] [--tokens N] [--unverified-user id[,id]] [--comfy-token t]
//     [--github-token t] [--github-rate-limit N] [--render-ms N] [--cloud-queued-polls N]
//     [--cloud-running-polls N] [--verbose]
namespace Pseudorandom.Services.Stub;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        int port;
        string? secret;
        StubOptions options;
        try
        {
            (port, secret, options) = StubOptions.ParseArgs(args);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException or IOException or InvalidDataException or Newtonsoft.Json.JsonException)
        {
            Console.Error.WriteLine(ex.Message);
            return 2;
        }

        if (secret == null)
        {
            secret = StubServer.DefaultSecret;
            Console.Error.WriteLine($"no --secret given; signed requests are checked with \"{secret}\"");
        }

        await using var host = await StubServer.StartAsync(port, secret, options);
        Console.WriteLine($"listening on {host.BaseUrl}");
        Console.Out.Flush();

        // Stop cleanly on Ctrl+C / SIGTERM (the in-process host does not take these signals over).
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var sigint = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGINT, c => { c.Cancel = true; done.TrySetResult(); });
        using var sigterm = System.Runtime.InteropServices.PosixSignalRegistration.Create(
            System.Runtime.InteropServices.PosixSignal.SIGTERM, c => { c.Cancel = true; done.TrySetResult(); });
        await done.Task;
        return 0;
    }
}
