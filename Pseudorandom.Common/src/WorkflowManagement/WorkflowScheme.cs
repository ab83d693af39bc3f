using System.Collections.Generic;

namespace Pseudorandom.Common.WorkflowManagement
{
	/// <remarks>
	/// <para>
	/// A WorkflowScheme is a dataclass wrapper around a ComfyUI
	/// generative AI workflow.
	/// </para>
	/// </remarks>
	internal class WorkflowScheme
	{
		/// <summary>
		/// ComfyUI API JSON string of the full workflow. Does not use
		/// Graph (UI) API representation.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Any input value that will be dynamically replaced should contain
		/// a string that will be swapped out at runtime.
		/// </para>
		/// <para>
		/// The workflow should contain two keys that will be swapped out at
		/// runtime, one for a temporary path, one for a random seed.
		/// </para>
		/// <para>
		/// The two keys necessary in the workflow are the members __PSEUDORANDOM_TEMP_PATH__
		/// and __PSEUDORANDOM_SEED__, which are string constants of this class.
		/// </para>
		/// </remarks>
		internal string workflow;

		// Metadata, endpoint requirements, and variables
		internal string id;
		/// <summary>
		/// type, name, id and description are all required when deserializing.
		/// </summary>
		internal string type;
		internal string name;
		internal string description;
		/// <summary>
		/// Maps each requirement key to a list of values, as read from endpoint_requirements.
		/// </summary>
		internal Dictionary<string, List<string>> requirements = new Dictionary<string, List<string>>();
		/// <summary>
		/// Variable keys are unique within a scheme; the serializer rejects duplicates.
		/// </summary>
		internal List<WorkflowSchemeVariable> variables = new List<WorkflowSchemeVariable>();

		// These identifiers are used in the WorkflowScheme.workflow string to denote places that need to be replaced at runtime.
		internal static string TempPathKey = "__PSEUDORANDOM_TEMP_PATH__";
		/// <summary>
		/// Both keys must appear somewhere in the compact workflow text or deserialization fails.
		/// </summary>
		internal static string SeedKey = "__PSEUDORANDOM_SEED__";
	}
}
