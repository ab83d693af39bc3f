/*
 * Lets the user pick the render workflow and shows that workflow's controls once one is chosen.
 * The constructor takes the shared WorkflowManager from the service locator, subscribes to its
 * changes and wraps MainLayout as the content. Every change reassigns DataContext, but the whole
 * layout is rebuilt only when CurrentWorkflow or Workflows change. Changes to other properties
 * therefore keep the existing controls.
 */
namespace Pseudorandom.UI.EndpointUI
{
    using Eto.Drawing;
    using Eto.Forms;
    using Pseudorandom.Common.WorkflowManagement;
    using Pseudorandom.UI.Util;
    using Pseudorandom.UI.WorkflowUI;
    using Rhino.UI;
    using System.ComponentModel;

    /// <summary>
    /// Page for selecting and configuring the render workflow.
    /// </summary>
    internal class WorkflowConfigurationDiv : Div
    {
        private readonly WorkflowManager _workflowManager;

        public WorkflowConfigurationDiv()
        {
            this.divTitle = "Workflow";
            this._workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            this._workflowManager.PropertyChanged += this.OnPseudorandomModelPropertyChanged;
            this.Content = this.WrapLayout(this.MainLayout());
            this.DataContext = this._workflowManager;
        }

        internal override void OnPseudorandomModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.DataContext = this._workflowManager;

            // A change to CurrentWorkflow, for example, recreates the selection control and the
            // workflow panel. Any other property name only resets DataContext.
            if (e.PropertyName == nameof(this._workflowManager.CurrentWorkflow) || e.PropertyName == nameof(this._workflowManager.Workflows))
            {
                this.Content = this.WrapLayout(this.MainLayout());
            }
        }

        internal override Panel MainLayout()
        {
            // main layout
            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10),
            };

            // A fresh selection control is created on each rebuild.
            layout.AddRow(new WorkflowSelectionControl());
            Label desc = new Label();
            desc.Wrap = WrapMode.Word;
            Panel workflowControlPanel = new Panel();
            // With a workflow selected, the empty panel is replaced by the workflow's control
            // panel and desc becomes null, so the row added for desc is null. Without one, the
            // instruction label is shown and the empty panel stays.
            if (this._workflowManager.CurrentWorkflow != null)
            {
                workflowControlPanel = new WorkflowControlPanelSubDiv();
                desc = null;
            }
            else
            {
                // label saying select a workflow
                desc = ControlUtil.LabelModuleInstruction("Workflows are instructions for how to render an image.\nPlease select one to render.");
            }

            layout.AddRow(desc);
            layout.AddRow(workflowControlPanel);
            return layout;
        }
    }
}
