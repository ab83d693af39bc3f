using System.ComponentModel;
using Eto.Forms;
using Pseudorandom.Common;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.Util;
using Rhino.UI.Controls;


namespace Pseudorandom.UI.WorkflowUI
{
    /// <summary>
    /// A class representing the seed section, showing
    /// the seed control of the workflow manager.
    /// </summary>
    internal class SeedDiv : Div
    {
        /// <summary>
        /// Manager used only to refresh this div's data context; the seed itself is handled by the
        /// nested SeedControl.
        /// </summary>
        private readonly WorkflowManager _workflowManager;

        /// <summary>
        /// Builds the collapsible "Seed" section around a single SeedControl.
        /// </summary>
        public SeedDiv()
        {
            // Div headers
            divTitle = "Seed";
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();


            //Events
            _workflowManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            // The layout must exist before WrapLayout can put it under the div header.
            Content = WrapLayout(MainLayout()); //Only needed for div

        }
        
        /// <summary>
        /// Override parent function to include functionality for sub classes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the data context is refreshed here; the layout is never rebuilt.
            DataContext = _workflowManager;
        }


        /// <summary>
        /// Override parent function to include functionality for sub classes.
        /// </summary>
        internal override Panel MainLayout()
        {
            // One stretched item, so the seed control fills the width of the section.
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = 5,
                Items =
                {
                    new StackLayoutItem(new SeedControl(), HorizontalAlignment.Stretch,expand:true) { VerticalAlignment = VerticalAlignment.Center }
                }
            };
        }

    }
}
