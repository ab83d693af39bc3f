/*
 * Drives the config panel's controls and checks that each change reaches shared state. The seed
 * stepper and the random button set the prompt seed. The workflow dropdown makes a workflow
 * current and edits its values through the variable controls it shows. The endpoint dropdown sets
 * the active endpoint.
 */
using System;
using System.Linq;
using Eto.Forms;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.PseudorandomPanel;
using Pseudorandom.UI.WorkflowUI;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    [Collection("host")]
    public class ConfigPanelTests
    {
        public ConfigPanelTests(HostFixture fixture) { }

        [Fact]
        public void SeedAndWorkflowControlsSetTheSeedAndTheWorkflowsValues()
        {
            var panel = UiFixture.Open<ConfigPanel>();

            // The panel must hold exactly one seed control with exactly one stepper inside it.
            var seedStepper = panel.Children.OfType<SeedControl>().Single().Children.OfType<NumericStepper>().Single();
            seedStepper.Value = 4242;
            Assert.Equal(4242, PromptManager.Instance.Seed);
            UiFixture.ButtonWithText(panel, "Random Seed").PerformClick();
            // A random seed must land between 1,000,000,000 and int.MaxValue.
            Assert.InRange(PromptManager.Instance.Seed, 1000000000, int.MaxValue);

            // Choosing the workflow in the dropdown makes it current and shows its variables.
            var workflows = panel.Children.OfType<WorkflowSelectionControl>().Single().Children.OfType<DropDown>().Single();
            var names = workflows.DataStore.Cast<string>().ToList();
            // If that workflow is already current, the first other name is chosen first so that
            // selecting it is a real change; with no other name FindIndex would give -1.
            if (WorkflowManager.Instance.CurrentWorkflowName == "SD1.5 Edge Sketch")
                workflows.SelectedIndex = names.FindIndex(n => n != "SD1.5 Edge Sketch");
            // The dropdown is looked up again after that change instead of reusing the earlier
            // reference.
            workflows = panel.Children.OfType<WorkflowSelectionControl>().Single().Children.OfType<DropDown>().Single();
            workflows.SelectedIndex = names.IndexOf("SD1.5 Edge Sketch");
            var workflow = WorkflowManager.Instance.CurrentWorkflow;
            Assert.Equal("SD1.5 Edge Sketch", workflow.Name);

            var variables = panel.Children.OfType<WorkflowControlPanelSubDiv>().Single();
            // The steppers are told apart by decimal places, 0 for the integer and 2 for the
            // float; each Single needs exactly one matching control.
            variables.Children.OfType<NumericStepper>().Single(s => s.DecimalPlaces == 0).Value = 33;
            variables.Children.OfType<NumericStepper>().Single(s => s.DecimalPlaces == 2).Value = 0.5;
            variables.Children.OfType<TextBox>().Single().Text = "charcoal, loose lines";
            variables.Children.OfType<CheckBox>().Single().Checked = false;
            Assert.Equal(33, workflow.GetAllVariables().Single(v => v.Name == "Steps").IntValue);
            Assert.Equal(0.5f, workflow.GetAllVariables().Single(v => v.Name == "Edge strength").FloatValue);
            Assert.Equal("charcoal, loose lines", workflow.GetAllVariables().Single(v => v.Name == "Sketch style").StringValue);
            Assert.False(workflow.GetAllVariables().Single(v => v.Name == "Invert edges").BoolValue);
        }

        [Fact]
        public void EndpointDropDownSetsTheActiveEndpoint()
        {
            var panel = UiFixture.Open<ConfigPanel>();
            // Another endpoint is made active first, so choosing this one in the dropdown is a
            // change.
            ComfyRenderTests.UseEndpoint("Local_GPU");

            // Picks the dropdown whose items include that name; ?. with == true skips dropdowns
            // that have no data store.
            var endpoints = panel.Children.OfType<DropDown>().Single(d => d.DataStore?.Cast<object>().Contains("Export to ComfyUI") == true);
            endpoints.SelectedIndex = endpoints.DataStore.Cast<string>().ToList().IndexOf("Export to ComfyUI");
            Assert.Equal("Export to ComfyUI", EndpointManager.Instance.ActiveEndpoint.Name);
            ComfyRenderTests.Settled();
        }
    }
}
