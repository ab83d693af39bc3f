using Pseudorandom.Common;
using Pseudorandom.Common.WorkflowManagement;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.ScriptRunner)]
    public class PseudorandomLoadWorkflowFromFile : Command
    {
        public PseudorandomLoadWorkflowFromFile()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static PseudorandomLoadWorkflowFromFile Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "PseudorandomLoadWorkflowFromFile";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)

        {
            // Only files with the .json extension are listed in the dialog.
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = "Select Workflow Scheme JSON File",
                Filter = "JSON Files (*.json)|*.json"
            };

            if (openFileDialog.ShowOpenDialog())
            {
                string filePath = openFileDialog.FileName;
                // The manager reports failure through the returned flag, and only a true flag lets
                // the loaded workflow be read.
                var (success, workflow) = BaseManagerSingleton<WorkflowManager>.Instance.LoadWorkflowSchemeFromJSONFile(filePath);

                if (success)
                {
                    RhinoApp.WriteLine($"Workflow '{workflow.Name}' loaded.");
                    // The count comes from the loaded workflow itself and reports how many
                    // variables the scheme exposes.
                    RhinoApp.WriteLine($"This workflow offers {workflow.GetVariableCount()} variables we can set.");
                    return Result.Success;
                }
                else
                {
                    RhinoApp.WriteLine("Failed to load workflow.");
                    return Result.Failure;
                }
            }
            else
            {
                // Closing the dialog without a file returns Cancel rather than Failure, so nothing
                // is treated as an error.
                RhinoApp.WriteLine("No file selected. Command canceled.");
                return Result.Cancel;
            }
        }
    }
}
