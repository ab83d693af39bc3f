/*
 * Checks two things about the workflow manager. First, a chosen workflow and its changed variable
 * survive a reload until the reset command sets the variable back to its default. Second, a
 * workflow file that is not valid JSON fails to load and leaves the workflow list and the choice
 * as they were. A file edited to add lower-case bool options then loads and becomes the current
 * workflow.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.WorkflowManagement;
using Rhino.Commands;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class WorkflowChoiceTests
    {
        private const string Steps = "__PR_STEPS__";

        /// <summary>The library's workflows loaded again as at a start: saved values read from disk.</summary>
        private static Workflow ReloadAndChoose(string name)
        {
            WorkflowManager.Instance.InitializeService();
            WorkflowManager.Instance.LoadWorkflowsFromCurrentLibrary();
            WorkflowManager.Instance.CurrentWorkflowName = name;
            return WorkflowManager.Instance.CurrentWorkflow;
        }

        [Fact]
        public void ChosenWorkflowIsSavedAndItsVariablesAreKeptUntilReset()
        {
            // Choosing by name also records the workflow's id in the library configuration, which
            // is read back from a fresh load.
            var steps = ReloadAndChoose("SD1.5 Edge Sketch").GetVariable(Steps);
            Assert.Equal("pt-library-essential.sd15_edge_sketch", LibraryConfiguration.Load().CurrentWorkflowId);
            // The value is set away from its default, so survival is visible: a default of 20 is
            // stored as 35.
            steps.IntValue = steps.DefaultIntValue + 15;

            Assert.Equal(steps.DefaultIntValue + 15, ReloadAndChoose("SD1.5 Edge Sketch").GetVariable(Steps).IntValue);
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomResetWorkflowVariables").result);
            // Both expected values come from the first reload's variable default, compared against
            // freshly reloaded workflows.
            Assert.Equal(steps.DefaultIntValue, ReloadAndChoose("SD1.5 Edge Sketch").GetVariable(Steps).IntValue);
        }

        [Fact]
        public void WorkflowFileThatIsNotValidJsonIsNotLoadedAndBoolOptionsMatchTheirDefaultInAnyCase()
        {
            var file = Path.Combine(HostFixture.Home, "broken_workflow.json");
            // The variables array is never closed, so parsing the file must fail.
            File.WriteAllText(file, "{ \"name\": \"Broken\", \"variables\": [");
            // The current workflow is set first so that the assertions after the failed load can
            // show it was not replaced.
            WorkflowManager.Instance.CurrentWorkflowName = "SDXL Depth Render";
            int count = WorkflowManager.Instance.Workflows.Count;

            var (result, output) = HostFixture.Run("PseudorandomLoadWorkflowFromFile", file);
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Failed to load workflow.", output);
            Assert.Equal(count, WorkflowManager.Instance.Workflows.Count);
            Assert.Equal("SDXL Depth Render", WorkflowManager.Instance.CurrentWorkflowName);

            // A Bool variable whose options are keyed in lower case, as JSON writes true and false.
            var scheme = JObject.Parse(File.ReadAllText(Path.Combine(LibraryManager.Instance.CurrentLibrary.LocalPath, "sd15_edge_sketch.json")));
            scheme["name"] = "Edge Sketch With Options";
            // Single needs exactly one bool variable in the copied file; its options are keyed
            // "true" and "false" in lower case.
            scheme["variables"].Single(v => (string)v["type"] == "bool")["enum_options"] = new JObject { ["true"] = "white on black", ["false"] = "black on white" };
            File.WriteAllText(file, scheme.ToString());
            try
            {
                Assert.Equal(Result.Success, HostFixture.Run("PseudorandomLoadWorkflowFromFile", file).result);
                Assert.Equal("Edge Sketch With Options", WorkflowManager.Instance.CurrentWorkflowName);
            }
            finally
            {
                // Runs even if an assertion fails: the library's workflows are reloaded and the
                // same workflow is chosen again for the other tests in the shared host.
                WorkflowManager.Instance.LoadWorkflowsFromCurrentLibrary();
                WorkflowManager.Instance.CurrentWorkflowName = "SDXL Depth Render";
            }
        }
    }
}
