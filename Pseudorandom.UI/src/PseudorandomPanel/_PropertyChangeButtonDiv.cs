/*
 * Hosts a three-tab view, Snapshot, Endpoint and Workflow, in which the tab buttons toggle the
 * visibility of three child panels inside one scroll area. The child panels are created once in
 * the constructor, and the same instances are added to each new layout. The div listens to both
 * EndpointManager and WorkflowManager. A change to server health, workflow health or the current
 * workflow rebuilds the layout and reruns CheckAndUpdateButtons, which puts "!" in front of a tab
 * label when that part isn't ready.
 */
using Pseudorandom.Common;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.EndpointUI;
using Pseudorandom.UI.PromptUI;
using Pseudorandom.UI.RenderUI;
using Pseudorandom.UI.SpatialPackageUI;
using Pseudorandom.UI.Util;
using Rhino.UI;
using System.ComponentModel;
using Eto.Forms;
using Eto.Drawing;
using SkiaSharp;

namespace Pseudorandom.UI.PseudorandomPanel
{
    internal class _PropertyChangeButtonDiv : ManagedSubDiv 
    {
        Button buttonSpatialPackage;
        Button buttonEndpointSelection;
        Button buttonWorkflowConfiguration;

        Panel spatialPackageDiv;
        Panel endpointSelectionDiv;
        Panel workflowConfigurationDiv;
        /// <summary>
        /// Bundles both managers into one object so that the single DataContext can carry them
        /// together.
        /// </summary>
        public class CompositeManagers 
        {
            public EndpointManager EndpointManager { get; set; }
            public WorkflowManager WorkflowManager { get; set; }
        }

        private readonly EndpointManager _endpointManager;
        private readonly WorkflowManager _workflowManager;
        private readonly CompositeManagers _twoManagers;

        internal _PropertyChangeButtonDiv() 
        {
            buttonSpatialPackage = new Button { Text = "Snapshot" };
            buttonEndpointSelection = new Button { Text = "Endpoint" };
            buttonWorkflowConfiguration = new Button { Text = "Workflow" };

            spatialPackageDiv = new Panel();
            endpointSelectionDiv = new Panel();
            workflowConfigurationDiv = new Panel();

            divTitle = "";
            _endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            _endpointManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _workflowManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            spatialPackageDiv = new SpatialPackageDiv();
            endpointSelectionDiv = new EndpointSelectionDiv();
            workflowConfigurationDiv = new WorkflowConfigurationDiv();           

            _twoManagers = new CompositeManagers
            {
                EndpointManager = _endpointManager,
                WorkflowManager = _workflowManager
            };

            this.Content = MainLayout();
            ControlUtil.UpdateButtonStyle(buttonSpatialPackage, true);
            // Snapshot is the starting tab. Only its button is given the active style here; the
            // other two keep their default style until a tab is clicked.
            spatialPackageDiv.Visible = true;
            endpointSelectionDiv.Visible = false;
            workflowConfigurationDiv.Visible = false;
            // Run once at start so that a missing endpoint or workflow is flagged before any
            // change event arrives.
            CheckAndUpdateButtons();
            DataContext = _twoManagers;
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reassigned on every change, including changes that do not rebuild the layout.
            DataContext = _twoManagers;
            // Only these three property names trigger a rebuild and a label refresh. A change
            // under any other name, even one CheckAndUpdateButtons reads such as ActiveEndpoint,
            // leaves the labels as they were.
            if (e.PropertyName == nameof(_endpointManager.HealthOfWorkflow)
                || e.PropertyName == nameof(_endpointManager.HealthOfServer)
                || (e.PropertyName == nameof(_workflowManager.CurrentWorkflow)))
            {
                // MainLayout adds another Click handler to each tab button on every call, so each
                // rebuild stacks one more handler per button.
                // The rebuild is wrapped with WrapLayout while the constructor sets the bare
                // layout, so the frame around the content can differ after the first rebuild.
                this.Content = WrapLayout(MainLayout());
                CheckAndUpdateButtons();
            }
        }

