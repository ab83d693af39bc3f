/*
 * Describes one variable as declared in a workflow scheme: type, default, numeric limits, step,
 * options and binding key, all as plain mutable fields. CreateWorkflowVariable turns the
 * description into a live WorkflowVariable tied to one workflow id. The new variable starts from
 * either the declared default or a supplied value.
 */
using System;
using System.Collections.Generic;

namespace Pseudorandom.Common.WorkflowManagement
{
    internal class WorkflowSchemeVariable
    {
        public string name;
        public VariableType type;
        public object defaultValue;
        public string description;
        public string binds_to;
        /// <summary>
        /// Limits and step are whole numbers even for Float variables; WorkflowVariable clamps only
        /// when both min and max are set.
        /// </summary>
        public int? min;
        public int? max;
        public int? step;
        public Dictionary<string, string> enum_options; // key = display name, value = internal name
        public bool? is_basic;
        public string key;
        public List<object> range;
        public List<object> options;

        public WorkflowVariable CreateWorkflowVariable(string workflowId)
        {
            // The default is unboxed with an exact cast, so it must already hold the matching
            // type. A boxed double for a Float variable throws InvalidCastException, and a null
            // default throws for Int, Float and Bool.
            switch (type)
            {
                case VariableType.Int: return new WorkflowVariable(this, (int)defaultValue, workflowId);
                case VariableType.Float: return new WorkflowVariable(this, (float)defaultValue, workflowId);
                case VariableType.String: return new WorkflowVariable(this, (string)defaultValue, workflowId);
                case VariableType.Bool: return new WorkflowVariable(this, (bool)defaultValue, workflowId);
                default: throw new System.InvalidOperationException("Unknown VariableType");
            }
        }

        /// <summary>
        /// The value is stored as given, with no type check and no clamping, because the typed
        /// setters are bypassed.
        /// </summary>
        public WorkflowVariable CreateWorkflowVariable(object value, string workflowId)
        {
            return new WorkflowVariable(this, value, workflowId);
        }
    }
}
