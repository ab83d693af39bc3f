using System.IO;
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
            var steps = ReloadAndChoose("SD1.5 Edge Sketch").GetVariable(Steps);
            Assert.Equal("pt-library-essential.sd15_edge_sketch", LibraryConfiguration.Load().CurrentWorkflowId);
            steps.IntValue = steps.DefaultIntValue + 15;

            Assert.Equal(steps.DefaultIntValue + 15, ReloadAndChoose("SD1.5 Edge Sketch").GetVariable(Steps).IntValue);
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomResetWorkflowVariables").result);
            Assert.Equal(steps.DefaultIntValue, ReloadAndChoose("SD1.5 Edge Sketch").GetVariable(Steps).IntValue);
        }

        [Fact]
        public void WorkflowFileThatIsNotValidJsonIsNotLoaded()
        {
            var file = Path.Combine(HostFixture.Home, "broken_workflow.json");
            File.WriteAllText(file, "{ \"name\": \"Broken\", \"variables\": [");
            WorkflowManager.Instance.CurrentWorkflowName = "SDXL Depth Render";
            int count = WorkflowManager.Instance.Workflows.Count;

            var (result, output) = HostFixture.Run("PseudorandomLoadWorkflowFromFile", file);
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Failed to load workflow.", output);
            Assert.Equal(count, WorkflowManager.Instance.Workflows.Count);
            Assert.Equal("SDXL Depth Render", WorkflowManager.Instance.CurrentWorkflowName);
        }
    }
}
