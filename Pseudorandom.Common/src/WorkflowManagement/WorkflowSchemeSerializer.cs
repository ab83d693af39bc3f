/*
 * Converts workflow scheme JSON to and from WorkflowScheme objects. Deserialize parses the root
 * object and rejects schemes whose version field is below Version. It then requires the metadata
 * and endpoint requirements and validates each variable by its type. It also checks that the
 * embedded workflow contains both runtime placeholder keys. Serialize writes the same field names
 * back out, with the current Version and lowercase type names.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using Newtonsoft.Json;

namespace Pseudorandom.Common.WorkflowManagement
{
	/// <summary>
	/// Static Workflow Scheme serializer
	/// </summary>
    internal class WorkflowSchemeSerializer
	{
		/// <summary>
		/// Version of the Workflow Descriptor Schema.
		/// </summary>
		private static float Version;

		/// <summary>
		/// <para>
		/// Deserialize a JSON string into a WorkflowScheme object.
		/// </para>
		/// </summary>
		/// <param name="jsonString">JSON string containing workflow description data.</param>
		/// <returns>WorkflowScheme object.</returns>
		/// <exception cref="Exception">Invalid JSON schema (missing fields)</exception>
		/// <exception cref="Exception">Inconsistent schema version. The schema is older than this client.</exception>
		internal static WorkflowScheme Deserialize(string jsonString)
		{
			var workflowScheme = new WorkflowScheme();
			var root = JObject.Parse(jsonString);

			// A missing version field throws before any other field is read.
			var versionToken = root["pseudorandom_workflow_scheme_version"] ?? throw new Exception("Field 'pseudorandom_workflow_scheme_version' is missing");

			// Only schemes older than Version are rejected; an equal or newer version passes.
			if (versionToken.ToObject<float>() < Version) {
				throw new Exception("This workflow scheme was created for an earlier version of this software. Please update the workflow scheme.");
			}

			// Each of the four metadata fields is required and throws with its field name if
			// absent.
			workflowScheme.type = root["type"]?.ToString() ?? throw new Exception("Field 'type' is missing");
			workflowScheme.name = root["name"]?.ToString() ?? throw new Exception("Field 'name' is missing");
			workflowScheme.id = root["id"]?.ToString() ?? throw new Exception("Field 'id' is missing");
			workflowScheme.description = root["description"]?.ToString() ?? throw new Exception("Field 'description' is missing");

			//  ENDPOINT REQUIREMENTS
			var requirements = root["endpoint_requirements"] as JObject ?? throw new Exception("Field 'endpoint_requirements' is missing");
			// Each requirement key must map to a JSON array of strings for this conversion to
			// succeed.
			workflowScheme.requirements = requirements.ToObject<Dictionary<string, List<string>>>();

			//	VARIABLES
			var variablesArray = root["variables"] as JArray;
			// The variables array is optional; when absent or not an array, the scheme simply has
			// no variables.
			if (variablesArray != null)
			{
				foreach (var variable in variablesArray)
				{
					// Enum.Parse is called with ignoreCase true, so "float" from Serialize's
					// lowercase output parses back to VariableType.Float. An unknown name throws
					// ArgumentException.
					var workflowVariable = new WorkflowSchemeVariable
					{
						name = variable["name"]?.ToString() ?? throw new ArgumentNullException("name"),
						key = variable["key"]?.ToString() ?? throw new ArgumentNullException("key"),
						type = (VariableType)Enum.Parse(typeof(VariableType), variable["type"]?.ToString() ?? throw new ArgumentNullException("type"), true),
						description = variable["description"]?.ToString() ?? throw new ArgumentNullException("description")
					};

					// Variable types other than Int, Float and String match no case, so no
					// default, range or options are set here.
					switch (workflowVariable.type)
					{
						case VariableType.Int:
							// Int and Float both require default and range. The range elements are
							// read as numbers and boxed into a List<object>.
							if (variable["default"] == null || variable["range"] == null)
							{
								throw new ArgumentException("Missing default value or range for Int type.");
							}
							workflowVariable.defaultValue = variable["default"]?.ToObject<int>() ?? 0;
							workflowVariable.range = variable["range"]?.ToObject<List<int>>()?.Cast<object>().ToList() ?? new List<object>();
							break;
						case VariableType.Float:
							if (variable["default"] == null || variable["range"] == null)
							{
								throw new ArgumentException("Missing default value or range for Float type.");
							}
							workflowVariable.defaultValue = variable["default"]?.ToObject<float>() ?? 0f;
							workflowVariable.range = variable["range"]?.ToObject<List<float>>()?.Cast<object>().ToList() ?? new List<object>();
							break;
						case VariableType.String:
							// String requires only a default. When options are absent or null, an
							// empty options list is stored instead.
							if (variable["default"] == null)
							{
								throw new ArgumentException("Missing default value or range for String type.");
							}
							workflowVariable.defaultValue = variable["default"]?.ToString() ?? "";
							if (variable["options"] != null)
							{
								var options = variable["options"].ToObject<List<string>>();
								if (options != null)
								{
									workflowVariable.options = options.Cast<object>().ToList();
								}
                                else
                                {
									workflowVariable.options = new List<object>();
								}
							}
							else
							{
								workflowVariable.options = new List<object>();
							}
							break;
					}

					// Keys must be unique within the scheme. Each new variable is checked against
					// all earlier ones, and the first repeat throws.
					if (workflowScheme.variables.Any(v => v.key == workflowVariable.key))
					{
						throw new ArgumentException($"Duplicate variable key found: {workflowVariable.key}");
					}

					workflowScheme.variables.Add(workflowVariable);
				}
			}

			var innerJsonObject = root["workflow"];
			if (innerJsonObject == null)
			{
				throw new ArgumentException("Missing a value for 'workflow'.");
			}
			else
			{
				// The inner workflow is stored as compact JSON text so the placeholder keys can be
				// found and replaced as plain substrings.
				workflowScheme.workflow = innerJsonObject.ToString(Newtonsoft.Json.Formatting.None);
				// Sanity check these two keys. Assumes they aren't going to show up somewhere else in the same test string.
				if (!workflowScheme.workflow.Contains(WorkflowScheme.TempPathKey))
				{
					throw new ArgumentException($"Workflow is missing the required key: '{WorkflowScheme.TempPathKey}'.");
				}
				if (!workflowScheme.workflow.Contains(WorkflowScheme.SeedKey))
				{
					throw new ArgumentException($"Workflow is missing the required key: '{WorkflowScheme.SeedKey}'.");
				}
			}

			return workflowScheme;
		}

		/// <summary>
		/// Serializes a WorkflowScheme object into a JSON string.
		/// </summary>
		/// <returns>JSON string.</returns>
		internal static string Serialize(WorkflowScheme workflowScheme)
		{
			// The workflow string is parsed back into a token so it is written as nested JSON
			// rather than a quoted string.
			var root = new JObject
			{
				["pseudorandom_workflow_scheme_version"] = Version,
				["id"] = workflowScheme.id,
				["type"] = workflowScheme.type,
				["workflow"] = JToken.Parse(workflowScheme.workflow),
				["name"] = workflowScheme.name,
				["description"] = workflowScheme.description
			};

			var requirementsObject = new JObject();
			foreach (var requirement in workflowScheme.requirements)
			{
				requirementsObject[requirement.Key] = new JArray(requirement.Value);
			}
			root["endpoint_requirements"] = requirementsObject;

			var variablesArray = new JArray();
			foreach (var variable in workflowScheme.variables)
			{
				var variableObject = new JObject
				{
					["name"] = variable.name,
					["key"] = variable.key,
					["type"] = variable.type.ToString().ToLower(),
					["default"] = JToken.FromObject(variable.defaultValue),
					["range"] = new JArray(variable.range),
					["options"] = new JArray(variable.options),
					["description"] = variable.description
				};
				variablesArray.Add(variableObject);
			}
			root["variables"] = variablesArray;

			// The output is indented for readability, unlike the compact workflow text held in
			// memory.
			return root.ToString(Newtonsoft.Json.Formatting.Indented);
		}

	}
}
