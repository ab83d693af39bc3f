using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pseudorandom.Common;
using SkiaSharp;

namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Represents a single ComfyUI workflow with metadata and variable-binding system.
    /// WorkflowScheme handles Library-level Manifest information and constructs Workflow instances.
    /// </summary>
    public class Workflow : BaseManaged
    {
        public static int MinimumThumbnailDimension = 256;

        internal string _libraryId;
        internal string _fileId;
        internal string _type;
        internal JObject _comfyUIGraph;
        internal string _name;
        internal string _description;
        internal WorkflowAttribution _attribution;
        internal SKBitmap _thumbnail;
        internal int? _rankOrder;
        internal Dictionary<string, bool> _globalGuidanceCapabilities = new Dictionary<string, bool>();
        internal Dictionary<string, bool> _regionalGuidanceCapabilities = new Dictionary<string, bool>();
        internal Dictionary<string, bool> _spatialGuidanceCapabilities = new Dictionary<string, bool>();
        internal List<EndpointRequirement> _endpointRequirements = new List<EndpointRequirement>();
        internal List<WorkflowSchemeVariable> _variableDefinitions = new List<WorkflowSchemeVariable>();
        internal Dictionary<string, WorkflowVariable> _variableValues = new Dictionary<string, WorkflowVariable>();

        public string Name => _name;
        public string Description => _description;
        public WorkflowAttribution Attribution => _attribution;
        /// <summary>
        /// Combines library and file id; unique only if file ids are unique within a library.
        /// </summary>
        public string UniqueId => _libraryId + "." + _fileId;
        public string FileId => _fileId;
        public SKBitmap Thumbnail => _thumbnail;
        public int? RankOrder => _rankOrder;

        /// <summary>
        /// Builds a fresh dictionary on each read, grouping requirement names by category in list
        /// order.
        /// </summary>
        internal Dictionary<string, List<string>> Requirements
        {
            get
            {
                var dictionary = new Dictionary<string, List<string>>();
                foreach (var requirement in _endpointRequirements)
                {
                    if (!dictionary.ContainsKey(requirement.Category))
                    {
                        dictionary[requirement.Category] = new List<string>();
                    }
                    dictionary[requirement.Category].Add(requirement.Requirement);
                }
                return dictionary;
            }
        }

        /// <summary>
        /// A capability is on only when its key exists and is true; a missing key means
        /// unsupported.
        /// </summary>
        public bool SupportsGlobalSceneText =>
            _globalGuidanceCapabilities.TryGetValue("txt_scene", out var supportsGlobalSceneText) &&
            supportsGlobalSceneText;
        public bool SupportsGlobalStyleText =>
            _globalGuidanceCapabilities.TryGetValue("txt_style", out var supportsGlobalStyleText) &&
            supportsGlobalStyleText;
        public bool SupportsGlobalNegativeText =>
            _globalGuidanceCapabilities.TryGetValue("txt_negative", out var supportsGlobalNegativeText) &&
            supportsGlobalNegativeText;
        public bool SupportsGlobalStyleImage =>
            _globalGuidanceCapabilities.TryGetValue("img_style", out var supportsGlobalStyleImage) &&
            supportsGlobalStyleImage;
        public bool SupportsRegionalText =>
            _regionalGuidanceCapabilities.TryGetValue("text", out var supportsRegionalText) &&
            supportsRegionalText;
        public bool SupportsRegionalImage =>
            _regionalGuidanceCapabilities.TryGetValue("image", out var supportsRegionalImage) &&
            supportsRegionalImage;
        public bool SupportsSpatialDepth =>
            _spatialGuidanceCapabilities.TryGetValue("depth", out var supportsSpatialDepth) &&
            supportsSpatialDepth;
        public bool SupportsSpatialEdge =>
            _spatialGuidanceCapabilities.TryGetValue("edge", out var supportsSpatialEdge) &&
            supportsSpatialEdge;

        /// <summary>
        /// Returns the count of all binding keys in the workflow.
        /// </summary>
        public int GetVariableCount()
        {
            return _variableValues.Count;
        }

        /// <summary>
        /// Returns a list of all binding keys (strings) available in the workflow.
        /// </summary>
        public List<string> GetVariableBindingStrings()
        {
            return _variableValues.Keys.ToList();
        }

        /// <summary>
        /// Returns all Variable instances in the workflow.
        /// </summary>
        public List<WorkflowVariable> GetAllVariables()
        {
            return _variableValues.Values.ToList();
        }

        /// <summary>
        /// Returns all basic (non-advanced) Variables, strictly in the order as listed in the WorkflowScheme.
        /// </summary>
        public List<WorkflowVariable> GetBasicVariables()
        {
            // Order follows the dictionary's enumeration order, which matches scheme order only
            // while entries are added and never removed.
            return _variableValues.Values.Where(v => v.IsBasic).ToList();
        }

        /// <summary>
        /// Returns all advanced Variables, strictly in the order as listed in the WorkflowScheme.
        /// </summary>
        public List<WorkflowVariable> GetAdvancedVariables()
        {
            return _variableValues.Values.Where(v => !v.IsBasic).ToList();
        }

        /// <summary>
        /// Returns the Variable associated with a specific binding key.
        /// </summary>
        public WorkflowVariable GetVariable(string variableKey)
        {
            if (string.IsNullOrEmpty(variableKey) || _variableValues == null)
            {
                return null;
            }

            return _variableValues.TryGetValue(variableKey, out var value) ? value : null;
        }

        /// <summary>
        /// Sets the value of a variable, ensuring it updates the bound ComfyUI workflow node.
        /// </summary>
        public void SetVariableValue<T>(string variableKey, T value)
        {
            if (string.IsNullOrEmpty(variableKey) || _variableValues == null)
            {
                return;
            }

            // Unknown keys are ignored without error.
            if (_variableValues.TryGetValue(variableKey, out var variable))
            {
                variable.SetValue(value);
            }
        }

        /// <summary>
        /// Resets all variables in the workflow to their default values.
        /// </summary>
        public void ResetAllVariablesToDefaults()
        {
            if(_variableValues == null)
            {
                return;
            }

            foreach (var variable in _variableValues.Values)
            {
                variable?.ResetToDefaultValue();
            }
        }

        internal static string TempPathKey = "__PSEUDORANDOM_TEMP_PATH__";
        internal static string SeedKey = "__PSEUDORANDOM_SEED__";

        /// <summary>
        /// Generates a JSON string representation of the workflow with all bound variables and temporary path replaced.
        /// </summary>
        public string ToComfyWorkflowJsonString(string tempPathValue, int seed)
        {
            // Make a deep clone of the graph so replacements don't affect the original
            var workflow = _comfyUIGraph.DeepClone() as JObject;

            // The value replaces a JSON string token as is; the serializer escapes backslashes,
            // e.g. C:\tmp, on output.
            // Reserved tokens go in first; a variable bound to the same token text would find
            // nothing left to replace.
            ReplaceTokensInWorkflow(workflow, TempPathKey, tempPathValue);
            ReplaceTokensInWorkflow(workflow, SeedKey, seed.ToString());

            foreach (var stringVariablePair in _variableValues)
            {
                var bindToken = stringVariablePair.Value.BindsTo;
                // Every value, numbers and booleans included, replaces the token as a JSON string,
                // never as a number or bool.
                var valueString = GetVariableValueString(stringVariablePair.Value);
                ReplaceTokensInWorkflow(workflow, bindToken, valueString);
            }

            // Convert the modified workflow back to a JSON string
            return workflow.ToString(Formatting.None);
        }

        private string GetVariableValueString(WorkflowVariable variable)
        {
            switch (variable.Type)
            {
                case VariableType.Int:
                    return variable.IntValue.ToString();
                case VariableType.Float:
                    // Invariant culture keeps "." as the decimal separator, e.g. 0.75, never
                    // "0,75".
                    return variable.FloatValue.ToString(CultureInfo.InvariantCulture);
                case VariableType.String:
                    return variable.StringValue;
                case VariableType.Bool:
                    // bool.ToString gives "True"/"False"; lowercasing yields "true"/"false".
                    return variable.BoolValue.ToString().ToLower();
                default:
                    throw new InvalidOperationException("Unknown VariableType");
            }
        }

        /// <summary>
        /// Goes through JSON string values in the workflow and replaces exact matches with their replacement.
        /// </summary>
        private void ReplaceTokensInWorkflow(JObject workflow, string token, string replacement)
        {
            // Only string values whose whole text equals the token are replaced; a token embedded
            // in a longer string is left untouched.
            var stringTokens = workflow.SelectTokens("$..*") // select all nested items
                .Where(t => t.Type == JTokenType.String && t.ToString() == token)
                .ToList();

            // Replace exact matches with the replacement value
            foreach (var stringToken in stringTokens)
            {
                stringToken.Replace(replacement);
            }
        }
    }

    /// <summary>
    /// Represents attribution information for a workflow.
    /// </summary>
    public class WorkflowAttribution
    {
        public string Author { get; set; }

        public string AuthorUrl { get; set; }

        public string License { get; set; }
    }
}
