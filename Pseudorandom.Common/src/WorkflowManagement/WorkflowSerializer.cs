/*
 * Converts workflow JSON to and from Workflow objects through Newtonsoft JObject trees.
 * Deserialize parses the text and checks the schema version. It then fills the Workflow's
 * underscore fields in this order: metadata and attribution, ids, an optional thumbnail,
 * capability maps, endpoint requirements with provenance, variable definitions and the embedded
 * graph. Last it builds the live variable values keyed by binds_to, which needs the finished
 * definitions list. Serialize reads the same fields back out under the same JSON keys and can add
 * each variable's current value. The private helpers keep no state and only validate, clean or
 * reshape what the two public methods pass them.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.Util;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Provides serialization and deserialization methods for Workflow objects.
    /// </summary>
    public class WorkflowSerializer
    {
        /// <summary>
        /// Deserializes a JSON string into a Workflow object.
        /// </summary>
        /// <param name="jsonString">The JSON string to deserialize.</param>
        /// <param name="logger">Optional logger for debug information.</param>
        /// <param name="libraryId">Optional library ID to associate with the workflow. If provided, it takes precedence over JSON value.</param>
        /// <param name="fileId">Optional file ID to associate with the workflow. If provided, it takes precedence over JSON value.</param>
        /// <param name="mode">Optional mode indicating whether to load state in variables.</param>
        /// <returns>A deserialized Workflow object.</returns>
        /// <exception cref="ArgumentException">Thrown when required fields are missing or invalid.</exception>
        /// <exception cref="Exception">Thrown when the workflow schema version is incompatible or required data is missing.</exception>
        public static Workflow Deserialize(string jsonString, ILogger logger = null, string libraryId = null, string fileId = null, VariableStateMode mode = VariableStateMode.LoadState)
        {
            // Null and empty input are both rejected here. Malformed text makes JObject.Parse
            // throw its own reader exception, which is not wrapped, and so does text whose root is
            // not a JSON object.
            if (string.IsNullOrEmpty(jsonString))
                throw new ArgumentException("JSON content cannot be null or empty", nameof(jsonString));

            logger?.LogTrace($"Starting workflow deserialization. Mode: {mode}, " +
                $"libraryId: {libraryId ?? "none"}, fileId: {fileId ?? "none"}, mode: {mode}");

            // Fields are filled one at a time. Any throw below abandons this instance, so a caller
            // never receives a half-filled Workflow.
            var workflow = new Workflow();

            JObject jsonDocument = JObject.Parse(jsonString);
            // A missing key throws the message here, and a non-numeric value throws from ToObject.
            // The comparison is a float comparison, so only versions lower than
            // WorkflowSchemaVersion.Version are rejected and equal or higher versions load.
            float schemaVersion = (jsonDocument["pseudorandom_workflow_schema_version"])?.ToObject<float>() ??
                throw new Exception("The workflow schema does not include a 'pseudorandom_workflow_schema_version'.");
            if (schemaVersion < WorkflowSchemaVersion.Version)
                throw new Exception(
                    $"This workflow was created for an earlier version of this software (v{schemaVersion}). Schema v0.3 is required. Please update the workflow.");

            // An explicit JSON null is a JValue rather than a C# null, so ToString returns an
            // empty string and no exception is thrown. Only an absent key triggers these throws,
            // and the same holds for name and description.
            workflow._type = (jsonDocument["type"])?.ToString() ??
                            throw new Exception("The workflow schema does not define its 'type' field.");
            workflow._name = (jsonDocument["name"])?.ToString() ??
                            throw new Exception("The workflow schema does not define its 'name' field.");
            // Enforce description as required and truncate to 512 chars
            string description = (jsonDocument["description"])?.ToString() ??
                throw new Exception("The workflow schema does not define a 'description' field.");
            // Only text longer than 512 characters is cut. For example, a 600-character
            // description keeps its first 512 characters and logs a warning. The name is already
            // set, so the warning can include it.
            if (!string.IsNullOrEmpty(description) && description.Length > 512)
            {
                description = description.Substring(0, 512);
                logger?.LogWarning("Workflow description truncated to 512 characters for workflow '{Name}'", workflow._name ?? "Unknown");
            }
            workflow._description = description;

            // Attribution is required in schema v0.3
            var attributionToken = jsonDocument["attribution"];
            // Only absence is caught here. If attribution holds a plain string or number, indexing
            // it for author throws from Newtonsoft rather than with this message.
            if (attributionToken == null)
                throw new Exception("The workflow schema does not define an 'attribution' field (required in schema v0.3).");
            // author is mandatory. author_url and license stay null when absent, and Serialize
            // later leaves them out.
            workflow._attribution = new WorkflowAttribution
            {
                Author = (attributionToken["author"])?.ToString() ??
                         throw new Exception("The workflow schema 'attribution' object does not define a required 'author' field."),
                AuthorUrl = (attributionToken["author_url"])?.ToString(),
                License = (attributionToken["license"])?.ToString()
            };

            // The arguments override the JSON only when both are non-empty. If only libraryId is
            // passed, both ids come from the JSON and the lone argument is ignored.
            if (!string.IsNullOrEmpty(libraryId) && !string.IsNullOrEmpty(fileId))
            {
                workflow._libraryId = libraryId;
                workflow._fileId = fileId;
            }
            else
            {
                try
                {
                    // Absent keys give null ids without error. The catch turns any failure during
                    // this extraction into an ArgumentException after logging.
                    workflow._libraryId = jsonDocument["libraryId"]?.ToString();
                    workflow._fileId = jsonDocument["fileId"]?.ToString();
                }
                catch (Exception)
                {
                    logger?.LogError("Failed to extract libraryId and fileId from JSON.");
                    throw new ArgumentException("Failed to extract libraryId or fileId from JSON.");
                }
            }

            // The thumbnail is optional. Every failure path below leaves it null rather than
            // failing the whole load.
            string embeddedThumbnailBase64 = jsonDocument["thumbnail"]?.ToString();
            if (!string.IsNullOrEmpty(embeddedThumbnailBase64))
            {
                try
                {
                    // CleanBase64String removes a data-URI prefix first, so both bare base64 and
                    // "data:...;base64," forms decode.
                    var originalThumbnail = Util.ImageUtil.Base64ToBitmap(CleanBase64String(embeddedThumbnailBase64));
                    if (originalThumbnail != null)
                    {
                        // Apply minimum dimension filter
                        int minDimension = Math.Min(originalThumbnail.Width, originalThumbnail.Height);
                        // The smaller side decides. For example, a 600x200 image has a minimum of
                        // 200 and is dropped if that is below Workflow.MinimumThumbnailDimension,
                        // even though its width is large.
                        if (minDimension < Workflow.MinimumThumbnailDimension)
                        {
                            logger?.LogWarning(
                                "Thumbnail too small ({Width}x{Height}), minimum dimension must be at least {MinimumThumbnailDimension}px. Skipping thumbnail for workflow '{WorkflowName}'.",
                                originalThumbnail.Width,
                                originalThumbnail.Height,
                                Workflow.MinimumThumbnailDimension,
                                workflow._name ?? "Unknown"
                            );
                            // The rejected bitmap is released here because nothing else keeps a
                            // reference to it.
                            originalThumbnail.Dispose();
                            workflow._thumbnail = null;
                        }
                        else
                        {
                            // The helper receives the original still open and returns a separate
                            // result or null. The original is disposed only after processing has
                            // finished with it.
                            workflow._thumbnail = ProcessThumbnailTo512Square(originalThumbnail);
                            originalThumbnail.Dispose();
                        }
                    }
                    else
                    {
                        workflow._thumbnail = null;
                    }
                }
                catch
                {
                    // Decode or processing exceptions are swallowed without logging, and the
                    // workflow simply has no thumbnail.
                    workflow._thumbnail = null;
                }
            }
            else
            {
                workflow._thumbnail = null;
            }

            // rank_order is optional. Absent or JSON null leaves it null.
            workflow._rankOrder = (jsonDocument["rank_order"])?.ToObject<int?>();

            // The explicit cast throws InvalidCastException if the key holds an array or scalar,
            // while an absent key yields null and skips the block. Each property value is
            // converted to bool, and indexer assignment adds or overwrites entries.
            var gCaps = (JObject)jsonDocument["global_guidance_capabilities"];
            if (gCaps != null)
            {
                foreach (var prop in gCaps)
                {
                    workflow._globalGuidanceCapabilities[prop.Key] = prop.Value.ToObject<bool>();
                }
            }

            // Same pattern as the global map: an object of name-to-bool pairs, with an absent key
            // tolerated.
            var rgCaps = (JObject)jsonDocument["regional_guidance_capabilities"];
            if (rgCaps != null)
            {
                foreach (var prop in rgCaps)
                {
                    workflow._regionalGuidanceCapabilities[prop.Key] = prop.Value.ToObject<bool>();
                }
            }

            // Same pattern again for spatial guidance. A value that cannot convert to bool throws
            // from ToObject.
            var spCaps = (JObject)jsonDocument["spatial_guidance_capabilities"];
            if (spCaps != null)
            {
                foreach (var prop in spCaps)
                {
                    workflow._spatialGuidanceCapabilities[prop.Key] = prop.Value.ToObject<bool>();
                }
            }

            // Parse endpoint requirements (list) with required provenance
            var reqArray = jsonDocument["endpoint_requirements"];
            // An absent key means the workflow has no requirements. A present key that is not an
            // array is rejected by the else branch.
            if (reqArray != null)
            {
                var arr = reqArray as JArray;
                if (arr != null)
                {
                    foreach (var rToken in arr)
                    {
                        // category and requirement are required for each entry, and a missing one
                        // aborts the whole deserialization. description and notes may be null.
                        var req = new EndpointRequirement
                        {
                            Category = (rToken["category"])?.ToString() ?? throw new ArgumentException("endpoint_requirement missing 'category'"),
                            Requirement = (rToken["requirement"])?.ToString() ?? throw new ArgumentException("endpoint_requirement missing 'requirement'"),
                            Description = (rToken["description"])?.ToString(),
                            Notes = (rToken["notes"])?.ToString()
                        };

                        // Every requirement must carry a provenance object. download_url is its
                        // only mandatory field.
                        var provToken = rToken["provenance"];
                        if (provToken == null)
                        {
                            throw new ArgumentException("endpoint_requirement missing required 'provenance' object");
                        }
                        
                        // Required fields
                        var prov = new EndpointRequirementProvenance
                        {
                            DownloadUrl = (provToken["download_url"])?.ToString() ?? throw new ArgumentException("provenance missing required 'download_url'"),
                            Attribution = (provToken["attribution"])?.ToString(),
                            AttributionUrl = (provToken["attribution_url"])?.ToString(),
                            License = (provToken["license"])?.ToString()
                        };

                        // Optional data provenance notes
                        string dataProvenanceNotes = (provToken["data_provenance_notes"])?.ToString();
                        // Applies the same 512-character cap as the description, logging the
                        // category and requirement so the entry can be found.
                        if (!string.IsNullOrEmpty(dataProvenanceNotes) && dataProvenanceNotes.Length > 512)
                        {
                            dataProvenanceNotes = dataProvenanceNotes.Substring(0, 512);
                            logger?.LogWarning("data_provenance_notes truncated to 512 characters for requirement '{Category}:{Requirement}'", req.Category, req.Requirement);
                        }
                        prov.DataProvenanceNotes = dataProvenanceNotes;
                        
                        // Parse data_provenance_sources as array of URLs
                        List<string> dataProvenanceSources = null;
                        var sourcesToken = provToken["data_provenance_sources"];
                        if (sourcesToken != null && sourcesToken is JArray sourcesArray)
                        {
                            dataProvenanceSources = new List<string>();
                            foreach (var sourceToken in sourcesArray)
                            {
                                string sourceUrl = sourceToken?.ToString();
                                if (!string.IsNullOrEmpty(sourceUrl))
                                {
                                    // Validate that it's a proper URL
                                    if (IsValidUrl(sourceUrl))
                                    {
                                        dataProvenanceSources.Add(sourceUrl);
                                    }
                                    else
                                    {
                                        logger?.LogWarning(
                                            "Invalid URL in data_provenance_sources: '{InvalidUrl}'. Including anyway.",
                                            sourceUrl
                                        );
                                        dataProvenanceSources.Add(sourceUrl);
                                    }
                                }
                            }
                        }
                        // The result is null when the key is absent and an empty list when the
                        // array has no usable entries. Serialize writes neither case, so both
                        // reload as null.
                        prov.DataProvenanceSources = dataProvenanceSources;

                        // size_bytes is nullable and is written back by Serialize only when it has
                        // a value.
                        prov.SizeBytes = provToken["size_bytes"]?.ToObject<long?>();
                        prov.LastDownloadedYymmdd = (provToken["last_downloaded_yymmdd"])?.ToString();

                        req.Provenance = prov;
                        workflow._endpointRequirements.Add(req);
                    }
                }
                else
                {
                    throw new ArgumentException("endpoint_requirements must be an array in schema v0.3");
                }
            }

            // The cast throws if variables is not an array. An absent key means no variables, but
            // the graph checks below still apply.
            var varArray = (JArray)jsonDocument["variables"];
            if (varArray != null)
            {
                foreach (var varObject in varArray)
                {
                    // name is required only to identify the variable in later error messages.
                    // Uniqueness is enforced on binds_to, not on name.
                    var nameToken = (varObject["name"]);
                    if (nameToken == null)
                        throw new ArgumentNullException("The workflow schema contains a variable without a 'name' defined.");
                    string variableName = nameToken.ToString();

                    var workflowVariable = new WorkflowSchemeVariable { name = variableName };

                    if ((varObject["type"]) == null)
                        throw new ArgumentNullException($"The variable {variableName} does not define a 'type'.");
                    // Parsing ignores case, so "int", "Int" and "INT" all map to the same member.
                    // Enum.Parse also accepts numeric strings by underlying value and throws
                    // ArgumentException for unknown names.
                    workflowVariable.type = (VariableType)Enum.Parse(typeof(VariableType), (varObject["type"]).ToString(), true);

                    workflowVariable.description = (varObject["description"])?.ToString() ?? throw new ArgumentNullException($"The variable {variableName} does not define a 'description'.");
                    workflowVariable.binds_to = (varObject["binds_to"])?.ToString() ?? throw new ArgumentNullException($"The variable {variableName} does not define a 'binds_to'.");
                    // min, max and step are read as ints for every type, including Float
                    // variables, so a fractional bound in JSON must convert to int.
                    workflowVariable.min = varObject["min"]?.ToObject<int?>();
                    workflowVariable.max = varObject["max"]?.ToObject<int?>();
                    workflowVariable.step = varObject["step"]?.ToObject<int?>();
                    workflowVariable.enum_options = varObject["enum_options"]?.ToObject<Dictionary<string, string>>();
                    workflowVariable.is_basic = varObject["is_basic"]?.ToObject<bool?>();

                    // Each handled type insists on a default token. Because presence is checked
                    // first, the ?? fallbacks after ToObject are never reached.
                    switch (workflowVariable.type)
                    {
                        case VariableType.Int:
                            if (varObject["default"] == null)
                                throw new ArgumentException($"The workflow schema is missing a default value for variable '{workflowVariable.name}'.");
                            workflowVariable.defaultValue = varObject["default"]?.ToObject<int>() ?? 0;
                            break;
                        case VariableType.Float:
                            if (varObject["default"] == null)
                                throw new ArgumentException($"The workflow schema is missing a default value for variable '{workflowVariable.name}'.");
                            workflowVariable.defaultValue = varObject["default"]?.ToObject<float>() ?? 0.0f;
                            break;
                        case VariableType.String:
                            if (varObject["default"] == null)
                                throw new ArgumentException($"The workflow schema is missing a default value for variable '{workflowVariable.name}'.");
                            workflowVariable.defaultValue = varObject["default"]?.ToString() ?? "";
                            break;
                        case VariableType.Bool:
                            if (varObject["default"] == null)
                                throw new ArgumentException($"The workflow schema is missing a default value for variable '{workflowVariable.name}'.");
                            workflowVariable.defaultValue = varObject["default"]?.ToObject<bool>() ?? false;
                            break;
                    }

                    // Enum keys are validated before the default is checked against them. A key of
                    // the wrong type therefore reports as a type mismatch instead of as a missing
                    // default.
                    ValidateEnumOptions(workflowVariable, logger);
                    ValidateAndFixDefaultValue(workflowVariable, logger);

                    // binds_to is the key of _variableValues and the lookup key for stored state,
                    // so it must be unique. Without this check, Dictionary.Add below would throw,
                    // and the FirstOrDefault lookup could pick the wrong entry.
                    if (workflow._variableDefinitions.Any(v => v.binds_to == workflowVariable.binds_to))
                        throw new ArgumentException($"Duplicate variable binds_to tokens found: {workflowVariable.binds_to}");

                    workflow._variableDefinitions.Add(workflowVariable);
                }
            }
            var workflowToken = jsonDocument["workflow"];
            if (workflowToken == null)
                throw new ArgumentException("Missing a value for 'workflow'.");
            // A present workflow value that is an array or scalar fails the as-cast and throws the
            // second message.
            workflow._comfyUIGraph = workflowToken as JObject ?? throw new ArgumentException("Workflow must be a JSON object.");

            string comfyUIGraphString = workflow._comfyUIGraph.ToString();
            // The keys are found by substring search over the graph's JSON text. Any occurrence
            // counts: as a property name, as a value, or inside a longer string.
            if (!comfyUIGraphString.Contains(Workflow.TempPathKey))
                throw new ArgumentException($"Workflow is missing the required key: '{Workflow.TempPathKey}'.");
            if (!comfyUIGraphString.Contains(Workflow.SeedKey))
                throw new ArgumentException($"Workflow is missing the required key: '{Workflow.SeedKey}'.");

            // The dictionary is replaced, not merged. Values are built in definition order, one
            // per definition.
            workflow._variableValues = new Dictionary<string, WorkflowVariable>();
            foreach (var schemeVariable in workflow._variableDefinitions)
            {
                // Only LoadState reads current_value from the JSON. Any other mode gives every
                // variable its default even when stored values are present.
                if (mode == VariableStateMode.LoadState)
                {
                    // The raw array is scanned again by binds_to. Uniqueness was enforced above,
                    // so the first match is the only match.
                    var storedVar = varArray?.FirstOrDefault(v => 
                        (v["binds_to"])?.ToString() == schemeVariable.binds_to);
                    
                    if (storedVar != null && storedVar["current_value"] != null)
                    {
                        // current_value is converted to the variable's declared type. For example,
                        // a Float variable stored as 2 becomes 2.0f. The fallback arm ignores the
                        // stored value for any type not listed.
                        object value = schemeVariable.type switch
                        {
                            VariableType.Int => storedVar["current_value"].ToObject<int>(),
                            VariableType.Float => storedVar["current_value"].ToObject<float>(),
                            VariableType.String => storedVar["current_value"].ToObject<string>(),
                            VariableType.Bool => storedVar["current_value"].ToObject<bool>(),
                            _ => schemeVariable.defaultValue
                        };
                        workflow._variableValues.Add(
                            schemeVariable.binds_to,
                            schemeVariable.CreateWorkflowVariable(value, workflow.UniqueId)
                        );
                    }
                    else
                    {
                        // There is no stored value, so the overload without a value is used,
                        // starting from the definition's default.
                        workflow._variableValues.Add(
                            schemeVariable.binds_to,
                            schemeVariable.CreateWorkflowVariable(workflow.UniqueId)
                        );
                    }
                }
                else
                {
                    workflow._variableValues.Add(
                        schemeVariable.binds_to,
                        schemeVariable.CreateWorkflowVariable(workflow.UniqueId)
                    );
                }
            }
            return workflow;
        }

        /// <summary>
        /// Serializes a Workflow object into a JSON string.
        /// </summary>
        /// <param name="workflow">The Workflow object to serialize.</param>
        /// <param name="logger">Optional logger for debug information.</param>
        /// <param name="mode">Whether to include current variable values in the output.</param>
        /// <returns>A JSON string representation of the Workflow object.</returns>
        public static string Serialize(Workflow workflow, ILogger logger = null, VariableStateMode mode = VariableStateMode.SchemaOnly)
        {
            // The document is built key by key in the same order and with the same names that
            // Deserialize reads, so the output can be loaded again.
            var jsonDocument = new JObject();

            // The current schema version is always written, not a version taken from any input.
            jsonDocument["pseudorandom_workflow_schema_version"] = WorkflowSchemaVersion.Version;
            jsonDocument["type"] = workflow._type;
            jsonDocument["name"] = workflow._name;
            // A null description is written as an empty string. The 512 cap matches Deserialize,
            // so the output passes its own length rule.
            string serializedDescription = workflow._description ?? string.Empty;
            if (serializedDescription.Length > 512)
            {
                serializedDescription = serializedDescription.Substring(0, 512);
                logger?.LogWarning("Workflow description truncated to 512 characters during serialization for workflow '{Name}'", workflow._name ?? "Unknown");
            }
            jsonDocument["description"] = serializedDescription;
            // Attribution is required
            if (workflow._attribution == null)
            {
                // Deserialize cannot produce a Workflow without attribution, so this throw only
                // fires for instances built or changed elsewhere.
                throw new InvalidOperationException("Workflow.Attribution is required in schema v0.3");
            }
            var attributionObj = new JObject
            {
                ["author"] = workflow._attribution.Author ?? throw new InvalidOperationException("Workflow.Attribution.Author is required")
            };
            // Empty optional fields are omitted. On reload they come back as null, so an empty
            // string becomes null after a round trip.
            if (!string.IsNullOrEmpty(workflow._attribution.AuthorUrl)) attributionObj["author_url"] = workflow._attribution.AuthorUrl;
            if (!string.IsNullOrEmpty(workflow._attribution.License)) attributionObj["license"] = workflow._attribution.License;
            jsonDocument["attribution"] = attributionObj;
            // Null ids are written as JSON null. Deserialize turns a JSON null into an empty
            // string through ToString, so a null id reloads as "" unless ids are passed in.
            jsonDocument["libraryId"] = workflow._libraryId;
            jsonDocument["fileId"] = workflow._fileId;

            if (workflow._thumbnail != null)
            {
                try
                {
                    // An encoding failure writes JSON null instead of aborting. On reload, JSON
                    // null gives an empty string, which counts as no thumbnail.
                    jsonDocument["thumbnail"] = Util.ImageUtil.BitmapToBase64(workflow._thumbnail);
                }
                catch
                {
                    jsonDocument["thumbnail"] = null;
                }
            }
            else
            {
                jsonDocument["thumbnail"] = null;
            }

            // The explicit JToken conversion turns a null rank into JSON null, which
            // ToObject<int?> reads back as null.
            jsonDocument["rank_order"] = (JToken)workflow._rankOrder;

            // Each name-to-bool dictionary becomes a JSON object of boolean properties, the shape
            // Deserialize iterates.
            jsonDocument["global_guidance_capabilities"] = JObject.FromObject(workflow._globalGuidanceCapabilities);
            jsonDocument["regional_guidance_capabilities"] = JObject.FromObject(workflow._regionalGuidanceCapabilities);
            jsonDocument["spatial_guidance_capabilities"] = JObject.FromObject(workflow._spatialGuidanceCapabilities);

            // Serialize endpoint requirements with provenance (v0.3)
            var requirementsArray = new JArray();
            foreach (var r in workflow._endpointRequirements)
            {
                // The array is always written, even when empty, and Deserialize accepts an empty
                // array.
                var rObj = new JObject
                {
                    ["category"] = r.Category,
                    ["requirement"] = r.Requirement
                };
                if (!string.IsNullOrEmpty(r.Description)) rObj["description"] = r.Description;
                if (!string.IsNullOrEmpty(r.Notes)) rObj["notes"] = r.Notes;

                var provObj = new JObject();
                // A requirement whose Provenance or DownloadUrl is null throws here, which mirrors
                // the load-time requirement.
                provObj["download_url"] = r.Provenance?.DownloadUrl ?? throw new InvalidOperationException("EndpointRequirement.Provenance.DownloadUrl is required");
                if (!string.IsNullOrEmpty(r.Provenance?.Attribution)) provObj["attribution"] = r.Provenance.Attribution;
                if (!string.IsNullOrEmpty(r.Provenance?.AttributionUrl)) provObj["attribution_url"] = r.Provenance.AttributionUrl;
                if (!string.IsNullOrEmpty(r.Provenance?.License)) provObj["license"] = r.Provenance.License;
                if (!string.IsNullOrEmpty(r.Provenance?.DataProvenanceNotes)) provObj["data_provenance_notes"] = r.Provenance.DataProvenanceNotes;
                // An empty source list is left out rather than written as [], so it reloads as
                // null.
                if (r.Provenance?.DataProvenanceSources != null && r.Provenance.DataProvenanceSources.Any()) 
                    provObj["data_provenance_sources"] = new JArray(r.Provenance.DataProvenanceSources);
                if (r.Provenance?.SizeBytes.HasValue == true) provObj["size_bytes"] = r.Provenance.SizeBytes.Value;
                if (!string.IsNullOrEmpty(r.Provenance?.LastDownloadedYymmdd)) provObj["last_downloaded_yymmdd"] = r.Provenance.LastDownloadedYymmdd;

                rObj["provenance"] = provObj;
                requirementsArray.Add(rObj);
            }
            jsonDocument["endpoint_requirements"] = requirementsArray;

            var varArray = new JArray();
            foreach (var variable in workflow._variableDefinitions)
            {
                // type is written in lower case, and Deserialize parses case-insensitively, so Int
                // round-trips. The default is written through JToken.FromObject in whatever boxed
                // type the definition holds.
                var varObject = new JObject
                {
                    ["name"] = variable.name,
                    ["type"] = variable.type.ToString().ToLower(),
                    ["description"] = variable.description,
                    ["default"] = JToken.FromObject(variable.defaultValue),
                    ["binds_to"] = variable.binds_to
                };

                // current_value is emitted only for IncludeState, and only when GetVariable finds
                // an entry. This is the field that Deserialize reads in LoadState mode.
                if (mode == VariableStateMode.IncludeState)
                {
                    var currVariable = workflow.GetVariable(variable.binds_to);
                    if (currVariable != null)
                    {
                        switch (variable.type)
                        {
                            case VariableType.Int:
                                varObject["current_value"] = currVariable.IntValue;
                                break;
                            case VariableType.Float:
                                varObject["current_value"] = currVariable.FloatValue;
                                break;
                            case VariableType.String:
                                varObject["current_value"] = currVariable.StringValue;
                                break;
                            case VariableType.Bool:
                                varObject["current_value"] = currVariable.BoolValue;
                                break;
                        }
                    }
                }

                // Optional constraints are written only when set, matching the nullable reads in
                // Deserialize.
                if (variable.min.HasValue) varObject["min"] = variable.min.Value;
                if (variable.max.HasValue) varObject["max"] = variable.max.Value;
                if (variable.step.HasValue) varObject["step"] = variable.step.Value;
                if (variable.enum_options != null && variable.enum_options.Any())
                {
                    // Options are copied in dictionary enumeration order into a JSON object, which
                    // Deserialize reads back into Dictionary<string, string>.
                    var enumObj = new JObject();
                    foreach (var option in variable.enum_options)
                    {
                        enumObj[option.Key] = option.Value;
                    }
                    varObject["enum_options"] = enumObj;
                }
                if (variable.is_basic.HasValue) varObject["is_basic"] = variable.is_basic.Value;

                varArray.Add(varObject);
            }
            jsonDocument["variables"] = varArray;
            jsonDocument["workflow"] = workflow._comfyUIGraph;

            // Indented formatting only affects whitespace; Deserialize does not depend on layout.
            return jsonDocument.ToString(Newtonsoft.Json.Formatting.Indented);
        }

        /// <summary>
        /// Checks that every enum key parses as the variable's type and, for Int and Float, lies
        /// within whichever of min and max are set. The first bad key throws an ArgumentException.
        /// </summary>
        private static void ValidateEnumOptions(WorkflowSchemeVariable variable, ILogger logger)
        {
            // Variables without options, or with an empty options dictionary, pass without any
            // check.
            if (variable.enum_options == null || !variable.enum_options.Any()) return;

            foreach (var option in variable.enum_options)
            {
                try
                {
                    switch (variable.type)
                    {
                        case VariableType.Int:
                            // int.Parse uses the current culture and float.Parse the invariant one. A FormatException
                            // becomes a type-mismatch ArgumentException. OverflowException is not
                            // caught, so an out-of-range Int key propagates as it is. String
                            // options are not checked at all.
                            int intKey = int.Parse(option.Key);
                            if (variable.min.HasValue && intKey < variable.min.Value)
                                throw new ArgumentException($"Enum option '{option.Key}' ({intKey}) is below minimum value ({variable.min.Value}) for variable '{variable.name}'");
                            if (variable.max.HasValue && intKey > variable.max.Value)
                                throw new ArgumentException($"Enum option '{option.Key}' ({intKey}) is above maximum value ({variable.max.Value}) for variable '{variable.name}'");
                            break;
                        case VariableType.Float:
                            // Float keys are bounded by the integer min and max. For example, with
                            // min 0 and max 1, the key "1.5" parses to 1.5, exceeds 1 and throws.
                            float floatKey = float.Parse(option.Key, CultureInfo.InvariantCulture);
                            if (variable.min.HasValue && floatKey < variable.min.Value)
                                throw new ArgumentException($"Enum option '{option.Key}' ({floatKey}) is below minimum value ({variable.min.Value}) for variable '{variable.name}'");
                            if (variable.max.HasValue && floatKey > variable.max.Value)
                                throw new ArgumentException($"Enum option '{option.Key}' ({floatKey}) is above maximum value ({variable.max.Value}) for variable '{variable.name}'");
                            break;
                        case VariableType.Bool:
                            // bool.TryParse accepts "true" and "false" in any letter case. Other
                            // words such as "yes" or "1" are rejected.
                            if (!bool.TryParse(option.Key, out _))
                                throw new ArgumentException($"Enum option '{option.Key}' is not a valid boolean value for variable '{variable.name}'");
                            break;
                    }
                }
                catch (FormatException)
                {
                    // The original FormatException is replaced, so the message names the key, the
                    // type and the variable.
                    throw new ArgumentException($"Enum option '{option.Key}' does not match variable type '{variable.type}' for variable '{variable.name}'");
                }
            }
        }

        /// <summary>
        /// Runs after ValidateEnumOptions. It first requires the default to be one of the enum
        /// keys, then clamps Int and Float defaults into [min, max] when both bounds exist. The
        /// enum check comes first, so a default changed by clamping is not checked against the keys
        /// again.
        /// </summary>
        private static void ValidateAndFixDefaultValue(WorkflowSchemeVariable variable, ILogger logger)
        {
            if (variable.enum_options != null && variable.enum_options.Any())
            {
                // int and float implement IFormattable and are formatted invariantly, so 1.5 gives
                // "1.5" in any locale. A bool is not IFormattable and its ToString yields "True"
                // or "False", which is why the Bool comparison below ignores case.
                string stringDefault = (variable.defaultValue as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? variable.defaultValue?.ToString();
                // The default is matched by its ToString form, so the option keys must be written
                // the same way. For example, a float default of 1.5 matches the key "1.5" but not
                // "1.50". A Bool default matches its key in any case, as bool.TryParse reads the
                // keys in ValidateEnumOptions: true matches "true". Equals throws if
                // stringDefault is null, and that can only happen if defaultValue was never set.
                if (!variable.enum_options.Keys.Any(key => stringDefault.Equals(key, variable.type == VariableType.Bool ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)))
                {
                    throw new ArgumentException($"Default value '{stringDefault}' is not found in enum_options for variable '{variable.name}'");
                }
            }

            // Clamping needs both bounds; with only min or only max the default is left as it is.
            // For example, with min 1 and max 10, an Int default of 0 becomes 1 and a default of
            // 12 becomes 10.
            if (variable.min.HasValue && variable.max.HasValue)
            {
                bool defaultChanged = false;
                switch (variable.type)
                {
                    case VariableType.Int:
                        // The unboxing cast relies on Deserialize having stored a boxed int for
                        // Int variables. A boxed value of any other type would throw
                        // InvalidCastException.
                        int intDefault = (int)variable.defaultValue;
                        if (intDefault < variable.min.Value)
                        {
                            variable.defaultValue = variable.min.Value;
                            defaultChanged = true;
                        }
                        else if (intDefault > variable.max.Value)
                        {
                            variable.defaultValue = variable.max.Value;
                            defaultChanged = true;
                        }
                        break;
                    case VariableType.Float:
                        float floatDefault = (float)variable.defaultValue;
                        if (floatDefault < variable.min.Value)
                        {
                            // Storing the bound as a float keeps defaultValue a boxed float. A
                            // boxed int here would make later float unboxing of this default
                            // throw. For example, with min 0 and max 1, a default of 1.5 becomes
                            // 1.0f.
                            variable.defaultValue = (float)variable.min.Value;
                            defaultChanged = true;
                        }
                        else if (floatDefault > variable.max.Value)
                        {
                            variable.defaultValue = (float)variable.max.Value;
                            defaultChanged = true;
                        }
                        break;
                }

                // A warning is logged only when a value was actually changed, and only if a logger
                // was supplied.
                if (defaultChanged && logger != null)
                {
                    logger.LogWarning("Default value for variable '{variableName}' was outside valid range, adjusted to {newDefault}",
                        variable.name, variable.defaultValue);
                }
            }
        }

        /// <summary>
        /// Checks if a string is a valid HTTP or HTTPS URL.
        /// </summary>
        private static bool IsValidUrl(string url)
        {
            // Null, empty and whitespace-only strings are rejected before parsing.
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            return Uri.TryCreate(url, UriKind.Absolute, out Uri uriResult) &&
                   (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// Strips a data-URI header so that only the base64 payload is left for decoding. Strings
        /// without that header are returned unchanged.
        /// </summary>
        private static string CleanBase64String(string base64String)
        {
            if (string.IsNullOrEmpty(base64String))
                return base64String;

            // For "data:image/png;base64,XYZ", the marker's index plus its 7 characters lands on
            // "XYZ". If the text starts with "data:" but has no marker, the whole string is
            // returned.
            if (base64String.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            {
                int markerIndex = base64String.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
                if (markerIndex != -1)
                {
                    return base64String.Substring(markerIndex + 7);
                }
            }

            return base64String;
        }

        /// <summary>
        /// Makes a thumbnail square and scales it to 512 on its smaller side. Any failure returns
        /// null, and Deserialize stores that null as the thumbnail.
        /// </summary>
        private static SKBitmap ProcessThumbnailTo512Square(SKBitmap originalThumbnail)
        {
            if (originalThumbnail == null)
                return null;

            try
            {
                var squaredThumbnail = ImageUtil.CropToSquare(originalThumbnail);
                
                // A square that is already 512x512 is returned as is. Any other size is passed to
                // ResizeToMinimumDimension with 512, and the intermediate square is disposed after
                // the resized copy exists.
                if (squaredThumbnail.Width != 512 || squaredThumbnail.Height != 512)
                {
                    var resizedThumbnail = ImageUtil.ResizeToMinimumDimension(squaredThumbnail, 512);
                    squaredThumbnail.Dispose();
                    return resizedThumbnail;
                }
                
                return squaredThumbnail;
            }
            catch
            {
                // Exceptions from cropping or resizing are swallowed, so a bad image leaves the
                // workflow without a thumbnail rather than failing the load.
                return null;
            }
        }
    }
}
