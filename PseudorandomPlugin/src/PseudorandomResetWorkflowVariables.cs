/*
 * Hidden command that resets the current workflow's variables to their defaults and prints every
 * variable before and after the reset. The reset goes through the WorkflowManager singleton, while
 * both listings read from the workflow object fetched at the start. The same list of binding
 * strings drives both listings. Any exception is caught and reported as a failure.
 */
using System;
using Newtonsoft.Json;
using Pseudorandom.Common;
using Pseudorandom.Common.WorkflowManagement;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomResetWorkflowVariables : Command
    {
        public PseudorandomResetWorkflowVariables()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomResetWorkflowVariables? Instance { get; private set; }

        public override string EnglishName => "PseudorandomResetWorkflowVariables";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // Get workflow manager instance
                var workflowManager = BaseManagerSingleton<WorkflowManager>.Instance;
                
                // Get the current workflow
                var currentWorkflow = workflowManager.CurrentWorkflow;
                // Without a selected workflow the command fails before printing or resetting
                // anything.
                if (currentWorkflow == null)
                {
                    RhinoApp.WriteLine("No workflow is currently selected. Please select a workflow first.");
                    return Result.Failure;
                }

                RhinoApp.WriteLine($"Current workflow: {currentWorkflow.Name}");
                RhinoApp.WriteLine($"Workflow has {currentWorkflow.GetVariableCount()} variables");
                
                // Display current variable values before reset
                RhinoApp.WriteLine("Current variable values:");
                // Captured once before the reset and reused afterwards, so the second listing
                // walks exactly the keys shown in the first.
                var bindingStrings = currentWorkflow.GetVariableBindingStrings();
                foreach (var bindingString in bindingStrings)
                {
                    var variable = currentWorkflow.GetVariable(bindingString);
                    RhinoApp.WriteLine($"  {bindingString}: {variable.Name} = {GetVariableValueString(variable)}");
                }
                
                // Reset all variables to their default values
                RhinoApp.WriteLine("\nResetting all variables to default values...");
                // The reset is done by the manager on its current workflow rather than on the
                // local variable.
                workflowManager.ResetCurrentWorkflowVariablesToDefaults();
                
                // Display variable values after reset
                RhinoApp.WriteLine("Variable values after reset:");
                foreach (var bindingString in bindingStrings)
                {
                    // Each variable is looked up again by key instead of reusing the objects from
                    // the first listing.
                    var variable = currentWorkflow.GetVariable(bindingString);
                    RhinoApp.WriteLine($"  {bindingString}: {variable.Name} = {GetVariableValueString(variable)}");
                }

                RhinoApp.WriteLine("All workflow variables have been reset to their default values.");
                
                return Result.Success;
            }
            catch (Exception ex)
            {
                // Errors from the reset or the listings end up here and return Failure with the
                // exception message.
                RhinoApp.WriteLine($"Error resetting workflow variables: {ex.Message}");
                return Result.Failure;
            }
        }
        
        /// <summary>
        /// Renders a value by its declared type: floats with two decimals in the current culture,
        /// e.g. 3 becomes "3.00", strings in quotes, bools as True or False, and "Unknown" for any
        /// other type.
        /// </summary>
        private string GetVariableValueString(WorkflowVariable variable)
        {
            switch (variable.Type)
            {
                case VariableType.Int:
                    return variable.IntValue.ToString();
                case VariableType.Float:
                    return variable.FloatValue.ToString("F2");
                case VariableType.String:
                    return $"\"{variable.StringValue}\"";
                case VariableType.Bool:
                    return variable.BoolValue.ToString();
                default:
                    return "Unknown";
            }
        }
    }
}
