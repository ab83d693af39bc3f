/*
 * Shows one instruction line saying whether a render can start. It combines the capture state from
 * SnapshotManager, server and workflow health and active jobs from EndpointManager, and the
 * selected workflow from WorkflowManager. It subscribes to all three managers, and each listed
 * property change throws away the old label and builds a fresh layout. MainLayout reads the
 * managers every time it runs, so the text reflects their state at the moment of that rebuild.
 */
using Eto.Forms;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.Util;
using Rhino;
using System;
using System.ComponentModel;
using Eto.Drawing;

namespace Pseudorandom.UI.RenderUI
{
    // This class displays the render module instructions
    // This class holds all state managers: Endpoint, Workflow, and SpatialPackage.
    internal class RenderStatusControl : ManagedControl
    {
        // instance properties
        private readonly EndpointManager _endpointManager;
        private readonly WorkflowManager _workflowManager;
        private readonly SnapshotManager _spatialPackageManager;

        public RenderStatusControl()
        {
            // loading dependency injection
            _endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            _endpointManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _workflowManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _spatialPackageManager.PropertyChanged += OnPseudorandomModelPropertyChanged;


            Content = MainLayout();
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only these property names can change the text; other notifications leave the current
            // label in place.
            if (e.PropertyName == "IsCapturing"
                || e.PropertyName == "HealthOfWorkflow" 
                || e.PropertyName == "HealthOfServer" 
                || e.PropertyName == "CurrentWorkflow" 
                || e.PropertyName == "ActiveJobs"
                || e.PropertyName == "Job.Status"
                )
            {
                // The rebuild is queued on Rhino's UI thread, so Content is replaced there
                // whichever thread raised the event; Invalidate then asks for a repaint of the new
                // layout.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    Content = MainLayout();
                    Content.Invalidate();
                }));
            }
        }

        internal override Panel MainLayout()
        {
            // Define the text
            var text = string.Empty;

            // if the snapshot is happening
            if (_spatialPackageManager.IsCapturing)
            {
                // Capturing is checked first, so a snapshot in progress hides both the ready text
                // and any not-ready reason.
                text = "taking snapshot of model.";
            }
            // if everything is ready
            else if (_endpointManager.HealthOfWorkflow.IsHealthy && _endpointManager.HealthOfServer.IsHealthy)
            {
                // A null from OldestActiveJob(true) counts as no job in progress; otherwise the
                // text shows that job's status and message, as in "rendering: job <Status> -
                // <StatusMessage>".
                var activeJob = _endpointManager.OldestActiveJob(true);
                // if no jobs are happening
                if (activeJob == null)
                {
                    text = "ready to render!";
                }
                // if a job is happening
                else
                {
                    text = $"rendering: job {activeJob.Status} - {activeJob.StatusMessage}";
                }
                
            }
            // if not ready
            else if (_endpointManager.HealthOfServer.Status == ServerHealth.HealthStatus.PENDING || _endpointManager.ActiveEndpoint == null)
            {
                // A PENDING server status or a missing endpoint is reported before the server
                // health message, so with no endpoint this cause wins over any unhealthy-server
                // text.
                text = "not ready: no endpoint selected.";
            }
            else if (!_endpointManager.HealthOfServer.IsHealthy)
            {
                text = "not ready: " + _endpointManager.HealthOfServer.Message;
            }
            else if (_workflowManager.CurrentWorkflow == null)
            {
                text = "not ready: no workflow selected.";
            }
            else if (!_endpointManager.HealthOfWorkflow.IsHealthy)
            {
                text = "not ready: " + _endpointManager.HealthOfWorkflow.Message;
            } 
            else
            {
                // When both health values are healthy, the ready branch runs instead, so this text
                // shows only if the health values read differently across the checks above.
                text = "how did we get here?";
            }

            Label textLabel = ControlUtil.LabelModuleInstruction(text);

            var statusMessageDiv = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 0),   // -- Remove internal padding
                Padding = new Padding(0)           // -- Remove external padding
            };
            statusMessageDiv.Add(textLabel);

            return statusMessageDiv;
        }
    }
}
