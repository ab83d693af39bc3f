namespace Pseudorandom.Common.WorkflowManagement
{
    public enum VariableStateMode
    {
        /// <summary>
        /// SchemaOnly carries no values, unlike the two state modes.
        /// </summary>
        SchemaOnly,         // Schema definition only - clean load
        IncludeState,       // Load schema + values + sample data
        LoadState           // Restore previous values + sample data
    }
}
