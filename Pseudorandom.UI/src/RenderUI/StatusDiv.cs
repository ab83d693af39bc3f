using System;
using Eto.Forms;
using Eto.Drawing;
using Pseudorandom.UI.Util;
using Pseudorandom.Common.EndpointManagement;
using System.ComponentModel;
using Rhino;
using Rhino.Display;
using Pseudorandom.Common.WorkflowManagement;

namespace Pseudorandom.UI.RenderUI
{
    // This div holds the status of the active endpoint and current workflow
    internal class StatusDiv : Div
    {
        // managers
        private readonly EndpointManager _endpointManager;
        private readonly WorkflowManager _workflowManager;
        private readonly CompositeManagers _twoManagers;

        // instance properties
        private Label endpointHealthLabel;
        private Label workflowHealthLabel;
        private TextArea messagesBox;

        // Class holding both managers at once, so that the content is updated when either manager changes state
        public class CompositeManagers
        {
            public EndpointManager EndpointManager { get; set; }
            public WorkflowManager WorkflowManager { get; set; }
        }

        public StatusDiv()
        {
            divTitle = "Status";

            // loading dependency injection
            _endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            _endpointManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _workflowManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            // A single DataContext object holds both managers so that bindings can reach either
            // one.
            _twoManagers = new CompositeManagers { EndpointManager = _endpointManager, WorkflowManager = _workflowManager };

            Content = WrapLayout(MainLayout());
            this.DataContext = _twoManagers;
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // I don't know why but the 'instructions' member gets wiped out whenever there is change within the manager so need to reload it.
            this.DataContext = _twoManagers;

            // Rebuilding also creates a new ActiveJobsSubDiv, which subscribes to the
            // EndpointManager again, and the earlier instance is never unsubscribed.
            if (e.PropertyName == "HealthOfWorkflow" || e.PropertyName == "HealthOfServer" || e.PropertyName == "CurrentWorkflow")
            {
                // This call updates the labels of the previous layout, and MainLayout then creates
                // new labels and checks the status again for those, on the UI thread.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    CheckAndUpdateStatus();
                    Content = WrapLayout(MainLayout());
                }));
            }
        }

        internal override Panel MainLayout()
        {
            var mainLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(10)
            };

            // The message label (with conditional visibility)
            endpointHealthLabel = ControlUtil.LabelModuleInstruction("server:");
            workflowHealthLabel = ControlUtil.LabelModuleInstruction("workflow:");
            messagesBox = new TextArea
            {
                ReadOnly = true,
                Visible = false, // Hidden by default
                Font = new Font(SystemFonts.Default().Family, SystemFonts.Default().Size-2, FontStyle.Italic)
            };

            mainLayout.AddSeparateRow(endpointHealthLabel);
            mainLayout.AddSeparateRow(workflowHealthLabel);
            mainLayout.AddSeparateRow(messagesBox);

            // Active Jobs sub-div
            mainLayout.AddSeparateRow(new ActiveJobsSubDiv());

            // This must come after the labels and messagesBox are created, because it writes into
            // them.
            CheckAndUpdateStatus();

            return mainLayout;
        }

        private void CheckAndUpdateStatus()
        {
            // Endpoint Health
            if (_endpointManager.HealthOfServer.Status == ServerHealth.HealthStatus.PENDING || _endpointManager.ActiveEndpoint == null)
            {
                endpointHealthLabel.Text = "no server selected.";
            }
            else
            {
                endpointHealthLabel.Text = $"server '{_endpointManager.ActiveEndpoint.Name}' is '{_endpointManager.HealthOfServer.Status}'";
            }

            // Workflow Health
            if (_workflowManager.CurrentWorkflow == null)
            {
                workflowHealthLabel.Text = "no workflow selected.";
            }
            else
            {
                workflowHealthLabel.Text = $"workflow '{_workflowManager.CurrentWorkflow.Name}' is '{_endpointManager.HealthOfWorkflow.Status}'";
            }


            // Both health messages are always appended, even the one for whichever part is
            // healthy.
            if (_endpointManager.HealthOfWorkflow.IsHealthy && _endpointManager.HealthOfServer.IsHealthy)
            {
                messagesBox.Visible = false;
            }
            else
            {
                messagesBox.Visible = true;
                messagesBox.Text = $"Please check the health of the server and workflow.";
                messagesBox.Text += Environment.NewLine;
                messagesBox.Text += _endpointManager.HealthOfServer.Message;
                messagesBox.Text += Environment.NewLine;
                messagesBox.Text += _endpointManager.HealthOfWorkflow.Message;
            }
        }
    }
}
