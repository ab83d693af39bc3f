/*
 * Plain data types describing what an endpoint needs: each requirement carries a category, the
 * requirement text and optional provenance about where its data comes from.
 */
using System.Collections.Generic;
using SkiaSharp;

namespace Pseudorandom.Common.WorkflowManagement
{
    public class EndpointRequirementProvenance
    {
        public string DownloadUrl { get; set; }

        public string Attribution { get; set; }

        public string AttributionUrl { get; set; }

        public string License { get; set; }

        public string DataProvenanceNotes { get; set; }

        public List<string> DataProvenanceSources { get; set; }

        public long? SizeBytes { get; set; }

        public string LastDownloadedYymmdd { get; set; }
    }

    public class EndpointRequirement
    {
        /// <summary>
        /// Workflow.Requirements uses this value as the dictionary key when it groups Requirement
        /// strings.
        /// </summary>
        public string Category { get; set; }

        public string Requirement { get; set; }

        public string Description { get; set; }

        public string Notes { get; set; }

        public EndpointRequirementProvenance Provenance { get; set; }
    }
}
