using System;

namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Utility class that stores the workflow version
    /// </summary>
    internal static class WorkflowSchemaVersion
    {
        /// <summary>
        /// Schema version of the workflow format.
        /// </summary>
        internal static readonly float Version = 0.3f;
    }
}
