/*
 * Holds the set of render endpoints, picks the active one, tracks server and workflow health for
 * it, and runs render jobs against it. After Initialize, startup calls InitializeService to create
 * the logger and reset collections, then ActivateService. With a license, ActivateService
 * subscribes to WorkflowManager and CentralManager change events, loads custom endpoints from
 * settings and rebuilds the endpoint dictionary. Selecting an endpoint stores its ID in
 * application settings, pings it, fetches its affordances and re-evaluates workflow compatibility,
 * and workflow or plugin-health changes re-enter that path through the event handlers. A render
 * builds a Job from the current snapshot, workflow and seed, drives it through the endpoint's
 * prepare, initialize, await and retrieve stages, and hands each returned image to ResultManager.
 * Most custom-endpoint operations first check that the license edition is ENTERPRISE.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using SkiaSharp;
using Rhino.Geometry;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Common.EndpointManagement.Comfy;
using Pseudorandom.Common.EndpointManagement.PackageExport;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.ResultManagement;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// Single shared instance created through Initialize and the private constructor. Public state
    /// changes raise OnPropertyChanged with the property name so bound views can refresh.
    /// </summary>
    public class EndpointManager : BaseManagerSingleton<EndpointManager>, IStartupService
    {
        /// <summary>
        /// Assigned in ActivateService. It is used to read CurrentWorkflow and to unsubscribe the
        /// same instance in ShutdownService.
        /// </summary>
        private WorkflowManager _workflowManager;
        private CentralManager _centralManager;
        /// <summary>
        /// Null from construction until InitializeService runs. Only ShutdownService uses a
        /// null-conditional call on it, so any other logging member must run after
        /// InitializeService.
        /// </summary>
        private ILogger _log;

        /// <summary>
        /// Returns the live backing list. AddJob and RemoveJob change that list in place and raise
        /// the notification themselves instead of going through this setter.
        /// </summary>
        public List<Job> ActiveJobs
        {
            get => _activeJobs;
            private set
            {
                // The setter reads Count for its log message, so it expects a non-null list.
                _activeJobs = value;
                OnPropertyChanged(nameof(ActiveJobs));
                _log.LogTrace($"ActiveJobs set to a list of {_activeJobs.Count} jobs.");
            }
        }

        private List<Job> _activeJobs = new List<Job>();

        public List<EndpointBase> AvailableEndpoints
        {
            // Each read builds a new list from the dictionary values. Adding to or removing from
            // the returned list does not change the stored endpoints, and the order is whatever
            // order the dictionary enumerates.
            get => _availableEndpoints.Values.ToList();
            private set
            {
                // A null value becomes an empty list, which is how InitializeService clears the
                // endpoints. ToDictionary throws an ArgumentException if two endpoints share an
                // ID.
                if (value == null) value = new List<EndpointBase>();

                // Convert the incoming list to a dictionary
                _availableEndpoints = value.ToDictionary(e => e.ID, e => e);
                OnPropertyChanged(nameof(AvailableEndpoints));
                if (value == null)
                {
                    _log.LogTrace($"AvailableEndpoints set to an empty list.");
                }
                else
                {
                    _log.LogTrace($"AvailableEndpoints set to a list of {_availableEndpoints.Count} endpoints.");
                }
            }
        }

        /// <summary>
        /// Keyed by endpoint ID and read by AvailableEndpoints, ActiveEndpoint, GetEndpointByGuid
        /// and SetActiveEndpoint's membership check. RefreshAvailableEndpoints replaces it with a
        /// new dictionary instead of editing it.
        /// </summary>
        private Dictionary<Guid, EndpointBase> _availableEndpoints = new Dictionary<Guid, EndpointBase>();

        /// <summary>
        /// List of user-defined custom endpoints. Protected by license checks.
        /// </summary>
        public List<EndpointComfyCustom> CustomEndpoints
        {
            get
            {
                // Without the Enterprise edition each read hands out a fresh empty list, so edits
                // made to that list are lost. With the edition, the live backing list is returned.
                if (!IsCustomEndpointPermitted)
                    return new List<EndpointComfyCustom>();
                
                return _customEndpoints;
            }
            // Replacing the list does not touch _availableEndpoints. RefreshAvailableEndpoints
            // must run before new custom endpoints become selectable.
            private set
            {
                _customEndpoints = value;
                OnPropertyChanged(nameof(CustomEndpoints));
            }
        }

        /// <summary>
        /// Keeps whatever was loaded even if the license changes later. The getter and
        /// RefreshAvailableEndpoints apply the license filter each time they read it.
        /// </summary>
        private List<EndpointComfyCustom> _customEndpoints = new List<EndpointComfyCustom>();
        public EndpointBase ActiveEndpoint
        {
            // Has no backing field. The active endpoint is worked out on every read from the GUID
            // stored in settings. Example: if the stored GUID equals the local endpoint's ID, that
            // endpoint is returned. If the GUID is Empty, the first dictionary value is returned.
            // If it is stale, the first value is returned as well, after a warning is logged.
            get
            {
                // An empty dictionary returns null and logs at critical level on every read,
                // including reads made through ActiveEndpointName and CheckWorkflowCompatibility.
                // It stays empty after InitializeService until a refresh runs with a healthy
                // plugin.
                if (_availableEndpoints.Count == 0)
                {
                    _log.LogCritical("No endpoints are available. Check the status of your license.");
                    return null;
                }

                var activeGuid = Properties.Settings.Default.ActiveEndpointGuid;
                if (activeGuid != Guid.Empty)
                {
                    if (_availableEndpoints.TryGetValue(activeGuid, out var guidEndpoint))
                    {
                        return guidEndpoint;
                    }
                    else
                    {
                        _log.LogWarning($"Stored endpoint GUID {activeGuid} not found in AvailableEndpoints, falling back to first endpoint");
                    }
                }

                // Falls back to whichever value the dictionary enumerates first. This does not
                // write to settings, so the stored GUID stays as it was until SetActiveEndpoint
                // runs.
                return _availableEndpoints.Values.FirstOrDefault();
            }
        }

        /// <summary>
        /// Names of AvailableEndpoints, in the same order.
        /// </summary>
        public List<string> AvailableEndpointNames => AvailableEndpoints.Select(e => e.Name).ToList();

        /// <summary>
        /// Name of ActiveEndpoint, or null. Setting the name of an available endpoint makes it active
        /// through SetActiveEndpoint (not awaited); other names are ignored.
        /// </summary>
        public string ActiveEndpointName
        {
            // Reads through ActiveEndpoint, so with no endpoints it returns null and also logs the
            // critical message.
            get => ActiveEndpoint?.Name;
            set
            {
                // Matches names exactly and case-sensitively, and the first enumerated endpoint
                // wins if two share a name. The task is discarded, so the ping and compatibility
                // work go on after the setter returns.
                var endpoint = _availableEndpoints.Values.FirstOrDefault(e => e.Name == value);
                if (endpoint != null) _ = SetActiveEndpoint(endpoint);
            }
        }

        /// <summary>
        /// Starts as a default ServerHealth. SetActiveEndpoint resets it to Loading before each
        /// ping, and the setter logs the new Status and Message.
        /// </summary>
        private ServerHealth _healthOfServer = new ServerHealth();
        public ServerHealth HealthOfServer
        {
            get => _healthOfServer;
            private set
            {
                _healthOfServer = value;
                OnPropertyChanged(nameof(HealthOfServer));
                _log.LogTrace($"HealthOfServer changed to '{HealthOfServer.Status}', '{HealthOfServer.Message}'.");
            }
        }
        /// <summary>
        /// Starts as a default WorkflowHealth. SetActiveEndpoint and CheckWorkflowCompatibility are
        /// the only places that assign it.
        /// </summary>
        private WorkflowHealth _healthOfWorkflow = new WorkflowHealth();
        public WorkflowHealth HealthOfWorkflow
        {
            get => _healthOfWorkflow;
            private set
            {
                _healthOfWorkflow = value;
                OnPropertyChanged(nameof(HealthOfWorkflow));
                _log.LogTrace($"HealthOfWorkflow changed to '{HealthOfWorkflow.Status}', '{HealthOfWorkflow.Message}'.");
            }
        }

        public static void Initialize()
        {
            // Must run before Instance is used. It builds the single instance through the private
            // constructor and passes it to the base singleton's Initialize.
            BaseManagerSingleton<EndpointManager>.Initialize(new EndpointManager());
        }

        private EndpointManager()
        {


            // No manager is read here. The logger and collections are set up later in
            // InitializeService, and the subscriptions in ActivateService.
            _log = null; // Will be set in InitializeService
        }

        // --- IStartupService Implementation ---
        
        public StartupPhase Phase => StartupPhase.Coordination;

        public void InitializeService()
        {
            // The logger must be created first, because the property setters called below log
            // through _log.
            _log = CentralManager.Instance.loggerFactory.CreateLogger<EndpointManager>();


            
            // Reset collections to safe defaults
            AvailableEndpoints = null; // Will use default setter logic
            // Assigning through the setters raises a change notification for each collection, so
            // views bound before startup see the empty state.
            ActiveJobs = new List<Job>();
            CustomEndpoints = new List<EndpointComfyCustom>();
            
            _log.LogDebug("EndpointManager initialization completed");
        }

        /// <summary>
        /// Without a license it returns before subscribing or loading. The endpoint dictionary then
        /// stays empty, so ActiveEndpoint stays null and GetCloudEndpoint returns null.
        /// </summary>
        public void ActivateService()
        {
            // EndpointManager should only be active in Operating mode
            if (CentralManager.Instance.UserLicense == null)
            {
                _log.LogWarning("No license - EndpointManager activation skipped");
                return;
            }

            // The two manager instances are cached so that ShutdownService unsubscribes from the
            // same objects it subscribed to.
            _workflowManager = WorkflowManager.Instance;
            _centralManager = CentralManager.Instance;
            // These subscriptions are the only link from workflow selection and plugin health back
            // to this manager. Custom endpoints are loaded next, before the refresh, so the
            // refresh can add them to the dictionary.
            _workflowManager.PropertyChanged += OnWorkflowManagerPropertyChanged;
            _centralManager.PropertyChanged += OnCentralManagerPropertyChanged;
            
            // Load custom endpoints
            LoadCustomEndpoints();

            // Initialize from current state
            RefreshAvailableEndpoints();
            
            _log.LogDebug("EndpointManager activation completed");
        }
        
        public void ShutdownService()
        {
            // The null checks cover a run where activation was skipped and no subscriptions were
            // made. The null-conditional log call covers a shutdown before InitializeService.
            if (_workflowManager != null)
            {
                _workflowManager.PropertyChanged -= OnWorkflowManagerPropertyChanged;
            }
            if (_centralManager != null)
            {
                _centralManager.PropertyChanged -= OnCentralManagerPropertyChanged;
            }
            
            _log?.LogDebug("EndpointManager shutdown completed");
        }

        /// <summary>
        /// Reconstruct available endpoints based on active Manager states. Should only be called
        /// when the Pseudorandom Plugin is known to be healthy.
        /// </summary>
        private void RefreshAvailableEndpoints()
        {
            // Proceeds only when the status is HEALTHY. Otherwise the current dictionary, even an
            // empty one, is left as it is. OnCentralManagerPropertyChanged calls this on every
            // HealthOfPlugin change, so a later change to HEALTHY builds the list.
            if (CentralManager.Instance.HealthOfPluginStatus != PluginHealth.HealthStatus.HEALTHY)
            {
                _log.LogDebug($"Plugin is not healthy. Cannot refresh available endpoints. Status: {CentralManager.Instance.HealthOfPluginStatus}, Message: {CentralManager.Instance.HealthOfPluginMessage}");
                return; // Do not refresh endpoints if the plugin is not healthy
            }

            // Every refresh creates new built-in instances. Restoring the stored selection below
            // only finds a built-in endpoint if its ID matches the GUID persisted from an earlier
            // instance.
            var localEndpoint = new EndpointComfyLocal();
            var exporterEndpoint = new EndpointComfyPackageExporter();
            var cloudEndpoint = new EndpointPseudorandomCloud();

            // Insertion order is cloud, local and exporter, then the permitted custom endpoints.
            _availableEndpoints = new Dictionary<Guid, EndpointBase>
            {
                { cloudEndpoint.ID, cloudEndpoint },
                { localEndpoint.ID, localEndpoint },
                { exporterEndpoint.ID, exporterEndpoint }
            };

            // Add custom endpoints only if permitted
            if (IsCustomEndpointPermitted)
            {
                foreach (var customEndpoint in _customEndpoints)
                {
                    // Dictionary.Add throws an ArgumentException if a custom endpoint's ID matches
                    // one already in the dictionary.
                    _availableEndpoints.Add(customEndpoint.ID, customEndpoint);
                }
            }

            // The stored choice is read after the rebuild and written back by SetActiveEndpoint,
            // so a rebuild keeps the user's selection when its ID is still present.
            var storedActiveGuid = Properties.Settings.Default.ActiveEndpointGuid;
            OnPropertyChanged(nameof(AvailableEndpoints));
            
            // Try to restore stored active endpoint
            if (storedActiveGuid != null && _availableEndpoints.TryGetValue(storedActiveGuid, out var storedEndpoint))
            {
                _log.LogTrace($"Found stored endpoint '{storedEndpoint.Name}' in AvailableEndpoints. Attempting to set it as active endpoint.");
                // overrideSameIndexCheck is true because ActiveEndpoint already resolves to this
                // endpoint from the same stored GUID, and without it no ping would run. The task
                // is not awaited, so this method returns before the ping finishes.
                SetActiveEndpoint(storedEndpoint, overrideSameIndexCheck: true);
            }
            else
            {
                _log.LogTrace($"No active endpoint found in settings. Setting first endpoint as active.");
                // With an Empty or stale stored GUID, the first enumerated endpoint becomes
                // active. Its ID is then persisted in place of the old value.
                if (_availableEndpoints.Count > 0)
                {
                    
                    SetActiveEndpoint(_availableEndpoints.First().Value, overrideSameIndexCheck: true);
                }
            }
        }

        /// <summary>
        /// Check if custom endpoint operations are permitted (Enterprise license required)
        /// </summary>
        public bool IsCustomEndpointPermitted => CentralManager.Instance.UserLicense != null && 
            CentralManager.Instance.UserLicense.Edition == PseudorandomLicenseEdition.ENTERPRISE;

        /// <summary>
        /// Validate if an endpoint is currently in use for safe deletion
        /// </summary>
        /// <param name="endpointId">The endpoint ID to check</param>
        /// <returns>True if endpoint is in use by active jobs</returns>
        public bool IsEndpointInUse(Guid endpointId)
        {
            // Without the license this returns false for every ID, built-in endpoints with running
            // jobs included.
            if (!IsCustomEndpointPermitted) return false;
            
            // Checks every tracked job whatever its status. Failed jobs still in ActiveJobs count
            // as using the endpoint until FlushFailedJobs removes them.
            return ActiveJobs.Any(job => job.Endpoint?.ID == endpointId);
        }

        /// <summary>
        /// Check if an endpoint can be safely deleted
        /// </summary>
        /// <param name="endpointId">The endpoint ID to check</param>
        /// <returns>Tuple of (CanDelete, ReasonIfNot)</returns>
        public (bool CanDelete, string ReasonIfNot) CanRemoveEndpoint(Guid endpointId)
        {
            if (!IsCustomEndpointPermitted)
                return (false, "Enterprise license required for custom endpoint operations");
                
            // Order of checks: license first, then running jobs, then the active endpoint. The
            // active case still allows removal but returns a message, so callers must decide by
            // CanDelete and not by whether the reason is null.
            if (IsEndpointInUse(endpointId))
                return (false, "Endpoint has running jobs and cannot be removed");
                
            // Check if it's the current active endpoint
            if (ActiveEndpoint?.ID == endpointId)
                return (true, "Endpoint is currently active but will be switched to default upon removal");
            
            return (true, null);
        }

        /// <summary>
        /// Load custom endpoints from application settings.
        /// Only loads if the user has Enterprise license.
        /// </summary>
        public void LoadCustomEndpoints()
        {
            // Without the license the in-memory list is also cleared, not just left unloaded.
            if (!IsCustomEndpointPermitted)
            {
                _log.LogDebug("Custom endpoint operations require Enterprise license - LoadCustomEndpoints skipped");
                CustomEndpoints = new List<EndpointComfyCustom>();
                return;
            }

            try
            {
                // Null or empty settings text gives an empty list without going through the
                // parser.
                var customEndpointsJson = Properties.Settings.Default.CustomEndpointsJson;
                if (string.IsNullOrEmpty(customEndpointsJson))
                {
                    CustomEndpoints = new List<EndpointComfyCustom>();
                    return;
                }
                
                // Expects an object whose "endpoints" property holds the array, and a missing
                // property gives an empty array. Malformed JSON throws into the outer catch, which
                // empties the list.
                var settingsObject = JObject.Parse(customEndpointsJson);
                var endpointsArray = settingsObject["endpoints"]?.ToObject<JArray>() ?? new JArray();
                
                var endpoints = new List<EndpointComfyCustom>();
                foreach (var endpointToken in endpointsArray)
                {
                    try
                    {
                        // Each element is turned back into text and deserialized on its own. A bad
                        // entry is logged and skipped while the others still load.
                        var endpoint = EndpointComfyCustomSerializer.Deserialize(endpointToken.ToString(), _log);
                        endpoints.Add(endpoint);
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning("Failed to load custom endpoint: {Error}", ex.Message);
                    }
                }
                
                // One setter assignment raises a single notification for the whole list. The
                // dictionary is not rebuilt here; ActivateService runs RefreshAvailableEndpoints
                // right after this call.
                CustomEndpoints = endpoints;
                _log.LogDebug("Loaded {Count} custom endpoints", endpoints.Count);
            }
            catch (Exception ex)
            {
                _log.LogError("Failed to load custom endpoints from settings: {Error}", ex.Message);
                CustomEndpoints = new List<EndpointComfyCustom>();
            }
        }

        /// <summary>
        /// Save custom endpoints to application settings.
        /// Only saves if the user has Enterprise license.
        /// </summary>
        public void SaveCustomEndpoints()
        {
            // Denied without the license, and the stored JSON keeps its previous value.
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - SaveCustomEndpoints operation denied");
                return;
            }

            try
            {
                var endpointsArray = new JArray();
                foreach (var endpoint in _customEndpoints)
                {
                    try
                    {
                        // The serializer's text is parsed back into a JObject so it nests in the
                        // array as structured data, not as an escaped string. Output that fails to
                        // parse as an object makes this endpoint drop out of the saved value.
                        var endpointData = EndpointComfyCustomSerializer.Serialize(endpoint, _log);
                        // Use JObject.Parse to directly use the JSON string as a token
                        endpointsArray.Add(JObject.Parse(endpointData));
                    }
                    catch (Exception ex)
                    {
                        _log.LogWarning("Failed to serialize custom endpoint '{EndpointName}': {Error}", 
                            endpoint.UserDefinedName ?? "Unknown", ex.Message);
                    }
                }
                
                // Writes the same shape LoadCustomEndpoints reads: an object with an "endpoints"
                // array.
                var settingsObject = new JObject
                {
                    ["endpoints"] = endpointsArray
                };
                
                // Replaces the whole setting and saves it at once. The logged count below is the
                // size of the in-memory list, which can be higher than the number of entries
                // written when some failed to serialize.
                Properties.Settings.Default.CustomEndpointsJson = settingsObject.ToString(Formatting.Indented);
                Properties.Settings.Default.Save();
                _log.LogDebug("Saved {Count} custom endpoints to settings", _customEndpoints.Count);
            }
            catch (Exception ex)
            {
                _log.LogError("Failed to save custom endpoints to settings: {Error}", ex.Message);
            }
        }

        /// <summary>
        /// Create a new custom endpoint with URL-based configuration.
        /// Only creates endpoints if the user has Enterprise license.
        /// </summary>
        public EndpointComfyCustom CreateCustomEndpoint(string name, string hostname, int port, string authToken = null)
        {
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - CreateCustomEndpoint operation denied");
                return null;
            }

            // No validation or name-uniqueness check happens here.
            // CreateComfyCustomEndpointWithValidation does both before calling this.
            var customEndpoint = new EndpointComfyCustom(name, hostname, port, authToken);
            
            _customEndpoints.Add(customEndpoint);
            OnPropertyChanged(nameof(CustomEndpoints));
            
            // Persists first, then rebuilds so the new endpoint becomes selectable. The rebuild
            // also re-selects and re-pings the stored active endpoint, and does nothing if the
            // plugin is not HEALTHY.
            SaveCustomEndpoints();
            RefreshAvailableEndpoints(); // Check for new endpoint
            
            return customEndpoint;
        }

        /// <summary>
        /// Update an existing custom endpoint with URL-based configuration.
        /// Only updates endpoints if the user has Enterprise license.
        /// </summary>
        public bool UpdateCustomEndpoint(Guid endpointId, string name, string hostname, int port, string authToken = null)
        {
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - UpdateCustomEndpoint operation denied");
                return false;
            }

            // Edits the existing instance in place. The same object already held in
            // _availableEndpoints gets the new values even when the refresh below is skipped
            // because the plugin is unhealthy.
            var endpoint = _customEndpoints.FirstOrDefault(ep => ep.ID == endpointId);
            if (endpoint != null)
            {
                endpoint.UserDefinedName = name;
                endpoint.UrlHostname = hostname;
                endpoint.UrlPort = port;
                endpoint.AuthToken = authToken;
                // Every successful update stamps LastUsed with local time.
                endpoint.LastUsed = DateTime.Now;
                
                OnPropertyChanged(nameof(CustomEndpoints));
                SaveCustomEndpoints();
                RefreshAvailableEndpoints(); // Check for potential state changes
                return true;
            }
            // An unknown ID returns false without saving or notifying.
            return false;
        }

        /// <summary>
        /// Remove a custom endpoint.
        /// Only removes endpoints if the user has Enterprise license.
        /// </summary>
        public bool RemoveCustomEndpoint(Guid endpointId)
        {
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - RemoveCustomEndpoint operation denied");
                return false;
            }

            var endpoint = _customEndpoints.FirstOrDefault(ep => ep.ID == endpointId);
            if (endpoint != null)
            {
                // Captured before removal, because after the refresh the ID is no longer in the
                // dictionary and ActiveEndpoint would fall back instead of matching it.
                var wasActive = ActiveEndpoint?.ID == endpointId;
                
                _customEndpoints.Remove(endpoint);
                OnPropertyChanged(nameof(CustomEndpoints));
                SaveCustomEndpoints();
                // When the removed endpoint was active, its stored GUID no longer matches after
                // the rebuild, so the refresh itself activates the first enumerated endpoint.
                RefreshAvailableEndpoints();
                
                // Handle active endpoint removal
                if (wasActive)
                {
                    // The cloud endpoint is then picked explicitly. Passing false makes this do
                    // nothing when the refresh already chose it, and if there is no cloud endpoint
                    // the refresh's choice stays.
                    var defaultEndpoint = _availableEndpoints.Values.FirstOrDefault(ep => ep is EndpointPseudorandomCloud);
                    if (defaultEndpoint != null)
                    {
                        _log.LogInformation("Removed active custom endpoint '{EndpointName}', switching to default endpoint '{DefaultName}'", 
                            endpoint.UserDefinedName, defaultEndpoint.Name);
                        SetActiveEndpoint(defaultEndpoint, overrideSameIndexCheck: false);
                    }
                }
                
                return true;
            }
            return false;
        }

        /// <summary>
        /// Get custom endpoint by ID.
        /// Only returns endpoints if the user has Enterprise license.
        /// </summary>
        public EndpointComfyCustom GetCustomEndpoint(Guid endpointId)
        {
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - GetCustomEndpoint operation denied");
                return null;
            }

            // Searches the backing list directly, so it returns null both for an unknown ID and,
            // from the branch above, without the license.
            return _customEndpoints.FirstOrDefault(ep => ep.ID == endpointId);
        }

        /// <summary>
        /// Check if a custom endpoint name is unique.
        /// </summary>
        public bool IsEndpointNameUnique(string name, Guid? excludeId = null)
        {
            // Compares case-insensitively with ordinal rules, and only among custom endpoints;
            // built-in names are not checked. excludeId lets an update keep its own name. Example:
            // an endpoint "GPU Box" has ID A, so "gpu box" with excludeId A counts as unique, but
            // with no excludeId it does not. This method makes no license check.
            return !_customEndpoints.Any(ep => 
                ep.UserDefinedName.Equals(name, StringComparison.OrdinalIgnoreCase) && 
                (!excludeId.HasValue || ep.ID != excludeId.Value));
        }

        /// <summary>
        /// Test a Comfy.org custom endpoint configuration before creating/updating.
        /// Useful for UI validation and connection verification.
        /// </summary>
        public async Task<ComfyConnectionTestResult> TestComfyEndpointConfiguration(
            string hostname, 
            int port, 
            string authToken = null)
        {
            // Makes no license check and does no hostname processing. The validated methods below
            // pass a hostname that ProcessHostnameForEndpoint has already prepared.
            return await ComfyEndpointTester.TestForUI(hostname, port, authToken, _log);
        }

        /// <summary>
        /// Create a new Comfy.org custom endpoint with validation and optional connection test.
        /// Combines validation, duplicate checking, and endpoint creation in one method.
        /// </summary>
        public async Task<(bool Success, EndpointComfyCustom Endpoint, string Message)> CreateComfyCustomEndpointWithValidation(
            string name, 
            string hostname, 
            int port, 
            string authToken = null,
            bool testConnection = true)
        {
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - CreateComfyCustomEndpointWithValidation operation denied");
                return (false, null, "Enterprise license required for custom endpoint operations");
            }

            // Process hostname to ensure proper protocol
            string processedHostname = ProcessHostnameForEndpoint(hostname);

            // Step 1: Basic validation
            var (isValid, errors) = ComfyCustomEndpointConfigValidator.ValidateConfiguration(name, processedHostname, port, authToken);
            if (!isValid)
            {
                return (false, null, string.Join("; ", errors));
            }

            // Step 2: Check name uniqueness
            if (!IsEndpointNameUnique(name))
            {
                return (false, null, "An endpoint with this name already exists");
            }

            // Step 3: Optional connection test
            if (testConnection)
            {
                // This is the only awaited step. With testConnection false the endpoint is created
                // without any network call, and the failure message combines Message and
                // DetailedError.
                var testResult = await TestComfyEndpointConfiguration(processedHostname, port, authToken);
                if (!testResult.Success)
                {
                    return (false, null, $"Connection test failed: {testResult.Message}. {testResult.DetailedError}");
                }
            }

            // Step 4: Create endpoint
            var endpoint = CreateCustomEndpoint(name, processedHostname, port, authToken);
            // CreateCustomEndpoint saves the endpoint to settings and rebuilds the dictionary
            // before this returns.
            return (true, endpoint, "Endpoint created successfully");
        }

        /// <summary>
        /// Update an existing Comfy.org custom endpoint with validation and optional connection test.
        /// </summary>
        public async Task<(bool Success, string Message)> UpdateComfyCustomEndpointWithValidation(
            Guid endpointId,
            string name, 
            string hostname, 
            int port, 
            string authToken = null,
            bool testConnection = true)
        {
            if (!IsCustomEndpointPermitted)
            {
                _log.LogWarning("Custom endpoint operations require Enterprise license - UpdateComfyCustomEndpointWithValidation operation denied");
                return (false, "Enterprise license required for custom endpoint operations");
            }

            // Validate endpoint exists
            var existingEndpoint = GetCustomEndpoint(endpointId);
            // Looking up the endpoint first means an unknown ID fails before any validation or
            // connection test runs.
            if (existingEndpoint == null)
            {
                return (false, "Endpoint not found");
            }

            // Process hostname to ensure proper protocol
            string processedHostname = ProcessHostnameForEndpoint(hostname);

            // Basic validation
            var (isValid, errors) = ComfyCustomEndpointConfigValidator.ValidateConfiguration(name, processedHostname, port, authToken);
            if (!isValid)
            {
                return (false, string.Join("; ", errors));
            }

            // Check name uniqueness (excluding current endpoint)
            if (!IsEndpointNameUnique(name, endpointId))
            {
                return (false, "An endpoint with this name already exists");
            }

            // Optional connection test
            if (testConnection)
            {
                var testResult = await TestComfyEndpointConfiguration(processedHostname, port, authToken);
                if (!testResult.Success)
                {
                    return (false, $"Connection test failed: {testResult.Message}. {testResult.DetailedError}");
                }
            }

            // Update the endpoint
            var success = UpdateCustomEndpoint(endpointId, name, processedHostname, port, authToken);
            // UpdateCustomEndpoint repeats the license and ID checks. A false result here means
            // one of those no longer held when the update ran.
            return success ? (true, "Endpoint updated successfully") : (false, "Failed to update endpoint");
        }

        /// <summary>
        /// Re-select the currently active endpoint to trigger refresh of associated widget.
        /// Useful for refreshing endpoints that have been updated.
        /// </summary>
        public async Task ReloadActiveEndpoint()
        {
            // Needs overrideSameIndexCheck true, because otherwise SetActiveEndpoint would return
            // at once for the endpoint that is already active. Both reads of ActiveEndpoint
            // resolve from the same stored GUID.
            if (ActiveEndpoint == null) return;
            
            await SetActiveEndpoint(ActiveEndpoint, overrideSameIndexCheck: true);
        }

        /// <summary>
        /// Retrieve EndpointBase object from _availableEndpoints by its GUID
        /// </summary>
        /// <param name="endpointGuid">The GUID of the endpoint to look up</param>
        /// <returns>The endpoint, or null if not found</returns>
        public EndpointBase GetEndpointByGuid(Guid endpointGuid)
        {
            // TryGetValue leaves endpoint null when the GUID is missing, so unknown GUIDs return
            // null instead of throwing.
            _availableEndpoints.TryGetValue(endpointGuid, out var endpoint);
            return endpoint;
        }

        /// <summary>
        /// Sets the available endpoint with this name as the active one; its ping runs in the
        /// background.
        /// </summary>
        /// <exception cref="ArgumentException">Thrown if no available endpoint has that name</exception>
        public void SetActiveEndpointByName(string endpointName)
        {
            // Looks the name up through AvailableEndpoints, which copies the values each call. The
            // ping task is discarded, so only a failed name lookup can throw to the caller.
            var endpoint = AvailableEndpoints.FirstOrDefault(e => e.Name == endpointName)
                ?? throw new ArgumentException($"No available endpoint is named '{endpointName}'.", nameof(endpointName));
            _ = SetActiveEndpoint(endpoint);
        }

        /// <summary>
        /// Sets the specified endpoint as the active endpoint. If the endpoint is already active, the operation
        /// returns immediately. The specified endpoint must exist within the current available endpoints; otherwise,
        /// an exception is thrown.
        /// </summary>
        /// <remarks>If overrideSameIndexCheck is <see langword="false"/> and the specified endpoint is already active,
        /// the method does nothing. This method updates application settings and fires property change notifications for
        /// the active endpoint. Ensure the endpoint is present in the available endpoints before calling this
        /// method.</remarks>
        /// <param name="endpoint">The endpoint to set as active. Must not be null and must exist within the available endpoints.</param>
        /// <param name="overrideSameIndexCheck">Specifies whether to update the active endpoint even if the specified endpoint is already active.</param>
        /// <exception cref="ArgumentNullException">Thrown if the endpoint is null</exception>
        /// <exception cref="ArgumentException">Thrown if the endpoint is not in the available endpoints dictionary</exception>
        public async Task SetActiveEndpoint(EndpointBase endpoint, bool overrideSameIndexCheck = false)
        {
            // Both preconditions throw before any state changes, so a rejected call leaves
            // settings and health values untouched.
            if (endpoint == null)
            {
                throw new ArgumentNullException(nameof(endpoint), "Endpoint cannot be null");
            }
            if (!_availableEndpoints.ContainsKey(endpoint.ID))
            {
                throw new ArgumentException($"Endpoint '{endpoint.Name}' is not in AvailableEndpoints dictionary", nameof(endpoint));
            }
            
            _log.LogDebug($"EndpointManager.SetActiveEndpoint: Setting active endpoint to '{endpoint.Name}', overrideSameIndexCheck={overrideSameIndexCheck}");

            // The same-endpoint check compares IDs through ActiveEndpoint, which reads the stored
            // GUID. With an Empty or stale GUID, ActiveEndpoint is the first endpoint, so choosing
            // that first endpoint counts as no change unless overridden.
            if (!overrideSameIndexCheck && ActiveEndpoint?.ID == endpoint.ID)
            {
                _log.LogDebug("EndpointManager.SetActiveEndpoint: Endpoint " + endpoint.Name + " same as current, returning");
                return; // No change needed
            }
            _log.LogDebug("EndpointManager.SetActiveEndpoint: Setting active endpoint to " + endpoint.Name);

            // The choice is saved before any network call, so it stays in settings even if the
            // ping then fails.
            Properties.Settings.Default.ActiveEndpointGuid = endpoint.ID;
            Properties.Settings.Default.Save();
            OnPropertyChanged(nameof(ActiveEndpoint));
            _log.LogTrace($"ActiveEndpoint changed to '{ActiveEndpoint?.Name ?? "null"}'.");

            // Health is reset before the first await, so bound views show loading and pending
            // states while the ping runs.
            HealthOfServer = ServerHealth.Loading();
            HealthOfWorkflow = WorkflowHealth.Pending("Cannot determine workflow compatiblity until connected to a server.");

            try
            {
                // Affordances are fetched only after a healthy ping, and compatibility is checked
                // only after FetchAffordances completes.
                await endpoint.Ping();
                if (endpoint.IsConnectionHealthy)
                {
                    HealthOfServer = ServerHealth.Online();
                    await endpoint.FetchAffordances();
                    await CheckWorkflowCompatibility();
                }
                else
                {
                    // On an unhealthy ping no compatibility check runs, so workflow health keeps
                    // the Pending value set above.
                    HealthOfServer = ServerHealth.Offline("Could not connect to server.");
                }
            }
            catch (ArgumentOutOfRangeException ex)
            {
                // Only ArgumentOutOfRangeException is caught; other exceptions from the ping,
                // fetch or check reach the caller's task. The check here runs with an Offline
                // server and so sets Pending.
                HealthOfServer = ServerHealth.Offline("Server connection error: " + ex.Message);
                await CheckWorkflowCompatibility();
            }
        }

        /// <summary>
        /// Create check of the active Endpoint's compatibility with the active Workflow.
        /// </summary>
        public async Task CheckWorkflowCompatibility()
        {
            // Branches are tried in a fixed order and the first match wins. No endpoint or an
            // unhealthy server gives Pending. A server that affords null workflows gives
            // Compatible even with no workflow. No workflow gives Pending, and a workflow with no
            // requirements gives Compatible. A server that affords all workflows gives Compatible,
            // and otherwise the endpoint compares the requirements itself.
            if (ActiveEndpoint == null || !HealthOfServer.IsHealthy)
            {
                HealthOfWorkflow = WorkflowHealth.Pending("Cannot determine workflow compatibility until connected to a server.");
                _log.LogDebug($"CheckWorkflowCompatibility is 'Pending': not connected to server. ActiveEndpoint: '{(ActiveEndpoint == null ? "null" : ActiveEndpoint.Name.ToString())}', CurrentWorkflow: '{(_workflowManager.CurrentWorkflow == null ? "null" : _workflowManager.CurrentWorkflow.Name.ToString())}', HealthOfServer.IsHealthy: {HealthOfServer.IsHealthy}");
            }
            else if (ActiveEndpoint.AffordsNullWorkflows)
            {
                HealthOfWorkflow = WorkflowHealth.Compatible("Selected sever affords null workflows.");
                _log.LogDebug($"CheckWorkflowCompatibility is 'Compatible': server affords null workflows. ActiveEndpoint: '{(ActiveEndpoint == null ? "null" : ActiveEndpoint.Name.ToString())}', CurrentWorkflow: '{(_workflowManager.CurrentWorkflow == null ? "null" : _workflowManager.CurrentWorkflow.Name.ToString())}', HealthOfServer.IsHealthy: {HealthOfServer.IsHealthy}");
            }
            else if (_workflowManager.CurrentWorkflow == null)
            {
                HealthOfWorkflow = WorkflowHealth.Pending("No workflow is selected.");
                _log.LogDebug($"CheckWorkflowCompatibility is 'Pending': no workflow selected. ActiveEndpoint: '{(ActiveEndpoint == null ? "null" : ActiveEndpoint.Name.ToString())}', CurrentWorkflow: '{(_workflowManager.CurrentWorkflow == null ? "null" : _workflowManager.CurrentWorkflow.Name.ToString())}', HealthOfServer.IsHealthy: {HealthOfServer.IsHealthy}");
            }
            else if (_workflowManager.CurrentWorkflow._endpointRequirements == null || _workflowManager.CurrentWorkflow._endpointRequirements.Count == 0)
            {
                HealthOfWorkflow = WorkflowHealth.Compatible("Workflow holds no requirements.");
                _log.LogDebug($"CheckWorkflowCompatibility is 'Compatible': workflow holds no requirements. ActiveEndpoint: '{(ActiveEndpoint == null ? "null" : ActiveEndpoint.Name.ToString())}', CurrentWorkflow: '{(_workflowManager.CurrentWorkflow == null ? "null" : _workflowManager.CurrentWorkflow.Name.ToString())}', HealthOfServer.IsHealthy: {HealthOfServer.IsHealthy}");
            }
            else if (ActiveEndpoint.AffordsAllWorkflows)
            {
                HealthOfWorkflow = WorkflowHealth.Compatible("Selected sever affords all workflows.");
                _log.LogDebug($"CheckWorkflowCompatibility is 'Compatible': server affords all workflows. ActiveEndpoint: '{(ActiveEndpoint == null ? "null" : ActiveEndpoint.Name.ToString())}', CurrentWorkflow: '{(_workflowManager.CurrentWorkflow == null ? "null" : _workflowManager.CurrentWorkflow.Name.ToString())}', HealthOfServer.IsHealthy: {HealthOfServer.IsHealthy}");
            }
            else
            {
                // Only this branch awaits the endpoint. Its message becomes the health message as
                // is, under Compatible or Incompatible according to present.
                var result = await ActiveEndpoint.ProvidesRequiredAffordances(_workflowManager.CurrentWorkflow);
                if (result.present)
                {
                    HealthOfWorkflow = WorkflowHealth.Compatible(result.message);
                }
                else
                {
                    HealthOfWorkflow = WorkflowHealth.Incompatible(result.message);
                }
                _log.LogDebug($"CheckWorkflowCompatibility checked affordances and found workflow to be {(result.present ? "Compatible" : "Incompatible")} with endpoint. ActiveEndpoint: '{(ActiveEndpoint == null ? "null" : ActiveEndpoint.Name.ToString())}', CurrentWorkflow: '{(_workflowManager.CurrentWorkflow == null ? "null" : _workflowManager.CurrentWorkflow.Name.ToString())}', HealthOfServer.IsHealthy: {HealthOfServer.IsHealthy}");
            }

        }
        /// <summary>
        /// Get comprehensive data for compatibility warning modal display
        /// </summary>
        /// <returns>CompatibilityData object with all necessary information for Eto UI</returns>
        public CompatibilityData GetCompatibilityData()
        {
            // Fills a CompatibilityData for the warning dialog. Missing endpoint, workflow or
            // health falls back to placeholder text, and both flags default to false.
            var data = new CompatibilityData();

            // Basic information
            data.EndpointName = ActiveEndpoint?.Name ?? "Unknown Endpoint";
            data.WorkflowName = _workflowManager?.CurrentWorkflow?.Name ?? "No Workflow Selected";
            data.IncompatibilityMessage = HealthOfWorkflow?.Message ?? "Unknown compatibility status";

            // Compatibility flags
            data.AffordsAllWorkflows = ActiveEndpoint?.AffordsAllWorkflows ?? false;
            data.AffordsNullWorkflows = ActiveEndpoint?.AffordsNullWorkflows ?? false;

            // Early exit if no endpoint or workflow
            if (ActiveEndpoint == null || _workflowManager?.CurrentWorkflow == null)
            {
                // With no endpoint or workflow only the fields above are filled. The requirement
                // and affordance maps keep whatever the CompatibilityData constructor gives them.
                return data;
            }

            // Gather workflow requirements
            if (_workflowManager.CurrentWorkflow._endpointRequirements != null)
            {
                // Groups requirements by Category and keeps repeats. Example: the requirements
                // (models, a), (custom_nodes, X) and (models, b) become models: [a, b] and
                // custom_nodes: [X].
                foreach (var requirement in _workflowManager.CurrentWorkflow._endpointRequirements)
                {
                    if (!data.WorkflowRequirements.ContainsKey(requirement.Category))
                    {
                        data.WorkflowRequirements[requirement.Category] = new List<string>();
                    }
                    data.WorkflowRequirements[requirement.Category].Add(requirement.Requirement);
                }
            }

            // Gather endpoint affordances
            var endpointComfy = ActiveEndpoint as EndpointBaseComfy;
            // Only endpoints deriving from EndpointBaseComfy get a URL built from UrlAPI and have
            // their affordances copied.
            if (endpointComfy != null)
            {
                // Get server affordances URL
                data.ServerAffordancesUrl = $"{endpointComfy.UrlAPI}/api/pseudorandom/affordances";
                
                // Use reflection to access the protected affordances field
                var affordancesField = typeof(EndpointBase).GetField("affordances", 
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                
                // The field is found by the string name "affordances" as a non-public instance
                // field on EndpointBase. If it is renamed or given another type, this yields null
                // or fails the cast without an error, leaving HasAffordances false and
                // EndpointAffordances empty.
                if (affordancesField != null)
                {
                    var endpointAffordances = affordancesField.GetValue(ActiveEndpoint) as Dictionary<string, List<string>>;
                    
                    if (endpointAffordances != null)
                    {
                        data.HasAffordances = endpointAffordances.Count > 0;
                        foreach (var affordance in endpointAffordances)
                        {
                            // Each list is copied, so later edits to data leave the endpoint's own
                            // dictionary untouched, and a null list becomes empty.
                            data.EndpointAffordances[affordance.Key] = 
                                new List<string>(affordance.Value ?? new List<string>());
                        }
                    }
                }
            }
            else
            {
                // For non-Comfy endpoints, use general affordance check
                data.HasAffordances = ActiveEndpoint.AffordsAllWorkflows;
                // No affordance lists are copied for other endpoints, so below every requirement
                // category counts as missing in full.
                data.ServerAffordancesUrl = null;
            }

            // Identify missing requirements
            foreach (var requirementCategory in data.WorkflowRequirements.Keys)
            {
                var missingRequirements = new List<string>();
                
                // A category the endpoint does not report at all makes every requirement in it
                // missing.
                if (!data.EndpointAffordances.ContainsKey(requirementCategory))
                {
                    // Entire category is missing
                    missingRequirements.AddRange(data.WorkflowRequirements[requirementCategory]);
                }
                else
                {
                    var endpointCategoryValues = data.EndpointAffordances[requirementCategory];
                    
                    // Check if this is a case-insensitive category (like custom_nodes)
                    bool isCaseInsensitiveCategory = string.Equals(requirementCategory, "custom_nodes", StringComparison.OrdinalIgnoreCase);
                    
                    // Individual requirements are missing within existing category
                    foreach (var requirementValue in data.WorkflowRequirements[requirementCategory])
                    {
                        bool requirementMet;
                        
                        // Only the category named custom_nodes, matched ignoring case, compares
                        // values ignoring case; every other category needs an exact,
                        // case-sensitive match. Example: "numbercounter" matches an affordance
                        // "NumberCounter" under custom_nodes, but "Model.ckpt" does not match
                        // "model.ckpt" elsewhere. A null value under custom_nodes compares as an
                        // empty string.
                        if (isCaseInsensitiveCategory)
                        {
                            // Case-insensitive comparison for node names like NumberCounter
                            string lowerReqValue = requirementValue?.ToLowerInvariant() ?? string.Empty;
                            requirementMet = endpointCategoryValues.Any(affordance => 
                                string.Equals(affordance?.ToLowerInvariant() ?? string.Empty, lowerReqValue, StringComparison.Ordinal));
                        }
                        else
                        {
                            // Exact match for model filenames, samplers, schedulers, etc.
                            requirementMet = endpointCategoryValues.Contains(requirementValue);
                        }
                        
                        if (!requirementMet)
                        {
                            missingRequirements.Add(requirementValue);
                        }
                    }
                }
                
                // Categories with nothing missing get no entry in MissingRequirements or
                // UnmetRequirementDetails.
                if (missingRequirements.Count > 0)
                {
                    data.MissingRequirements[requirementCategory] = missingRequirements;
                    
                    // Add detailed endpoint requirement information for problematic requirements
                    if (_workflowManager.CurrentWorkflow._endpointRequirements != null)
                    {
                        foreach (var endpointReq in _workflowManager.CurrentWorkflow._endpointRequirements)
                        {
                            if (endpointReq.Category == requirementCategory && 
                                missingRequirements.Contains(endpointReq.Requirement))
                            {
                                // The key joins category and requirement with "|". A repeated
                                // requirement writes to the same key, so the last matching entry
                                // is kept.
                                string key = $"{endpointReq.Category}|{endpointReq.Requirement}";
                                data.UnmetRequirementDetails[key] = endpointReq;
                            }
                        }
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Runs only for CurrentWorkflow changes. The check finishes after the event has returned,
        /// and the raiser cannot observe an exception thrown inside it.
        /// </summary>
        private async void OnWorkflowManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WorkflowManager.CurrentWorkflow))
            {
                _log.LogTrace("CurrentWorkflow changed.");
                await CheckWorkflowCompatibility();
            }
        }

        /// <summary>
        /// Rebuilds on every HealthOfPlugin change. The refresh does nothing unless the new status
        /// is HEALTHY, so losing health does not clear the current endpoints.
        /// </summary>
        private async void OnCentralManagerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(CentralManager.HealthOfPlugin))
            {
                _log.LogTrace("HealthOfPlugin changed.");
                RefreshAvailableEndpoints();
            }
        }

        public void RenderToActiveEndpoint()
        {
             // The task is discarded, so this returns once the render reaches its first await.
             // Later failures show up only through job status and logs.
             renderToActiveEndpoint();
        }

        private async Task renderToActiveEndpoint()
        {
            // Readiness is checked before any job is created, so a render refused here leaves
            // nothing in ActiveJobs.
            var centralManager = CentralManager.Instance;
            
            // Check if plugin is ready (handles all license, jack, and version validation)
            if (!centralManager.IsReadyToRender)
            {
                _log.LogCritical($"Cannot render because the Pseudorandom plugin is not ready" +
                    $"\n\tStatus: {centralManager.HealthOfPluginStatus}" +
                    $"\n\tMessage: {centralManager.HealthOfPluginMessage}");
                return;
            }
            
            // --- Setup Job ---
            var targetEndpoint = ActiveEndpoint;
            // The endpoint and workflow are captured once, so switching either while the job runs
            // does not redirect this job.
            var workflow = _workflowManager.CurrentWorkflow;
            var seed = PromptManager.Instance.Seed;
            var snapshotResult = SnapshotManager.Instance.GetPackageForRender();
            
            // A failed snapshot also returns before a Job exists, so nothing is added to
            // ActiveJobs.
            if (!snapshotResult.Success)
            {
                _log.LogCritical("Render failed - could not capture snapshot.");
                return;
            }
            
            var snapshot = snapshotResult.Snapshot;
            var job = new Job(targetEndpoint, workflow, snapshot, seed);
            job.Timings.RecordSnapshotCreated(DateTime.Now, snapshot?.Metadata?.Timings);
            // AddJob subscribes to the job's status changes and publishes it in ActiveJobs before
            // any network work, so views see it at once.
            AddJob(job);
            
            NotifyManagersRenderingInitialized();
            // _joblog tags messages with the job's Id, so all stages of one render can be traced
            // together.
            var _joblog = LoggerHelper.CreateLoggerWithJobId(job.Id);
            _joblog.LogDebug($"Job initialized on endpoint '{targetEndpoint.Name}' " +
                $"with workflow '{((workflow != null) ? workflow.Name : "n/a")}', " +
                $"seed '{seed}', and snapshot: {snapshot.GetSimpleDescription()}");

            try
            {
                // --- Prepare Endpoint Payload ---
                var (preparationResult, payload) = await targetEndpoint.PrepareEndpointPayload(snapshot, workflow, PromptManager.Instance.Seed);
                // Each stage follows the same pattern on failure: set Failed with the stage's
                // message, record the job through LogResolvedJob, log, and return. The failed job
                // stays in ActiveJobs until FlushFailedJobs runs.
                if (!preparationResult.Success)
                {
                    job.SetStatus(JobStatus.Failed, preparationResult.ErrorMessage);
                    centralManager.LogResolvedJob(job);
                    _joblog.LogError($"Job failed at PrepareEndpointPayload: {preparationResult.ErrorMessage}");
                    return;
                }
                _joblog.LogDebug("Job successfully prepared payload");
                job.SetStatus(JobStatus.Sent, "Payload prepared");
                job.Timings.RecordPayloadPrepared(DateTime.Now);

                // --- Initialize Task ---
                var (initializeTaskResult, taskId) = await targetEndpoint.InitializeEndpointTask(payload);
                if (!initializeTaskResult.Success)
                {
                    job.SetStatus(JobStatus.Failed, initializeTaskResult.ErrorMessage);
                    centralManager.LogResolvedJob(job);
                    _joblog.LogError($"Job failed at InitializeEndpointTask: {initializeTaskResult.ErrorMessage}");
                    return;
                }
                // An empty or null taskId is shown as "None" in both the log and the status text.
                _joblog.LogDebug("Job successfully sent to endpoint and assigned id: '" + (string.IsNullOrEmpty(taskId) ? "None" : taskId) + "'");
                job.SetStatus(JobStatus.Sent, $"Sent to endpoint and assigned id: '" + (string.IsNullOrEmpty(taskId) ? "None" : taskId) + "'");
                job.Timings.RecordTaskInitialized(DateTime.Now);

                // --- Await Task Completion ---
                var (awaitTaskCompletionResult, retrieveId) = await targetEndpoint.AwaitEndpointTaskCompletion(taskId, job);
                // The job is passed along with taskId, and the returned retrieveId, not taskId, is
                // what the retrieval stage uses.
                if (!awaitTaskCompletionResult.Success)
                {
                    job.SetStatus(JobStatus.Failed, awaitTaskCompletionResult.ErrorMessage);
                    centralManager.LogResolvedJob(job);
                    _joblog.LogError($"Job failed at AwaitEndpointTaskCompletion: {awaitTaskCompletionResult.ErrorMessage}");
                    return;
                }
                _joblog.LogDebug("Job successfully completed on endpoint");
                job.SetStatus(JobStatus.Complete, "Completed on endpoint");
                job.Timings.RecordCompleted(DateTime.Now);

                // --- Result Retrieval ---
                var fetchResult = await targetEndpoint.RetrieveEndpointTaskResult(retrieveId);
                if (!fetchResult.Success)
                {
                    job.SetStatus(JobStatus.Failed, fetchResult.ErrorMessage);
                    centralManager.LogResolvedJob(job);
                    _joblog.LogError($"Job failed at RetrieveEndpointTaskResult: {fetchResult.ErrorMessage}");
                    return;
                }
                _joblog.LogDebug("Job successfully fetched results");
                job.SetStatus(JobStatus.Resolved, "Fetched results");
                job.Timings.RecordResultsRetrieved(DateTime.Now);
                // A successful job is passed to LogResolvedJob once, after results are fetched and
                // before images are saved.
                centralManager.LogResolvedJob(job);
                
                _log.LogInformation("Render completed.");
                _joblog.LogDebug($"Job completed and returned {fetchResult.Images.Count} results.");

                foreach (SKBitmap img in fetchResult.Images)
                {
                    // Each image is saved on its own with the same snapshot, workflow, seed,
                    // timings and environmental info. RecordResultsSaved is called only after all
                    // of them.
                    ReportRenderResult(img, snapshot, workflow, seed, job.Timings, job.Environmental);
                }
                job.Timings.RecordResultsSaved(DateTime.Now);

                // A finished job stays visible for 3000 milliseconds before it is removed. Failed
                // jobs are not removed here.
                await Task.Delay(3000);
                RemoveJob(job);
                _joblog.LogDebug("Job removed from queue.");
            }
            catch (Exception ex)
            {
                // Any other exception marks the job Failed. Unlike the stage failures, it does not
                // call LogResolvedJob and does not remove the job.
                job.SetStatus(JobStatus.Failed, $"Unexpected error: {ex.Message}");
                _log.LogCritical("Render failed with exception: " + ex.Message);
            }
        }

        public void FlushFailedJobs()
        {
            // ToList copies the failed jobs first, so the backing list is not changed while it is
            // being enumerated. A single notification follows, raised even if nothing was removed.
            var failedJobs = _activeJobs.Where(job => job.Status == JobStatus.Failed).ToList();
            foreach (var failedJob in failedJobs)
            {
                _activeJobs.Remove(failedJob);
            }
            OnPropertyChanged(nameof(ActiveJobs)); // Notify UI of changes
        }

        public void ReportRenderResult(SKBitmap img, Snapshot snapshot, Workflow workflow, int seed, JobTimingsInfo timings = null, JobEnvironmentalInfo environmental = null)
        {
            // Passes the image and its render context straight to ResultManager; timings and
            // environmental may be null.
            ResultManager.Instance.SaveEndpointResults(img, snapshot, workflow, seed, timings, environmental);
        }

        public void AddJob(Job job)
        {
            // After subscribing, every status change on the job raises notifications through
            // HandleJobStatusChanged.
            job.OnStatusChanged += HandleJobStatusChanged;
            _activeJobs.Add(job);
            OnPropertyChanged(nameof(ActiveJobs));
        }

        public void RemoveJob(Job job)
        {
            // Removing a job that is not in the list changes nothing, but the notification is
            // still raised.
            _activeJobs.Remove(job);
            OnPropertyChanged(nameof(ActiveJobs));
        }

        private void HandleJobStatusChanged(Job job)
        {
            // "Job.Status" is a plain string, not a member of this class; listeners must match
            // this exact text.
            OnPropertyChanged("Job.Status"); // Notify UI of job status changes
            OnPropertyChanged(nameof(ActiveJobs)); // Notify UI of job list changes
        }

        public Job OldestActiveJob(bool limitToLiveJobs = true)
        {
            // Returns null for an empty list. With limitToLiveJobs, Failed and Cancelled jobs are
            // skipped, and if all are skipped the result is null. OrderBy is stable, so among
            // equal InitializedAt values the job added first wins.
            if (ActiveJobs.Count == 0)
                return null;

            IEnumerable<Job> filteredJobs = ActiveJobs;
            if (limitToLiveJobs)
            {
                filteredJobs = filteredJobs.Where(job => 
                    job.Status != JobStatus.Failed && 
                    job.Status != JobStatus.Cancelled);
            }

            return filteredJobs.OrderBy(job => job.InitializedAt).FirstOrDefault();
        }

        private void NotifyManagersRenderingInitialized()
        {
            // PromptManager is the only manager told that a render has started.
            PromptManager.Instance.NotifyRenderingInitialized();
        }

        /// <summary>
        /// Process hostname to ensure proper protocol prefix.
        /// Auto-adds http:// for localhost, dotted host names and IP addresses.
        /// </summary>
        /// <param name="hostname">The hostname or IP address to process</param>
        /// <returns>Processed hostname with proper protocol</returns>
        private static string ProcessHostnameForEndpoint(string hostname)
        {
            // Null, empty or whitespace-only input comes back unchanged and untrimmed, so the
            // validator sees it as given.
            if (string.IsNullOrWhiteSpace(hostname))
            {
                return hostname;
            }

            string trimmedHostname = hostname.Trim();

            // If already has protocol, return as-is
            if (trimmedHostname.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                trimmedHostname.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return trimmedHostname;
            }

            // Auto-add http:// for localhost or IP addresses
            if (string.Equals(trimmedHostname, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedHostname, "127.0.0.1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmedHostname, "::1", StringComparison.OrdinalIgnoreCase))
            {
                return $"http://{trimmedHostname}";
            }

            // Check if it looks like a dotted host name or an IP address
            if (trimmedHostname.Contains(".") || IsValidIpAddress(trimmedHostname))
            {
                return $"http://{trimmedHostname}";
            }

            // Anything else is left as-is
            return trimmedHostname;
        }

        /// <summary>
        /// Check if a string is a valid IP address (IPv4 or IPv6)
        /// </summary>
        /// <param name="ipString">String to check</param>
        /// <returns>True if valid IP address</returns>
        private static bool IsValidIpAddress(string ipString)
        {
            if (string.IsNullOrWhiteSpace(ipString))
                return false;

            // TryParse alone decides the format. The family check then keeps only IPv4 and IPv6
            // results.
            return System.Net.IPAddress.TryParse(ipString, out var ip) &&
                   (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                    ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6);
        }

        #region Cloud Usage Data Methods

        /// <summary>
        /// Gets the cloud endpoint instance if it exists in available endpoints
        /// </summary>
        /// <returns>EndpointPseudorandomCloud instance or null if not found</returns>
        public EndpointPseudorandomCloud GetCloudEndpoint()
        {
            // Finds the endpoint by type, not by ID. Returns null whenever the dictionary is
            // empty, as before a healthy refresh or without a license.
            return _availableEndpoints.Values.OfType<EndpointPseudorandomCloud>().FirstOrDefault();
        }

        /// <summary>
        /// Checks if cloud usage data is available from the cloud endpoint
        /// </summary>
        /// <returns>True if cloud endpoint exists and has valid usage data</returns>
        public bool HasCloudUsageData()
        {
            var cloudEndpoint = GetCloudEndpoint();
            // All three usage values must have values; if any one is missing, there is no usage
            // data.
            return cloudEndpoint != null && 
                   cloudEndpoint.UsageTokensUsed.HasValue && 
                   cloudEndpoint.UsageTokensAllotted.HasValue && 
                   cloudEndpoint.UsagePeriodEnd.HasValue;
        }

        public bool MonitorsCloudUsageData()
        {
            // True only for the CONSUMER edition with a cloud endpoint present. With no license
            // the edition reads as null, so the result is false.
            if(CentralManager.Instance.UserLicense?.Edition == PseudorandomLicenseEdition.CONSUMER &&
               GetCloudEndpoint() != null)
                return true;
            else
                return false;
        }
        
        #endregion
    }

}
