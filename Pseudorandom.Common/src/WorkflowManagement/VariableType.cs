namespace Pseudorandom.Common.WorkflowManagement
{
    /// <summary>
    /// Unified enum for variable data types.
    /// </summary>
    public enum VariableType
    {
        /// <summary>
        /// The four supported variable kinds; extending this needs matching handling wherever
        /// values are parsed.
        /// </summary>
        Int,
        Float,
        String,
        Bool
    }
}
