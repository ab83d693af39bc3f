/*
 * Hooks the plugin into Rhino. It sends log output to the Rhino command line, hands out the shared
 * manager singletons as a service locator, and runs the startup sequence when Rhino loads the
 * plugin. The constructor publishes the instance first. OnLoad then resolves the install
 * directory, builds one logger factory, initializes CentralManager (which gets the directory,
 * version and factory) before the other managers, settles the license and runs the startup
 * orchestrator. Only after that does it start the UI, subscribe to document events and report
 * usage. Prompt state is written into Rhino files by WriteDocument, and ReadDocument reads it back
 * as a single dictionary, so the serializer's output must stay readable as one.
 */
using System;
using System.Drawing;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.UI;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.PlugIns;
using Rhino.UI;

namespace Pseudorandom.Plugin
{
    // Add this custom logger provider for Rhino
    public class RhinoLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// Threshold passed to every logger this provider creates; defaults to Information.
        /// </summary>
        private readonly LogLevel _minLevel;

        public RhinoLoggerProvider(LogLevel minLevel = LogLevel.Information)
        {
            _minLevel = minLevel;
        }

        /// <summary>
        /// A new RhinoLogger is built on each call from the category name and this provider's
        /// threshold; nothing is cached, so Dispose has nothing to release.
        /// </summary>
        public ILogger CreateLogger(string categoryName)
        {
            return new RhinoLogger(categoryName, _minLevel);
        }

