using System;
using System.IO;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Rhino;
using Rhino.PlugIns;
using Xunit;

namespace Pseudorandom.Tests
{
    /// <summary>
    /// Starts the managers once per test run as the plug-in's OnLoad does, with the test's own
    /// licence lease in place of the host's (which always refuses), in a home folder of its own.
    /// </summary>
    public sealed class HostFixture
    {
        public static readonly string Home = Directory.CreateTempSubdirectory("pseudorandom-home-").FullName;

        public StartupOrchestrator Orchestrator { get; }
        public RhinoDoc Doc => RhinoDoc.ActiveDoc;

        public HostFixture()
        {
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Home, ".local", "share")).FullName);
            if (Eto.Forms.Application.Instance == null)
            {
                new Eto.Forms.Application(new Rhino.UI.HeadlessEtoPlatform());
            }
            RhinoDoc.Create();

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

            CentralManager.Instance.SetLicenseFromLease(TestLease("ENTERPRISE"));
            Orchestrator = new StartupOrchestrator(CentralManager.Instance, loggerFactory.CreateLogger<StartupOrchestrator>());
            Orchestrator.RegisterAllServices();
            Orchestrator.InitializeAll();
        }

        public static LicenseLease TestLease(string edition) => new LicenseLease(
            "test-product", "test-group", "group-1", "Test User", "user-1", "Pseudorandom", "1.0", edition,
            "lease-1", DateTime.UtcNow, DateTime.UtcNow.AddDays(1));
    }

    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }
}
