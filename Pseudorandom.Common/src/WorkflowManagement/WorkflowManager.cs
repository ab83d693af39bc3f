using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Rhino;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using System.Threading.Tasks;

namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Holds the workflows of the current library, keyed by UniqueId, and the id of the selected
    /// one. Construction and activation are split across the startup phases, so _log and
    /// _variableConfig are null until InitializeService has run.
    /// </summary>
    public class WorkflowManager : BaseManagerSingleton<WorkflowManager>, IStartupService
    {
        //Workflow collection, key is unique id
        private Dictionary<string, Workflow> _workflows = new Dictionary<string, Workflow>();
        /// <summary>
        /// Loaded once in InitializeService; ApplySavedVariablesToWorkflow and the save/remove
        /// methods dereference it, so workflows must not be loaded before that call.
        /// </summary>
        private WorkflowVariableConfiguration _variableConfig;


        /// <summary>
        /// Returns a fresh copy on every read, so callers cannot change the dictionary through it,
        /// and each access allocates a new list.
        /// </summary>
        public List<Workflow> Workflows => _workflows.Values.ToList();
        /// <summary>
        /// Only the id is stored, not the Workflow, so replacing _workflows makes CurrentWorkflow
        /// resolve to null instead of to a stale object.
        /// </summary>
        private string _currentWorkflowId = null;
        
        private ILogger _log;

        public Workflow CurrentWorkflow
        {
            get
            {
                // An id that is no longer in the collection (after a reload or library switch)
                // reads as null rather than throwing.
                if (string.IsNullOrEmpty(_currentWorkflowId) || !_workflows.TryGetValue(_currentWorkflowId, out var workflow))
                    return null;
                return workflow;
            }
            private set
            {
                var newId = value?.UniqueId;
                // Setting the same id again raises nothing and saves nothing; null to null is also
                // a no-op.
                if (_currentWorkflowId != newId)
                {
                    _currentWorkflowId = newId;
                    OnPropertyChanged(nameof(CurrentWorkflow));

                    // Save current workflow selection to library (only if LibraryManager is initialized)
                    if (LibraryManager.IsInitialized)
                    {
                        // Every change is written to the library, including clearing to null, so a
                        // reload that clears the selection also erases the saved choice.
                        LibraryManager.Instance.SaveCurrentWorkflow(_currentWorkflowId);
                    }

                    if (!string.IsNullOrEmpty(_currentWorkflowId))
                        _log.LogTrace($"CurrentWorkflow changed to {CurrentWorkflow?.Name}");
                    else
                        _log.LogTrace($"CurrentWorkflow changed to null");
                }
            }
        }


        /// <summary>
        /// Names of Workflows, in the same order.
        /// </summary>
        public List<string> AvailableWorkflowNames => _workflows.Values.Select(w => w.Name).ToList();

        /// <summary>
        /// Name of CurrentWorkflow, or null. Setting the name of a loaded workflow selects it through
        /// SetCurrentWorkflow; other names are ignored.
        /// </summary>
        public string CurrentWorkflowName
        {
            get => CurrentWorkflow?.Name;
            set
            {
                var workflow = _workflows.Values.FirstOrDefault(w => w.Name == value);
                if (workflow != null) SetCurrentWorkflow(workflow.UniqueId);
            }
        }

        public static void Initialize()
        {
            BaseManagerSingleton<WorkflowManager>.Initialize(new WorkflowManager());
        }

        //Singleton constructor, only creates the data structure
        //Keep minimal: no logging, no dependency checking, no file reading
        private WorkflowManager()
        {
            _workflows = new Dictionary<string, Workflow>();
        }
        public StartupPhase Phase => StartupPhase.CoreServices;

        /// <summary>
        /// Runs before ActivateService; it creates the logger that every later method uses.
        /// </summary>
        public void InitializeService()
        {
            _log = CentralManager.Instance.loggerFactory.CreateLogger<WorkflowManager>();

            // Load workflow variable configuration
            _variableConfig = WorkflowVariableConfiguration.Load();

            _log.LogDebug("WorkflowManager initialization completed");
        }

        /// <summary>
        /// Loads the current library first, then starts one background refresh per library with no
        /// workflows. Restore is deferred to those refreshes when any is pending, so it does not
        /// run against an empty collection.
        /// </summary>
        public void ActivateService()
        {
            try
            {
                // LibraryManager should be guaranteed to be initialized at this point
                if (!LibraryManager.IsInitialized)
                {
                    _log.LogWarning("LibraryManager not initialized - WorkflowManager activation limited");
                    return;
                }

                var libraryManager = LibraryManager.Instance;
                
                // First, try loading from current library (might be empty initially)
                LoadWorkflowsFromCurrentLibrary();

                // Check if any libraries need content (first-time repository download/copy)
                bool needsToWaitForLibraries = false;
                // Empty libraries other than the current one are refreshed too; each successful
                // refresh reloads the current library and restores again, so restore may run
                // several times.
                foreach (var library in libraryManager.Libraries)
                {
                    if (library.WorkflowJsons.Count == 0)
                    {
                        _log.LogDebug($"Library '{library.DisplayName}' is empty, attempting refresh");
                        // This library was just initialized and might need content
                        Task.Run(async () =>
                        {
                            if (await libraryManager.RefreshLibraryAsync(library.Id, forceDownload: false))
                            {
                                LoadWorkflowsFromCurrentLibrary();
                                RestoreSavedCurrentWorkflow();
                            }
                        });
                        needsToWaitForLibraries = true;
                    }
                }

                // Only try immediate restore if no async operations are pending
                if (!needsToWaitForLibraries)
                {
                    // With no refresh pending, the saved selection is restored right away.
                    RestoreSavedCurrentWorkflow();
                }

                _log.LogDebug("WorkflowManager activation completed");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error during WorkflowManager activation");
            }
        }

        public void ShutdownService()
        {
        }

        /// <summary>
        /// Sets the current workflow based on the provided workflowUniqueId, and notifies the RhinoUI.
        /// </summary>
        /// <param name="workflowUniqueId">ObjectUniqueId of the workflow.</param>
        public void SetCurrentWorkflow(string workflowUniqueId)
        {
            // Timing covers only the path where the id is found; the other branches never read
            // propertyStart.
            DateTime propertyStart = DateTime.Now;

            // A null or empty id clears the selection. An unknown id leaves the selection
            // unchanged and only logs.
            if (string.IsNullOrEmpty(workflowUniqueId))
            {
                CurrentWorkflow = null;
            }
            else if (_workflows.TryGetValue(workflowUniqueId, out var selectedWorkflow))
            {
                // Log workflow library information
                if (LibraryManager.IsInitialized)
                {
                    var libraryManager = LibraryManager.Instance;
                    var currentLibrary = libraryManager.CurrentLibrary;
                    
                    if (currentLibrary != null)
                    {
                        // Extract library ID from workflow unique ID (format: "libraryId.fileId")
                        var parts = selectedWorkflow.UniqueId.Split('.');
                        // Split always returns at least one element, so this always holds; an id
                        // without a '.' yields the whole id as its library part.
                        if (parts.Length >= 1)
                        {
                            var workflowLibraryId = parts[0];
                            // A workflow from another library is still selected; the mismatch is
                            // only logged.
                            if (!string.Equals(workflowLibraryId, libraryManager.CurrentLibraryId, StringComparison.OrdinalIgnoreCase))
                            {
                                _log.LogWarning(
                                    "Workflow {WorkflowName} belongs to library '{WorkflowLibrary}' but current library is '{CurrentLibrary}'. Workflow may be stale.", 
                                    selectedWorkflow.Name, workflowLibraryId, libraryManager.CurrentLibraryId);
                            }

                        }
                    }
                }
                
                CurrentWorkflow = selectedWorkflow;
                
                var propertyTime = DateTime.Now - propertyStart;

                _log.LogTrace("SetCurrentWorkflow: property change {PropertyChangeMs}ms",
                    propertyTime.TotalMilliseconds);
            }
            else
            {
                _log.LogWarning("Workflow with UniqueId {WorkflowUniqueId} not found in current workflow collection",
                    workflowUniqueId);
            }
        }

        /// <summary>
        /// Makes the workflow of a render result (with the variable values it was rendered with) the
        /// current one, in place of the loaded workflow with the same UniqueId, and its seed the
        /// PromptManager's seed. The result's metadata must be loaded.
        /// </summary>
        public void LoadWorkflowAndSeedFromRenderResult(RenderResult rr)
        {
            _workflows[rr.Workflow.UniqueId] = rr.Workflow;
            // Cleared first so the selection always raises CurrentWorkflow, also for the same id.
            _currentWorkflowId = null;
            SetCurrentWorkflow(rr.Workflow.UniqueId);
            PromptManager.Instance.Seed = rr.Seed;
        }

        /// <summary>
        /// Clears the currently selected workflow.
        /// </summary>
        public void ClearCurrentWorkflow()
        {
            CurrentWorkflow = null;
        }


        /// <summary>
        /// Resets the variables of current workflow to their default values.
        /// </summary>
        public void ResetCurrentWorkflowVariablesToDefaults()
        {
            if (CurrentWorkflow == null)
            {
                _log.LogWarning("Cannot reset variables: no workflow is currently selected.");
                return;
            }

            try
            {
                int variableCount = CurrentWorkflow.GetVariableCount();
                CurrentWorkflow.ResetAllVariablesToDefaults();
                _log.LogDebug(
                    $"Reset {variableCount} variables to default values for workflow '{CurrentWorkflow.Name}'.");
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error resetting workflow variables to defaults.");
            }
        }


        /// <summary>
        /// Loads workflows from a collection of JSON strings with file IDs (used by new file-based system).
        /// </summary>
        /// <param name="workflowJsons">Collection of (workflowJson, libraryId, fileId) entries.</param>
        public void LoadWorkflowsFromJsons(List<(string, string, string)> workflowJsons)
        {
            try
            {
                // Clear existing workflows. The reloaded ones are collected in a dictionary of this
                // call's own and swapped in whole, so a concurrent reload or a reader never meets
                // a dictionary that is being written.
                _workflows = new Dictionary<string, Workflow>();
                var workflows = new Dictionary<string, Workflow>();
                OnPropertyChanged(nameof(Workflows));

                int loadedCount = 0;
                var currentLibrary = "unknown library";
                
                // Get current library name for logging
                if (LibraryManager.IsInitialized && LibraryManager.Instance.CurrentLibrary != null)
                {
                    currentLibrary = LibraryManager.Instance.CurrentLibrary.DisplayName;
                }

                foreach (var (workflowJson, libraryId, fileId) in workflowJsons)
                {
                    try
                    {
                        // Create Workflow with file IDs for multi-library tracking
                        var workflow = WorkflowSerializer.Deserialize(
                            workflowJson, 
                            _log,
                            libraryId,
                            fileId,
                            VariableStateMode.LoadState);
                        
                        // A duplicate UniqueId overwrites the earlier entry, but loadedCount still
                        // counts both.
                        workflows[workflow.UniqueId] = workflow;
                        // Saved user values are applied after each workflow is stored. A failure
                        // here skips only this workflow, although it is already in the dictionary.
                        ApplySavedVariablesToWorkflow(workflow);
                        loadedCount++;
                    }
                    catch (Exception ex)
                    {
                        _log.LogError(ex, "A workflow could not be loaded from library. LibraryId: {LibraryId}, FileId: {FileId}", libraryId, fileId);
                    }
                }

                _log.LogDebug($"{loadedCount} workflows loaded from '{currentLibrary}'.");
                _workflows = workflows;
                // The selection stays on the reloaded workflow with its id. Without one, it is
                // cleared, and the setter saves that to the library.
                if (CurrentWorkflow == null)
                {
                    CurrentWorkflow = null;
                }
                else
                {
                    OnPropertyChanged(nameof(CurrentWorkflow));
                }
                OnPropertyChanged(nameof(Workflows));
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error loading workflows from JSON strings");
                // On failure the collection is emptied rather than left partly filled.
                _workflows = new Dictionary<string, Workflow>();
                CurrentWorkflow = null;
                OnPropertyChanged(nameof(Workflows));
            }
        }

        /// <summary>
        /// Loads workflows directly from the current library.
        /// </summary>
        public void LoadWorkflowsFromCurrentLibrary()
        {
            if (LibraryManager.IsInitialized)
            {
                var workflowData = LibraryManager.Instance.GetCurrentLibraryWorkflowJsons();
                LoadWorkflowsFromJsons(workflowData);
            }
            else
            {
                _log.LogWarning("LibraryManager not initialized, cannot load workflows");
                _workflows = new Dictionary<string, Workflow>();
                CurrentWorkflow = null;
                OnPropertyChanged(nameof(Workflows));
            }
        }

        /// <summary>
        /// Loads a workflow from a JSON file, adds it to the available workflows and makes it the
        /// current one. Failures come back as (false, null).
        /// </summary>
        public (bool Success, Workflow? Workflow) LoadWorkflowSchemeFromJSONFile(string jsonFilePath)
        {
            try
            {
                var workflow = WorkflowSerializer.Deserialize(File.ReadAllText(jsonFilePath), _log, "file", Path.GetFileNameWithoutExtension(jsonFilePath), VariableStateMode.LoadState);
                _workflows[workflow.UniqueId] = workflow;
                OnPropertyChanged(nameof(Workflows));
                SetCurrentWorkflow(workflow.UniqueId);
                return (true, workflow);
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Workflow could not be loaded from file: {jsonFilePath}", jsonFilePath);
                return (false, null);
            }
        }

        /// <summary>
        /// Deferred workflow restoration - called after all systems are initialized
        /// to avoid concurrency issues during Rhino startup.
        /// </summary>
        public void DeferredRestoreCurrentWorkflow()
        {
            try
            {
                // Without loaded workflows a restore could only clear the saved id, so it is
                // skipped.
                if (_workflows.Count > 0)
                {
                    _log.LogDebug("Performing deferred workflow restoration after system initialization");
                    RestoreSavedCurrentWorkflow();
                }
                else
                {
                    _log.LogDebug("Skipping deferred workflow restoration - no workflows loaded");
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error during deferred workflow restoration");
            }
        }

        /// <summary>
        /// Restores the saved current workflow from library configuration.
        /// </summary>
        private void RestoreSavedCurrentWorkflow()
        {
            try
            {
                if (!LibraryManager.IsInitialized)
                    return;

                var savedWorkflowId = LibraryManager.Instance.GetSavedCurrentWorkflowId();
                if (string.IsNullOrEmpty(savedWorkflowId))
                    return;

                // Parse library ID from workflow unique ID using split pattern
                var parts = savedWorkflowId.Split('.');
                // Needs at least "libraryId.fileId"; the library part is everything before the
                // first '.'.
                if (parts.Length < 2)
                {
                    _log.LogWarning("Malformed workflow ID format: '{SavedWorkflowId}', expected 'libraryId.fileId'", savedWorkflowId);
                    return;
                }

                var workflowLibraryId = parts[0];
                var currentLibraryId = LibraryManager.Instance.CurrentLibraryId;
                
                // Check if we need to switch libraries first
                if (workflowLibraryId != currentLibraryId)
                {
                    _log.LogInformation("Saved workflow belongs to library '{WorkflowLibraryId}', switching from '{CurrentLibraryId}'", 
                        workflowLibraryId, currentLibraryId);
                    
                    // Switch to the correct library and reload workflows
                    if (!LibraryManager.Instance.SwitchToLibraryAndReloadWorkflows(workflowLibraryId))
                    {
                        _log.LogWarning("Failed to switch to library '{WorkflowLibraryId}', clearing workflow selection", workflowLibraryId);
                        // A library that cannot be switched to drops the saved selection, so the
                        // next start does not retry it.
                        LibraryManager.Instance.SaveCurrentWorkflow(null);
                        return;
                    }
                }

                // Now try to find the workflow (should be available after potential library switch)
                if (_workflows.ContainsKey(savedWorkflowId))
                {
                    var workflow = _workflows[savedWorkflowId];
                    // The field is set directly, not through the CurrentWorkflow setter, so the id
                    // just read is not saved back to the library.
                    _currentWorkflowId = savedWorkflowId;
                    OnPropertyChanged(nameof(CurrentWorkflow));
                    _log.LogDebug("Restored workflow: {Name} ({Id})", workflow.Name, savedWorkflowId);
                }
                else
                {
                    _log.LogWarning("Workflow '{SavedWorkflowId}' not found even after switching to correct library", savedWorkflowId);
                    // Clear the invalid workflow reference
                    LibraryManager.Instance.SaveCurrentWorkflow(null);
                }
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Error restoring saved current workflow");
            }
        }



        /// <summary>
        /// Applies saved variable values to a workflow.
        /// </summary>
        private void ApplySavedVariablesToWorkflow(Workflow workflow)
        {
            // Values are looked up by UniqueId, so they only follow a workflow while its library
            // and file ids stay the same.
            var savedVariables = _variableConfig.GetWorkflowVariables(workflow.UniqueId);
            if (savedVariables == null || savedVariables.Count == 0)
                return;

            foreach (var savedVar in savedVariables)
            {
                var variableName = savedVar.Key;
                var savedValue = savedVar.Value;

                var variable = workflow.GetVariable(variableName);
                if (variable == null)
                {
                    _log.LogWarning("Saved variable '{VariableName}' not found in workflow '{WorkflowName}', ignoring", 
                        variableName, workflow.Name);
                    continue;
                }

                try
                {
                    // Apply the saved value based on variable type
                    switch (variable.Type)
                    {
                        // Stored values are converted to the variable's current type. Other types
                        // are skipped silently, and a failed conversion keeps the loaded value.
                        case VariableType.Int:
                            variable.SetValueFromConfig(Convert.ToInt32(savedValue));
                            break;
                        case VariableType.Float:
                            variable.SetValueFromConfig(Convert.ToSingle(savedValue));
                            break;
                        case VariableType.String:
                            variable.SetValueFromConfig(Convert.ToString(savedValue));
                            break;
                        case VariableType.Bool:
                            variable.SetValueFromConfig(Convert.ToBoolean(savedValue));
                            break;
                    }
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "Type mismatch for variable '{VariableName}' in workflow '{WorkflowName}', using default", 
                        variableName, workflow.Name);
                }
            }
        }

        /// <summary>
        /// Saves a variable value to the configuration file for persistence across sessions.
        /// </summary>
        public void SaveVariableValue(string workflowId, string variableKey, object value)
        {
            try
            {
                // The whole configuration is saved on every single change.
                _variableConfig.SetVariableValue(workflowId, variableKey, value);
                _variableConfig.Save();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to save variable value");
            }
        }

        /// <summary>
        /// Removes a single variable value from persistent storage.
        /// </summary>
        public void RemoveVariableValue(string workflowId, string variableKey)
        {
            try
            {
                _variableConfig.RemoveVariableValue(workflowId, variableKey);
                _variableConfig.Save();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to remove variable value");
            }
        }

        /// <summary>
        /// Clears all saved variable values for the current workflow.
        /// </summary>
        public void ClearCurrentWorkflowSavedVariables()
        {
            if (CurrentWorkflow == null)
                return;

            try
            {
                // Clears the stored values first, then resets the live ones; if the save throws,
                // the reset does not run.
                _variableConfig.ClearWorkflowVariables(CurrentWorkflow.UniqueId);
                _variableConfig.Save();
                
                // Also reset all variables to their defaults
                CurrentWorkflow.ResetAllVariablesToDefaults();
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to clear workflow variables");
            }
        }

    }
}