        internal override Panel MainLayout()
        {
            // ScaleWidth on all three cells shares the row width equally among the tab buttons.
            TableLayout tabButtonLayout = new TableLayout
            {
                Rows =
                {
                    new TableRow
                    {
                        Cells =
                        {
                            new TableCell { Control = buttonSpatialPackage, ScaleWidth = true },
                            new TableCell { Control = buttonEndpointSelection, ScaleWidth = true },
                            new TableCell { Control = buttonWorkflowConfiguration, ScaleWidth = true }
                        }
                    }
                }
            };



            var layoutForEverything = new DynamicLayout
            {
                Spacing = new Size(5, 5),
                Padding = new Padding(10)
            };
            // The same child instances are added on every rebuild. Their existing Visible flags
            // decide which one shows, so the open tab stays open after a rebuild.
            layoutForEverything.Add(spatialPackageDiv);
            layoutForEverything.Add(endpointSelectionDiv);
            layoutForEverything.Add(workflowConfigurationDiv);
            // A blank label puts a gap under the panels, followed by an empty trailing entry.
            layoutForEverything.Add(new Label { Text = " " });
            layoutForEverything.Add(null);

            // Each tab click shows its own panel, hides the other two and gives the active style
            // only to its own button.
            buttonSpatialPackage.Click += (sender, e) =>
            {
                spatialPackageDiv.Visible = true;
                endpointSelectionDiv.Visible = false;
                workflowConfigurationDiv.Visible = false;
                ControlUtil.UpdateButtonStyle(buttonSpatialPackage, true);
                ControlUtil.UpdateButtonStyle(buttonEndpointSelection, false);
                ControlUtil.UpdateButtonStyle(buttonWorkflowConfiguration, false);
            };

            buttonEndpointSelection.Click += (sender, e) =>
            {
                spatialPackageDiv.Visible = false;
                endpointSelectionDiv.Visible = true;
                workflowConfigurationDiv.Visible = false;
                ControlUtil.UpdateButtonStyle(buttonSpatialPackage, false);
                ControlUtil.UpdateButtonStyle(buttonEndpointSelection, true);
                ControlUtil.UpdateButtonStyle(buttonWorkflowConfiguration, false);
            };

            buttonWorkflowConfiguration.Click += (sender, e) =>
            {
                spatialPackageDiv.Visible = false;
                endpointSelectionDiv.Visible = false;
                workflowConfigurationDiv.Visible = true;
                ControlUtil.UpdateButtonStyle(buttonSpatialPackage, false);
                ControlUtil.UpdateButtonStyle(buttonEndpointSelection, false);
                ControlUtil.UpdateButtonStyle(buttonWorkflowConfiguration, true);
            };

            // The content is stretched to fill the viewport in both directions and drawn without a
            // border.
            Scrollable scrollableLayout = new Scrollable
            {
                Content = layoutForEverything,
                ExpandContentWidth = true,
                ExpandContentHeight = true,
                Border = BorderType.None,
                ScrollSize = new Size(150, -1)
            };

            // The tab row sits on top at its natural height, and the scroll area, as the expanding
            // item, takes the rest of the height.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(tabButtonLayout, HorizontalAlignment.Stretch),
                    new StackLayoutItem(scrollableLayout, HorizontalAlignment.Stretch, true)
                }
            };
        }

        /// <summary>
        /// Sets each tab label from current manager state, with the "!" prefix marking a part that
        /// is not ready.
        /// </summary>
        private void CheckAndUpdateButtons()
        {
            // Any one condition flags the tab. For example, a server that is ONLINE with an active
            // endpoint but reports IsHealthy false still gives "! Endpoint".
            if (_endpointManager.HealthOfServer.Status != ServerHealth.HealthStatus.ONLINE
                || _endpointManager.ActiveEndpoint == null
                || _endpointManager.HealthOfServer.IsHealthy == false)
            {
                buttonEndpointSelection.Text = "! Endpoint";
            }
            else
            {
                buttonEndpointSelection.Text = "Endpoint";
            }

            // The workflow flag combines WorkflowManager's CurrentWorkflow with EndpointManager's
            // HealthOfWorkflow, which is why this div listens to both managers.
            if (_workflowManager.CurrentWorkflow == null
                || _endpointManager.HealthOfWorkflow.IsHealthy == false)
            {
                buttonWorkflowConfiguration.Text = "! Workflow";
            }
            else
            {
                buttonWorkflowConfiguration.Text = "Workflow";
            }
        }
    }
}
