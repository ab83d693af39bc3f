using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Pseudorandom.Common.Util;

namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Manages variable configuration persistence for workflows
    /// </summary>
    public class WorkflowVariableConfiguration
    {
        private static readonly string ConfigFileName = "workflow_variables.json";

        /// <summary>
        /// Dictionary mapping workflow unique ID to dictionary of variable name -> value
        /// </summary>
        public Dictionary<string, Dictionary<string, object>> Workflows { get; set; } = [];

        /// <summary>
        /// Last saved timestamp
        /// </summary>
        public DateTime LastSaved { get; set; }

        /// <summary>
        /// Gets the path to the configuration file
        /// </summary>
        public static string ConfigFilePath
        {
            get
            {
                return Path.Combine(FilesysUtil.BaseAppDataFolder, ConfigFileName);
            }
        }

        /// <summary>
        /// Loads the configuration from disk
        /// </summary>
        public static WorkflowVariableConfiguration Load()
        {
            try
            {
                var content = FilesysUtil.SafeReadAllText(ConfigFilePath);
                // A missing or unreadable file yields null content, and malformed JSON throws;
                // both fall back to an empty configuration.
                if (!string.IsNullOrEmpty(content))
                {
                    // A JSON "null" document deserializes to null, hence the fallback.
                    return JsonConvert.DeserializeObject<WorkflowVariableConfiguration>(content)
                                 ?? WorkflowVariableConfiguration.CreateDefault();
                }
            }
            catch (Exception)
            {
                // If we can't load the config, start with an empty one
            }
            return WorkflowVariableConfiguration.CreateDefault();
        }

        /// <summary>
        /// Saves the configuration to disk
        /// </summary>
        public void Save()
        {
            try
            {
                // The timestamp is set before serializing so the saved file contains it.
                LastSaved = DateTime.Now;
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                FilesysUtil.SafeWriteAllText(ConfigFilePath, json);
            }
            catch (Exception)
            {
                // Don't throw on save failures, just fail silently
            }
        }

        /// <summary>
        /// Creates a default empty configuration
        /// </summary>
        public static WorkflowVariableConfiguration CreateDefault()
        {
            return new WorkflowVariableConfiguration
            {
                Workflows = []
            };
        }

        /// <summary>
        /// Gets variable dictionary for a specific workflow
        /// </summary>
        public Dictionary<string, object> GetWorkflowVariables(string workflowUniqueId)
        {
            // Returns null, not an empty dictionary, when the workflow has no stored values.
            return Workflows.TryGetValue(workflowUniqueId, out var variables) ? variables : null;
        }

        /// <summary>
        /// Updates a variable value and saves
        /// </summary>
        public void SetVariableValue(string workflowUniqueId, string variableKey, object value)
        {
            if (!Workflows.ContainsKey(workflowUniqueId))
            {
                Workflows[workflowUniqueId] = new Dictionary<string, object>();
            }
            Workflows[workflowUniqueId][variableKey] = value;
        }

        /// <summary>
        /// Removes a variable from the config (used when resetting to default)
        /// </summary>
        public void RemoveVariableValue(string workflowUniqueId, string variableKey)
        {
            if (Workflows.TryGetValue(workflowUniqueId, out var variables))
            {
                variables.Remove(variableKey);
                // If no variables left for this workflow, remove the workflow entry
                if (variables.Count == 0)
                {
                    Workflows.Remove(workflowUniqueId);
                }
            }
        }

        /// <summary>
        /// Clears all variables for a workflow
        /// </summary>
        public void ClearWorkflowVariables(string workflowUniqueId)
        {
            Workflows.Remove(workflowUniqueId);
        }
    }
}