        public void Dispose()
        {
        }
    }

    // Add this custom logger for Rhino
    public class RhinoLogger : PseudorandomLogger
    {
        public RhinoLogger(string categoryName, LogLevel minLevel = LogLevel.Information) : base(categoryName, minLevel)
        {
        }

        /// <summary>
        /// Writes each accepted message as one command-line line, plus a second line when an
        /// exception is attached; levels rejected by IsEnabled return before the formatter runs.
        /// </summary>
        public override void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel))
                return;

            // Get the message using the formatter
            var message = formatter(state, exception);

            // Maps the level to a short tag and an optional marker, e.g. Debug with message "x"
            // prints "[pseudorandom debug] x" with no marker because emoji stays empty.
            string level;
            string emoji = "";
            
            if (logLevel == LogLevel.Trace) level = "trace";
            else if (logLevel == LogLevel.Debug) level = "debug";
            else if (logLevel == LogLevel.Information) 
            { 
                level = "info"; 
                emoji = "😺 "; 
            }
            else if (logLevel == LogLevel.Warning) 
            { 
                level = "warn"; 
                emoji = "⚠️ "; 
            }
            else if (logLevel == LogLevel.Error) 
            { 
                level = "error"; 
                emoji = "❌ "; 
            }
            else if (logLevel == LogLevel.None) level = "none";
            else level = logLevel.ToString().ToLower();

            // Format the message appropriately for Rhino
            if (logLevel == LogLevel.Critical)
            {
                RhinoApp.WriteLine($"💀 [pseudorandom] {message}");
            }
            else
            {
                RhinoApp.WriteLine($"{emoji}[pseudorandom {level}] {message}");
            }

            // Log exception details if present
            if (exception != null)
            {
                RhinoApp.WriteLine($"💀\t\t Exception: {exception}");
            }
        }
    }

    /// <summary>
    /// Rhino plug-in entry point that also implements IServiceLocator, so UI code can reach the
    /// managers through this object.
    /// </summary>
    public class PseudorandomPlugin : PlugIn, IServiceLocator
    {

        // typically one uses Managers or ClassificationManager etc. to dispatch/retrieve/serialize stuff 

        // here we use Managerinstances directly. 

        public Pseudorandom.Common.CentralManagement.CentralManager GetCentralManager() { 
            // Each getter forwards to BaseManagerSingleton<T>.Instance, which are the same
            // instances OnLoad initializes; call them only after OnLoad has run those Initialize
            // steps.
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance;
        }

        public Pseudorandom.Common.PromptManagement.PromptManager GetPromptManager()
        {
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.PromptManagement.PromptManager>.Instance;
        }

        public Pseudorandom.Common.WorkflowManagement.WorkflowManager GetWorkflowManager()
        {
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.WorkflowManagement.WorkflowManager>.Instance;
        }

        public Pseudorandom.Common.SnapshotManagement.SnapshotManager GetSnapshotManager()
        {
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.SnapshotManagement.SnapshotManager>.Instance;
        }

        public Pseudorandom.Common.ResultManagement.ResultManager GetResultManager()
        {
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.ResultManagement.ResultManager>.Instance;
        }

        public Pseudorandom.Common.EndpointManagement.EndpointManager GetEndpointManager()
        {
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.EndpointManagement.EndpointManager>.Instance;
        }

        public Pseudorandom.Common.LibraryManagement.LibraryManager GetLibraryManager()
        {
            return Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.LibraryManagement.LibraryManager>.Instance;
        }

        /// <summary>
        /// Expression-bodied, so the icon is loaded from the embedded resource and scaled to 32
        /// pixels again on every access.
        /// </summary>
        private static Icon ProductIcon => DrawingUtilities.LoadIconWithScaleDown("PseudorandomPlugin.Resources.Pseudorandom.ico", 32);

        /// <summary>
        /// Licensing is requested through Rhino accounts only.
        /// </summary>
        private static Rhino.PlugIns.LicenseCapabilities Capabilities => Rhino.PlugIns.LicenseCapabilities.SupportsRhinoAccounts;

        /// <summary>
        /// Rejects every typed product key: it returns no license data and asks Rhino to show an
        /// error message.
        /// </summary>
        private static ValidateResult OnValidateProductKey(string licenseKey, out LicenseData? licenseData)
        {
            licenseData = null;
            return ValidateResult.ErrorShowMessage;
        }

        /// <summary>
        /// Called when the Rhino account lease changes; supplies the product icon and passes the
        /// new lease to CentralManager.
        /// </summary>
        private void OnLeaseChanged(LicenseLeaseChangedEventArgs args, out System.Drawing.Icon? icon)
        {
            icon = ProductIcon;
            Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance.SetLicenseFromLease(args.Lease);
        }

        /// <summary>
        /// Rhino builds the plug-in before calling OnLoad, so Instance and the service locator
        /// already point here when loading starts.
        /// </summary>
        public PseudorandomPlugin()
        {
            Instance = this;

            // create service locator (to be consumed by ui plugin)
            ServiceLocatorProvider.ServiceLocator = this;
        }

        /// <summary>
        /// Set in the constructor; null! only silences the nullable warning for the time before
        /// that.
        /// </summary>
        public static PseudorandomPlugin Instance { get; private set; } = null!;

        /// <summary>
        /// Each failure path returns early with errorMessage set. Managers are initialized before
        /// licensing and orchestration, and UI and document hooks are added only on success.
        /// </summary>
        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // PathFromId can return an empty result, in which case the executing assembly's
            // location is tried instead.
            var assemblyPath = PlugIn.PathFromId(this.Id);
            
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                // Fallback: try to get the plugin path from the current assembly location
                try
                {
                    var executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                    assemblyPath = executingAssembly.Location;
                }
                catch (Exception ex)
                {
                    errorMessage = $"Could not determine plugin path. PathFromId returned null and assembly location unavailable: {ex.Message}";
                    return LoadReturnCode.ErrorNoDialog;
                }
            }

            // Final check - ensure we have a valid path
            if (string.IsNullOrWhiteSpace(assemblyPath))
            {
                errorMessage = "Pseudorandom Plugin install path could not be determined";
                return LoadReturnCode.ErrorNoDialog;
            }
            
            string pluginDirectory;
            try 
            {
                // GetDirectoryName returns null for a root path, which the check below turns into
                // a load error.
                pluginDirectory = System.IO.Path.GetDirectoryName(assemblyPath);
                if (string.IsNullOrWhiteSpace(pluginDirectory))
                {
                    errorMessage = $"Could not determine plugin directory from path: {assemblyPath}";
                    return LoadReturnCode.ErrorNoDialog;
                }
            }
            catch (Exception ex)
            {
                errorMessage = $"Invalid plugin path: {assemblyPath}. Exception: {ex.Message}";
                return LoadReturnCode.ErrorNoDialog;
            }
            
            // The factory passes every level through so each provider filters on its own: a Debug
            // message reaches the Pseudorandom provider (Trace and up) but is not printed by the
            // Rhino provider (Information and up).
            ILoggerFactory loggerFactory = LoggerFactory.Create(builder =>
                builder
                    .SetMinimumLevel(LogLevel.Trace) // Allow all messages to pass to providers
                    .AddProvider(new PseudorandomLoggerProvider(LogLevel.Trace))
                    .AddProvider(new RhinoLoggerProvider(LogLevel.Information))); // Console logs get Info+

            // CentralManager is the only manager given the directory, version and logger factory,
            // and it is initialized before the others, which take no arguments.
            Pseudorandom.Common.CentralManagement.CentralManager.Initialize(pluginDirectory, Instance.Version, loggerFactory);
            Pseudorandom.Common.LibraryManagement.LibraryManager.Initialize();
            Pseudorandom.Common.PromptManagement.PromptManager.Initialize();
            Pseudorandom.Common.WorkflowManagement.WorkflowManager.Initialize();
            Pseudorandom.Common.SnapshotManagement.SnapshotManager.Initialize();
            Pseudorandom.Common.ResultManagement.ResultManager.Initialize();
            Pseudorandom.Common.EndpointManagement.EndpointManager.Initialize();
            
            // initialize rhino-specific license handling
            bool enabled = GetLicense(Capabilities, null, OnValidateProductKey, OnLeaseChanged);
            // With no license the central manager is put into an unlicensed state; the
            // orchestrator then reports LicenseRequired.
            if (!enabled)
            {
                // Initialize with AED disabled state since we can't use plugin features without valid license
                Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance.UnSetLicense();
            }

            // Use orchestrated startup for proper thread coordination
            try
            {
                // The orchestrator works on the already initialized CentralManager, whose licensed
                // or unlicensed state was set just above. Services must be registered before
                // InitializeAll runs.
                var startupOrchestrator = new Pseudorandom.Common.CentralManagement.StartupOrchestrator(
                    Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance,
                    loggerFactory.CreateLogger<Pseudorandom.Common.CentralManagement.StartupOrchestrator>());

                startupOrchestrator.RegisterAllServices();
                
                // On false, Result separates a missing license (load error with a dialog) from any
                // other failure (load error without a dialog).
                var orchestrationSuccess = startupOrchestrator.InitializeAll();
                
                if (!orchestrationSuccess)
                {
                    if (startupOrchestrator.Result == Common.CentralManagement.StartupResult.LicenseRequired)
                    {
                        errorMessage = "Plugin requires a valid license";
                        return LoadReturnCode.ErrorShowDialog;
                    }
                    else
                    {
                        errorMessage = "Plugin initialization failed";
                        return LoadReturnCode.ErrorNoDialog;
                    }
                }
                
                loggerFactory.CreateLogger<PseudorandomPlugin>().LogDebug("Startup orchestration completed successfully");
            }
            catch (Exception ex)
            {
                // The error is logged through the factory, so it reaches both providers before the
                // load is reported as failed.
                loggerFactory.CreateLogger<PseudorandomPlugin>().LogError(ex, "Startup orchestration failed");
                errorMessage = $"Startup orchestration failed: {ex.Message}";
                return LoadReturnCode.ErrorNoDialog;
            }

            // Reached only after a successful startup, so a failed load never starts the UI, hooks
            // document events or reports usage.
            AppUtil.OnLoad(this);
            
            RhinoDoc.EndOpenDocument += OnEndOpenDocument;
            RhinoDoc.NewDocument += OnNewDocument;
            
            // Report plugin usage after successfully loading
            Pseudorandom.Common.BaseManagerSingleton<Pseudorandom.Common.CentralManagement.CentralManager>.Instance.ReportUsage();
            
            return LoadReturnCode.Success;
        }

        protected override void OnShutdown()
        {
        }

        /// <summary>
        /// Runs after Rhino finishes opening a file; merging a file into the current document skips
        /// the prompt sync.
        /// </summary>
        private void OnEndOpenDocument(object sender, DocumentOpenEventArgs e)
        {
            // Only sync if this isn't a merge operation
            if (!e.Merge)
            {
                // This will automatically happen through ReadDocument callback
                // But we can trigger it manually to ensure sync
                PromptManager.Instance.SyncWithActiveDocument();
            }
        }

        /// <summary>
        /// Reinitialize comes before SyncWithActiveDocument, so the new document starts from
        /// cleared prompt state before syncing.
        /// </summary>
        private void OnNewDocument(object sender, DocumentEventArgs e)
        {
            // New document - reinitialize
            PromptManager.Instance.Reinitialize();
            PromptManager.Instance.SyncWithActiveDocument();
        }

        /// <summary>
        /// Returning true makes Rhino call WriteDocument on every save.
        /// </summary>
        protected override bool ShouldCallWriteDocument(FileWriteOptions options)
        {
            return true;
        }

        /// <summary>
        /// All plugin data written to the file comes from the PromptManager serializer.
        /// </summary>
        protected override void WriteDocument(RhinoDoc doc, BinaryArchiveWriter archive, FileWriteOptions options)
        {
            PromptManagerSerializer.SerializeToFile(PromptManager.Instance, doc, archive, options);
        }

        protected override void ReadDocument(RhinoDoc doc, BinaryArchiveReader archive, FileReadOptions options)
        {
            // Reads back one dictionary and lets the serializer rebuild PromptManager state from
            // it for this document.
            var pmStateDict = archive.ReadDictionary();
            PromptManagerSerializer.DeserializeFromFile(PromptManager.Instance, doc, pmStateDict, options);
        }
    }
}
