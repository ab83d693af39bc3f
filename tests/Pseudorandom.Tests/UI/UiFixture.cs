using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Eto.Forms;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    /// <summary>
    /// Starts the managers once, as the plug-in's OnLoad does (the test's own licence lease stands in
    /// for the host's, which always refuses), on the headless Eto platform with a document, then
    /// registers the panels through AppUtil.OnLoad. The library download at start tries GitHub and
    /// fails quietly (no network), so the stand-in library's workflows are loaded from
    /// stubs/Services/library instead. There is no plug-in configuration file here, so the plug-in
    /// stays unhealthy and EndpointManager offers no endpoints.
    /// </summary>
    public sealed class UiFixture
    {
        public UiFixture()
        {
            if (Eto.Forms.Application.Instance == null)
                new Eto.Forms.Application(new Rhino.UI.HeadlessEtoPlatform());
            if (RhinoDoc.ActiveDoc == null)
                RhinoDoc.Create();
            if (!CentralManager.IsInitialized)
            {
                var home = Directory.CreateTempSubdirectory("pseudorandom-ui-home-").FullName;
                Environment.SetEnvironmentVariable("HOME", home);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
                var loggerFactory = LoggerFactory.Create(builder => builder
                    .SetMinimumLevel(LogLevel.Trace)
                    .AddProvider(new PseudorandomLoggerProvider(LogLevel.Trace)));
                CentralManager.Initialize(AppContext.BaseDirectory, "1.0.0.0", loggerFactory);
                LibraryManager.Initialize();
                PromptManager.Initialize();
                WorkflowManager.Initialize();
                SnapshotManager.Initialize();
                ResultManager.Initialize();
                EndpointManager.Initialize();
                CentralManager.Instance.SetLicenseFromLease(new LicenseLease(
                    "test-product", "test-group", "group-1", "Test User", "user-1", "Pseudorandom", "1.0", "ENTERPRISE",
                    "lease-1", DateTime.UtcNow, DateTime.UtcNow.AddDays(1)));
                var orchestrator = new StartupOrchestrator(CentralManager.Instance, loggerFactory.CreateLogger<StartupOrchestrator>());
                orchestrator.RegisterAllServices();
                orchestrator.InitializeAll();
            }
            if (WorkflowManager.Instance.Workflows.Count == 0)
            {
                var library = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Services/library/Pridefen/pt-library-essential");
                WorkflowManager.Instance.LoadWorkflowsFromJsons(Directory.GetFiles(library, "*.json")
                    .Where(f => Path.GetFileName(f) != "LIBRARY.json")
                    .Select(f => (File.ReadAllText(f), "pt-library-essential", Path.GetFileNameWithoutExtension(f))).ToList());
            }
            var plugin = new UiTestPlugIn();
            ServiceLocatorProvider.ServiceLocator = plugin;
            AppUtil.OnLoad(plugin);
        }

        /// <summary>Opens a registered panel as the host does and returns the panel object.</summary>
        public static T Open<T>() where T : class
        {
            Panels.OpenPanel(typeof(T));
            return (T)Panels.GetPanel(typeof(T));
        }

        public static Button ButtonWithText(Container root, string text) => root.Children.OfType<Button>().Single(b => b.Text == text);

        /// <summary>Runs the action and returns the widgets it created (e.g. a dialog it shows and its controls).</summary>
        public static List<Eto.Widget> Created(Action action)
        {
            var created = new List<Eto.Widget>();
            EventHandler<Eto.WidgetCreatedEventArgs> handler = (s, e) => { lock (created) created.Add(e.Instance); };
            Eto.Platform.Instance.WidgetCreated += handler;
            try { action(); }
            finally { Eto.Platform.Instance.WidgetCreated -= handler; }
            lock (created) return created.ToList();
        }

        /// <summary>Hands the UI the manager singletons, as the plug-in does.</summary>
        sealed class UiTestPlugIn : PlugIn, IServiceLocator
        {
            public CentralManager GetCentralManager() => CentralManager.Instance;
            public PromptManager GetPromptManager() => PromptManager.Instance;
            public WorkflowManager GetWorkflowManager() => WorkflowManager.Instance;
            public SnapshotManager GetSnapshotManager() => SnapshotManager.Instance;
            public EndpointManager GetEndpointManager() => EndpointManager.Instance;
            public ResultManager GetResultManager() => ResultManager.Instance;
            public LibraryManager GetLibraryManager() => LibraryManager.Instance;
        }
    }

    [CollectionDefinition("ui")]
    public class UiCollection : ICollectionFixture<UiFixture> { }
}
