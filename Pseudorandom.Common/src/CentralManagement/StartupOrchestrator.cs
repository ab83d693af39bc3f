using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pseudorandom.Common.CentralManagement
{
    /// <summary>
    /// Light-weight startup orchestrator that coordinates service initialization.
    /// Does not directly manage services but ensures proper startup order.
    /// </summary>
    public class StartupOrchestrator : INotifyPropertyChanged
    {
        /// <summary>
        /// Services start in registration order within a phase, so the order of RegisterService
        /// calls decides who initializes first.
        /// </summary>
        private readonly List<IStartupService> _allServices = new List<IStartupService>();
        private readonly ILogger _log;
        private readonly CentralManager _centralManager;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Gets the current startup phase
        /// </summary>
        public StartupPhase CurrentPhase { get; private set; }

        /// <summary>
        /// Gets the final startup result
        /// </summary>
        public StartupResult Result { get; private set; }

        /// <summary>
        /// Gets the current phase message
        /// </summary>
        public string CurrentPhaseMessage { get; private set; }

        /// <summary>
        /// Gets whether startup completed successfully
        /// </summary>
        public bool IsComplete => Result == StartupResult.Success;

        /// <summary>
        /// Gets whether license validation was required and failed
        /// </summary>
        public bool RequiresLicense => Result == StartupResult.LicenseRequired || 
                                      Result == StartupResult.LicenseExpired || 
                                      Result == StartupResult.LicenseInvalid;

        /// <summary>
        /// Event fired when startup phase changes
        /// </summary>
        public event EventHandler<StartupPhase> PhaseChanged;

        /// <summary>
        /// Event fired when startup completes
        /// </summary>
        public event EventHandler<StartupResult> StartupComplete;

        /// <summary>
        /// Event fired when startup fails
        /// </summary>
        public event EventHandler<Exception> StartupFailed;

        public StartupOrchestrator(CentralManager centralManager, ILogger logger)
        {
            // Both dependencies are required up front; a null here fails construction rather than
            // a later startup step.
            _centralManager = centralManager ?? throw new ArgumentNullException(nameof(centralManager));
            _log = logger ?? throw new ArgumentNullException(nameof(logger));
            // Starts as NotStarted with the phase at Foundation, so IsComplete and RequiresLicense
            // are both false before InitializeAll runs.
            Result = StartupResult.NotStarted;
            CurrentPhase = StartupPhase.Foundation;
        }

        /// <summary>
        /// Registers a service with the orchestrator for tracking
        /// </summary>
        /// <param name="service">The service to register</param>
        public void RegisterService(IStartupService service)
        {
            if (service == null)
                throw new ArgumentNullException(nameof(service));

            _allServices.Add(service);
            _log.LogDebug("Registered service: {ServiceName} (Phase: {Phase})", service.GetType().Name, service.Phase);
        }

        /// <summary>
        /// Initializes all registered services in proper order with phase transitions
        /// </summary>
        public bool InitializeAll()
        {
            var startupStopwatch = Stopwatch.StartNew();

            try
            {
                // Result is raised to InProgress before any phase runs so bound UI can show
                // startup activity.
                Result = StartupResult.InProgress;
                OnPropertyChanged(nameof(Result));

                _log.LogDebug("Starting startup orchestration");

                // Phase 1: Foundation (CentralManager, core services)
                InitializePhase(StartupPhase.Foundation);

                // Phase 2: Core Services (All system managers)
                InitializePhase(StartupPhase.CoreServices);
                // The licence is checked only after CoreServices has initialized, so those
                // services have run InitializeService but are never activated when this returns
                // false.
                if (_centralManager.UserLicense == null)
                {
                    startupStopwatch.Stop();
                    // Only LicenseRequired is set here; the expired and invalid results are never
                    // assigned in this class.
                    Result = StartupResult.LicenseRequired;
                    OnPropertyChanged(nameof(Result));
                    // RequiresLicense is computed from Result, so its change must be raised by
                    // hand as well.
                    OnPropertyChanged(nameof(RequiresLicense));
                    _log.LogWarning("License validation failed - stopping startup after {ElapsedMs}ms", startupStopwatch.ElapsedMilliseconds);
                    return false;
                }

                // Phase 3: Coordination (Complete service activation)
                InitializePhase(StartupPhase.Coordination);
                // Activation runs only after every phase has initialized, so ActivateService can
                // rely on all services being initialized.
                ActivateAllServices();

                // Phase: Complete
                Result = StartupResult.Success;
                // CurrentPhase moves to Complete without a PropertyChanged or PhaseChanged notice
                // for it.
                CurrentPhase = StartupPhase.Complete;

                // StartupComplete fires before the Result property change, so handlers read Result
                // as Success.
                StartupComplete?.Invoke(this, Result);
                OnPropertyChanged(nameof(Result));
                OnPropertyChanged(nameof(IsComplete));

                startupStopwatch.Stop();
                _log.LogInformation("Plugin started in {ElapsedMs:0.00}s", (startupStopwatch.ElapsedMilliseconds / 1000.0));
                return true;
            }
            catch (Exception ex)
            {
                startupStopwatch.Stop();
                // CurrentPhase still holds the phase that threw, which makes it the failing phase
                // in this log entry.
                _log.LogError(ex, "Startup failed in phase {Phase} after {ElapsedMs}ms", CurrentPhase, startupStopwatch.ElapsedMilliseconds);
                // A failure in InitializePhase or ActivateAllServices lands here; services already
                // initialized or activated are not shut down.
                Result = StartupResult.Failed;

                StartupFailed?.Invoke(this, ex);
                OnPropertyChanged(nameof(Result));

                return false;
            }
        }

        /// <summary>
        /// Initializes all services in a specific phase
        /// </summary>
        private void InitializePhase(StartupPhase phase)
        {
            var phaseStopwatch = Stopwatch.StartNew();

            CurrentPhase = phase;
            CurrentPhaseMessage = GetPhaseMessage(phase);
            OnPropertyChanged(nameof(CurrentPhase));
            OnPropertyChanged(nameof(CurrentPhaseMessage));
            PhaseChanged?.Invoke(this, CurrentPhase);

            // Services whose Phase is Complete or any value not passed to InitializePhase are
            // never initialized, yet they are still activated and shut down.
            var phaseServices = _allServices.Where(s => s.Phase == phase).ToList();
            
            if (!phaseServices.Any())
            {
                _log.LogDebug("No services in phase {Phase}", phase);
                return;
            }

            _log.LogDebug("Starting phase {Phase} with {Count} services", phase, phaseServices.Count);

            // Initialize services in phase sequentially
            foreach (var service in phaseServices)
            {
                var serviceStopwatch = Stopwatch.StartNew();
                try
                {
                    service.InitializeService();
                    serviceStopwatch.Stop();
                    _log.LogDebug("Service {ServiceName} initialized in {ElapsedMs}ms", service.GetType().Name, serviceStopwatch.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    serviceStopwatch.Stop();
                    _log.LogError(ex, "Failed to initialize {ServiceName} after {ElapsedMs}ms", service.GetType().Name, serviceStopwatch.ElapsedMilliseconds);
                    // Rethrowing stops the remaining services in this phase and all later phases;
                    // InitializeAll turns it into a Failed result.
                    throw; // Fail fast during startup
                }
            }

            phaseStopwatch.Stop();
            _log.LogDebug("Phase {Phase} completed successfully in {ElapsedMs}ms", phase, phaseStopwatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Activates all services sequentially in phase order
        /// </summary>
        private void ActivateAllServices()
        {
            var activationStopwatch = Stopwatch.StartNew();
            
            CurrentPhaseMessage = "Activating services...";
            OnPropertyChanged(nameof(CurrentPhaseMessage));

            // Activate in proper phase order sequentially
            foreach (var service in _allServices.OrderBy(s => s.Phase).ToList())
            {
                var serviceStopwatch = Stopwatch.StartNew();
                try
                {
                    service.ActivateService();
                    serviceStopwatch.Stop();
                    _log.LogDebug("Service {ServiceName} activated in {ElapsedMs}ms", service.GetType().Name, serviceStopwatch.ElapsedMilliseconds);
                }
                catch (Exception ex)
                {
                    serviceStopwatch.Stop();
                    _log.LogError(ex, "Failed to activate {ServiceName} after {ElapsedMs}ms", service.GetType().Name, serviceStopwatch.ElapsedMilliseconds);
                    // A failed activation leaves earlier services active and later ones
                    // unactivated.
                    throw;
                }
            }

            activationStopwatch.Stop();
            _log.LogDebug("All services activated successfully in {ElapsedMs}ms", activationStopwatch.ElapsedMilliseconds);
        }

        private string GetPhaseMessage(StartupPhase phase)
        {
            switch (phase)
            {
                case StartupPhase.Foundation:
                    return "Initializing core infrastructure...";
                case StartupPhase.CoreServices:
                    return "Loading core services...";
                case StartupPhase.Coordination:
                    return "Starting coordination services...";
                case StartupPhase.Complete:
                    return "Startup complete";
                default:
                    return "Unknown phase";
            }
        }

        /// <summary>
        /// Services are added without a duplicate check, so calling this twice without clearing
        /// registers and starts each service twice.
        /// </summary>
        public void RegisterAllServices()
        {
            _log.LogDebug("Registering all system services");

            // Register CentralManager first (Foundation - contains all Instances)
            RegisterService(_centralManager);

            // Register core business services with Instances
            RegisterService(PromptManagement.PromptManager.Instance); // PromptManager implements IStartupService
            RegisterService(ResultManagement.ResultManager.Instance); // ResultManager implements IStartupService
            RegisterService(SnapshotManagement.SnapshotManager.Instance); // SnapshotManager implements IStartupService  
            RegisterService(LibraryManagement.LibraryManager.Instance); // LibraryManager implements IStartupService
            RegisterService(WorkflowManagement.WorkflowManager.Instance); // WorkflowManager implements IStartupService
            RegisterService(EndpointManagement.EndpointManager.Instance); // EndpointManager implements IStartupService

            _log.LogDebug("All system services registered successfully");
        }

        /// <summary>
        /// Shuts down all registered services in reverse order.
        /// </summary>
        public void ShutdownAllServices()
        {
            _log.LogDebug("Shutting down all registered services");

            // Shutdown runs in reverse phase order so later-phase services stop before what they
            // depend on; names break ties for a fixed order.
            foreach (var service in _allServices.OrderByDescending(s => s.Phase).ThenBy(s => s.GetType().Name).ToList())
            {
                try
                {
                    _log.LogTrace("Shutting down {ServiceName}", service.GetType().Name);
                    service.ShutdownService();
                }
                catch (Exception ex)
                {
                    // One failing service is logged and skipped so the rest still shut down.
                    _log.LogWarning(ex, "Error shutting down {ServiceName} - continuing with shutdown", service.GetType().Name);
                }
            }

            _log.LogDebug("All services shutdown completed");
        }

        /// <summary>
        /// Reinitializes all services by looking up current Instances and recreating service relationships.
        /// Used when the plugin needs to restart services without full shutdown/restart cycle.
        /// </summary>
        public bool ReinitializeAllServices()
        {
            // Not synchronized; a concurrent InitializeAll or RegisterService call would see the
            // list cleared mid-run.
            _log.LogDebug("Starting complete service reinitialization");

            try
            {
                // Shut down all existing services
                ShutdownAllServices();

                // Re-register all services to get fresh references
                _allServices.Clear();
                // Clearing before re-registering keeps the list from holding each service twice.
                RegisterAllServices();

                // Re-initialize all services with fresh references
                bool success = InitializeAll();

                if (success)
                {
                    _log.LogDebug("Service reinitialization completed successfully");
                }
                else
                {
                    _log.LogError("Service reinitialization failed during initialization phase");
                }

                return success;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Service reinitialization failed");
                return false;
            }
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
