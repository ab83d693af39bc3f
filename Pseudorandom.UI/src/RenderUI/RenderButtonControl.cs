using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.Util;
using Rhino;
using System;
using System.ComponentModel;

namespace Pseudorandom.UI.RenderUI
{
    // This class controls the Render button, to enable it when all conditions are ready, and to disable it otherwise.
    // Behind the scenes, it holds all state managers: Endpoint, Workflow, and SpatialPackage.
    internal class RenderButtonControl : ManagedControl
    {
        // Mangers accessed via Service Locator
        private readonly EndpointManager _endpointManager;
        private readonly WorkflowManager _workflowManager;
        private readonly SnapshotManager _spatialPackageManager;
        private readonly ResultManager _resultManager;

        // instance members
        private Button renderButton;
        private int buttonHeight;
        private string disabledMessage = string.Empty; // used to tell the user why the button is disabled

        /// <summary>
        /// CheckAndUpdateStatus runs before Content is assigned, so the button already has its
        /// handler, icon and tooltip when it first shows.
        /// </summary>
        public RenderButtonControl(int height = 24)
        {
            // loading dependency injection
            _endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            _endpointManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _workflowManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _resultManager = ServiceLocatorProvider.ServiceLocator.GetResultManager();

            buttonHeight = height;
            var content = MainLayout();
            CheckAndUpdateStatus();
            Content = content;
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Each health or workflow change builds a new Button with no click handlers, so
            // CheckAndUpdateStatus must run afterwards to attach one. Both run on the UI thread.
            if (e.PropertyName == "HealthOfWorkflow" || e.PropertyName == "HealthOfServer" || e.PropertyName == "CurrentWorkflow")
            {
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    Content = MainLayout();
                    CheckAndUpdateStatus();
                }));
            }
        }

        internal override Panel MainLayout()
        {
            
            var mainLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 0),   // -- Remove internal padding
                Padding = new Padding(0)           // -- Remove external padding
            };
            
            renderButton = new Button
            {
                Text = "Render",
                Image = ImageUtil.LoadAndResizeIcon(ImageResources.Render_disabled_64, 64, 64),
                ImagePosition = ButtonImagePosition.Left,
                Height = buttonHeight,
                MinimumSize = new Size(128, buttonHeight),
            };

            mainLayout.AddSeparateRow(renderButton);

            return mainLayout;
        }

        /// <summary>
        /// Removing both handlers before adding one keeps exactly one click handler attached,
        /// however often the state flips.
        /// </summary>
        private void EnableButton(Button button)
        {
            // remove handlers for clicking disabled button
            renderButton.Click -= HandleDisabledButtonClick;
            // remove handlers for clicking enabled button
            renderButton.Click -= HandleEnabledButtonClick;
            // add handlers for clicking enabled button
            renderButton.Click += HandleEnabledButtonClick;

            // change image
            renderButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.Render_64, 64, 64);

            // add tooltip
            var tooltip = string.Empty;

            // This is reached only when both health checks pass, and it assumes ActiveEndpoint is
            // non-null at that point.
            if (_endpointManager.ActiveEndpoint.IsPackageExportEndpoint)
            {
                tooltip = $"Export snapshot to '{_endpointManager.ActiveEndpointName}'";
            }
            else
            {
                tooltip = $"Render workflow '{_workflowManager.CurrentWorkflowName}' on '{_endpointManager.ActiveEndpointName}'";
            }
            button.ToolTip = tooltip;
        }

        private void DisableButton(Button button)
        {
            // remove handlers for clicking disabled button
            renderButton.Click -= HandleDisabledButtonClick;
            // remove handlers for clicking enabled button
            renderButton.Click -= HandleEnabledButtonClick;
            // add handlers for clicking disabled button
            renderButton.Click += HandleDisabledButtonClick;

            // change image
            renderButton.Image = ImageUtil.LoadAndResizeIcon(ImageResources.Render_disabled_64, 64, 64);

            // add tooltip
            button.ToolTip = disabledMessage;
        }

        private void HandleEnabledButtonClick(object sender, EventArgs e)
        {
            _endpointManager.RenderToActiveEndpoint();
        }

        private void HandleDisabledButtonClick(object sender, EventArgs e)
        {
            MessageBox.Show(disabledMessage, "Action Unavailable", MessageBoxButtons.OK, MessageBoxType.Warning, MessageBoxDefaultButton.Default);
        }

        private void CheckAndUpdateStatus()
        {
            // The message is cleared first so a stale reason never survives; if no branch below
            // matches, the disabled tooltip is empty.
            disabledMessage = string.Empty;

            // if everything is ready, enable the button
            if (_endpointManager.HealthOfWorkflow.IsHealthy && _endpointManager.HealthOfServer.IsHealthy)
            {
                EnableButton(renderButton);
                return; // return cuz everything is good
            }

            // if not ready, disable the button
            if (_endpointManager.HealthOfServer.Status == ServerHealth.HealthStatus.PENDING || _endpointManager.ActiveEndpoint == null)
            {
                disabledMessage = "no endpoint selected.";
            }
            else if (!_endpointManager.HealthOfServer.IsHealthy)
            {
                disabledMessage = _endpointManager.HealthOfServer.Message;
            }
            else if (_workflowManager.CurrentWorkflow == null)
            {
                disabledMessage = "no workflow selected.";
            }
            else if (!_endpointManager.HealthOfWorkflow.IsHealthy)
            {
                disabledMessage = _endpointManager.HealthOfWorkflow.Message;
            }
            DisableButton(renderButton);
        }
    }
}
