/*
 * Hidden command that prints the current workflow's variables and builds its ComfyUI payload JSON
 * from a fixed seed of -1 and a fixed spatial package path. It then writes that JSON to a file
 * chosen in a save dialog. The WorkflowManager singleton supplies the workflow, and the workflow
 * itself produces the JSON. Any exception is caught and reported as a failure.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Pseudorandom.Common;
using Pseudorandom.Common.WorkflowManagement;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomDebugWorkflowPayload : Command
    {
        public PseudorandomDebugWorkflowPayload()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomDebugWorkflowPayload? Instance { get; private set; }

        public override string EnglishName => "PseudorandomDebugWorkflowPayload";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // Get workflow manager instance
                var workflowManager = BaseManagerSingleton<WorkflowManager>.Instance;
                
                // Get the current workflow
                var currentWorkflow = workflowManager.CurrentWorkflow;
                // Without a selected workflow the command stops before printing anything else.
                if (currentWorkflow == null)
                {
                    RhinoApp.WriteLine("No workflow is currently selected. Please select a workflow first.");
                    return Result.Failure;
                }

                RhinoApp.WriteLine($"Current workflow: {currentWorkflow.Name}");
                RhinoApp.WriteLine($"Workflow has {currentWorkflow.GetVariableCount()} variables");
                
                // Display current variable values for debugging
                var bindingStrings = currentWorkflow.GetVariableBindingStrings();
                // Each binding string is the key used to fetch its variable, printed as "binding:
                // name = value".
                foreach (var bindingString in bindingStrings)
                {
                    var variable = currentWorkflow.GetVariable(bindingString);
                    RhinoApp.WriteLine($"  {bindingString}: {variable.Name} = {GetVariableValueString(variable)}");
                }
                
                // just fake the seed
                int seed = -1;

                // just fake the spatial package.
                var spatialPackagePath = @"C:\temp\fake_spatial_package.json";

                // Generate complete ComfyUI payload
                var payloadJson = currentWorkflow.ToComfyWorkflowJsonString(spatialPackagePath, seed);

                // Show a save dialog
                var saveDialog = new Rhino.UI.SaveFileDialog()
                {
                    Title = "Save Workflow Payload JSON",
                    Filter = "JSON Files (*.json)|*.json|All Files (*.*)|*.*",
                    FileName = $"workflow_payload_{currentWorkflow.Name}_{DateTime.Now:yyyyMMdd_HHmmss}.json"
                };

                // Show Dialog
                if (saveDialog.ShowSaveDialog())
                {
                    // The suggested file name combines the workflow name with a timestamp down to
                    // the second, so repeated runs propose distinct names.
                    var filePath = saveDialog.FileName;
                    // WriteAllText replaces an existing file at that path; a write error goes to
                    // the catch below and returns Failure.
                    File.WriteAllText(filePath, payloadJson);
                    
                    RhinoApp.WriteLine($"Workflow payload saved to: {filePath}");
                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine("Save canceled by user.");
                    return Result.Cancel;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error generating workflow payload: {ex.Message}");
                return Result.Failure;
            }
        }
        
        /// <summary>
        /// Renders a value by its declared type. Floats get two decimals in the current culture,
        /// e.g. 1.5 becomes "1.50". Strings are quoted so an empty one shows as "", bools print
        /// True or False, and any other type prints "Unknown".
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
