using System.Linq;
using Eto.Forms;
using Pseudorandom.UI.Util;
using Pseudorandom.Common.WorkflowManagement;
using System.ComponentModel;

namespace Pseudorandom.UI.WorkflowUI
{
    /// <summary>
    /// Provides UI controls for selecting Workflow modules
    /// </summary>
    internal class WorkflowSelectionControl : ManagedControl
    {
        /// <summary>
        /// Shared workflow manager that supplies the workflow names and the current selection.
        /// </summary>
        private readonly WorkflowManager _workflowManager;

        /// <summary>
        /// Constructor that subscribes to the `OnPseudorandomModelPropertyChanged` event,
        /// and populates the `Content` with a `DynamicLayout` holding a dropdown
        /// bound to the available workflows.
        /// </summary>
        public WorkflowSelectionControl()
        {
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _workflowManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            Content = MainLayout();
        }




        /// <summary>
        /// Method called when a property changed event is fired. Updates the data context for
        /// the control and enables control if the _workflowManager is not refreshing the workflow library.
        /// </summary>
        /// <param name="sender">The object that triggered the event.</param>
        /// <param name="e">The event arguments.</param>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change refreshes the data context and the enabled state, so the control
            // stays disabled while the library is refreshing.
            DataContext = _workflowManager;

            // If   refreshing the workflow library, disable the control
            if (ServiceLocatorProvider.ServiceLocator.GetLibraryManager().IsRefreshingLibraries)
            {
                Enabled = false;
            }
            else
            {
                Enabled = true;
            }
            // The dropdown is rebuilt only when the current workflow or the workflow list changes,
            // so its items follow the new list.
            if(e.PropertyName == nameof(_workflowManager.CurrentWorkflow) || e.PropertyName == nameof(_workflowManager.Workflows))
                Content = MainLayout();

        }




        /// <summary>
        /// Populate the UI with controls for selecting Workflows
        /// </summary>
        internal override Panel MainLayout()
        {
            var layout = new DynamicLayout
            {
                DefaultSpacing = new Eto.Drawing.Size(0,0),
                Padding = new Eto.Drawing.Padding(0)
            };

            // Create a new row and add the dropdown using AddRow.
            layout.AddRow(WorkflowSelectionDropdown());

            return layout;
        }


        /// <summary>
        /// Create the UI control for selecting the desired workflow
        /// </summary>
        /// <returns></returns>
        private DropDown WorkflowSelectionDropdown()
        {
            var dropdown = new DropDown();
            dropdown.DataContext = _workflowManager;
            dropdown.BindDataContext(c=> c.DataStore,(WorkflowManager m) => m.AvailableWorkflowNames,DualBindingMode.TwoWay);
            // With no workflow names available (e.g. before the library is downloaded) the default
            // is null.
            dropdown.SelectedKeyBinding.BindDataContext(Binding.Property((WorkflowManager m) => m.CurrentWorkflowName), DualBindingMode.TwoWay, defaultContextValue: _workflowManager.AvailableWorkflowNames.FirstOrDefault());
            
            return dropdown;
        }
    }
}
