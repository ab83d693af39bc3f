using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Plugin;
using Pseudorandom.Services.Stub;
using Pseudorandom.UI;
using Rhino.Commands;
using Rhino.Input;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace Pseudorandom.Tests
{
    /// <summary>
    /// Once per test run, in a home folder of its own: loads the plug-in as the host does (refused:
    /// no licence), then does the rest of OnLoad behind the test's own licence lease and
    /// configuration, with the outside addresses pointed at the loopback services stand-in.
    /// </summary>
    public sealed class HostFixture
    {
        public static readonly string Home = Directory.CreateTempSubdirectory("pseudorandom-home-").FullName;

        public StartupOrchestrator Orchestrator { get; }
        public PseudorandomPlugin Plugin { get; }
        public LoadReturnCode UnlicensedLoadResult { get; }
        public string UnlicensedLoadError { get; }
        public RhinoDoc Doc => RhinoDoc.ActiveDoc;
        /// <summary>The loopback stand-in for the servers the plug-in calls.</summary>
        public StubHost Services { get; } = StubServer.StartAsync(0, StubServer.DefaultSecret).GetAwaiter().GetResult();

        public HostFixture()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
            Directory.CreateDirectory(Path.Combine(Home, "Documents"));
            if (Eto.Forms.Application.Instance == null)
            {
                new Eto.Forms.Application(new Rhino.UI.HeadlessEtoPlatform());
            }
            RhinoDoc.Create();
            foreach (var (name, address) in Addresses) Settings.Default[name] = address;

            // The host loads the plug-in; its licence request is refused.
            Plugin = new PseudorandomPlugin();
            UnlicensedLoadResult = Plugin.HostLoad(out string error);
            UnlicensedLoadError = error;

            WorkflowManager.Instance.PropertyChanged += (s, e) => { if (e.PropertyName == nameof(WorkflowManager.Workflows)) _lastReload = DateTime.UtcNow; };

            // Behind the licence: the test's lease, then the rest of OnLoad.
            CentralManager.Instance.SetLicenseFromLease(TestLease("ENTERPRISE"));
            Orchestrator = new StartupOrchestrator(CentralManager.Instance, CentralManager.Instance.loggerFactory.CreateLogger<StartupOrchestrator>());
            Orchestrator.RegisterAllServices();
            Orchestrator.InitializeAll();
            LogConfiguration(true);
            AppUtil.OnLoad(Plugin);
            WaitForLibrary();
            RhinoDoc.EndOpenDocument += (EventHandler<DocumentOpenEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<DocumentOpenEventArgs>), Plugin, "OnEndOpenDocument");
            RhinoDoc.NewDocument += (EventHandler<DocumentEventArgs>)Delegate.CreateDelegate(typeof(EventHandler<DocumentEventArgs>), Plugin, "OnNewDocument");
        }

        private static DateTime _lastReload = DateTime.UtcNow;

        /// <summary>The application settings for the fixed outside addresses, pointed at the stand-in.</summary>
        public Dictionary<string, string> Addresses => new()
        {
            ["UsageReporterPingHost"] = "127.0.0.1",
            ["GitHubApiBaseUrl"] = Services.BaseUrl,
            ["CloudEngineApiUrl"] = Services.BaseUrl,
            ["CloudSnapshotBucketUrl"] = Services.BaseUrl + "/snapshot-bucket/",
            ["CustomEndpointSnapshotBucketBaseUrl"] = Services.BaseUrl + "/snapshot-storage/",
            ["AnalyticsApiUrl"] = Services.BaseUrl + "/",
            ["UploadBucketUrl"] = Services.BaseUrl + "/upload-bucket/",
        };

        /// <summary>The secret that the configuration file holds; set by the test.</summary>
        public static readonly PropertyInfo Secret = typeof(CentralManager).GetProperty(nameof(CentralManager.IntraAPISecretKey));

        /// <summary>
        /// Behind the hidden configuration file (not in the repository): the test's own secret, and
        /// the "Configuration" result that a successful (or failed) decryption logs.
        /// </summary>
        public static void LogConfiguration(bool success)
        {
            if (success) Secret.SetValue(CentralManager.Instance, StubServer.DefaultSecret);
            typeof(CentralManager).GetMethod("LogHealthTestResult", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(CentralManager.Instance, new object[] { "Configuration", success, success ? "Configuration successful." : "Plugin could not be configured." });
        }

        /// <summary>Waits (bounded) until the condition holds; false when it never did.</summary>
        public static bool Until(Func<bool> condition, int seconds = 30)
        {
            var wait = System.Diagnostics.Stopwatch.StartNew();
            while (!condition())
            {
                if (wait.Elapsed > TimeSpan.FromSeconds(seconds)) return false;
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// Waits (bounded) for the library downloads that run in the background at start or after a
        /// factory reset, where the library manager and the workflow manager each start a refresh
        /// that may reload the workflows: until they are loaded and not reloaded for a second.
        /// </summary>
        public static void WaitForLibrary() => Until(() => WorkflowManager.Instance.Workflows.Count > 0
            && !LibraryManager.Instance.IsRefreshingLibraries && DateTime.UtcNow - _lastReload >= TimeSpan.FromSeconds(1));

        /// <summary>Runs a typed command as the host does and returns what it printed.</summary>
        public static (Result result, string output) Run(string command, params string[] answers)
        {
            RhinoInputQueue.Enqueue(answers);
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                Assert.True(RhinoApp.RunScript(command, false));
            }
            finally
            {
                Console.SetOut(console);
                while (RhinoInputQueue.Answers.TryDequeue(out _)) { }
            }
            return (RhinoApp.LastCommandResult, output.ToString());
        }

        public static LicenseLease TestLease(string edition) => new LicenseLease(
            "test-product", "test-group", "group-1", "Test User", "user-1", "Pseudorandom", "1.0", edition,
            "lease-1", DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
