/*
 * Builds the "Workflow Variables" section for the workflow manager's current workflow. If there is
 * no workflow or the workflow has no variables, it shows a single label. Otherwise it shows the
 * workflow's description above a table with one row per variable, pairing the variable's name with
 * a VariableControlPanel editor. The workflow is captured once and the layout is built once in the
 * constructor.
 */
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.UI.Util;
using Pseudorandom.Common.WorkflowManagement;
using Rhino.UI.Controls;

namespace Pseudorandom.UI.WorkflowUI
{
    /// <summary>
    /// A class representing an section of the UI containing
    /// all of the workflow control panels, which themselves are
    /// just grouped fields containing control element to set
    /// the value of the variable within the current Workflow
    /// selected.
    /// </summary>
    internal class WorkflowControlPanelSubDiv : ManagedSubDiv
    {
        /// <summary>
        /// Read once from the workflow manager in the constructor. It may be null, and MainLayout
        /// then shows a placeholder.
        /// </summary>
        private Workflow _workflow;
        public WorkflowControlPanelSubDiv()
        {
            //Div headers
            divTitle = "Workflow Variables";

            //Initialise Workflow and subscribe to updates
            _workflow = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager().CurrentWorkflow;
            // The handler is subscribed only when a workflow exists, since a null workflow has no
            // events.
            if (_workflow != null)
                _workflow.PropertyChanged += OnPseudorandomModelPropertyChanged;

            // The editors inside this layout bind directly to their own variables, not through
            // this control's DataContext.
            Content = MainLayout();

            DataContext = _workflow;
        }


        /// <summary>
        /// Reassigns the same captured workflow and leaves Content as it is, so variables added or
        /// removed later produce no new rows.
        /// </summary>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            DataContext = _workflow;
        }

        internal override Panel MainLayout()
        {
            // With no current workflow, only a placeholder label is returned, with no description.
            if (_workflow == null)
            {
                var label = new Label
                {
                    Text = "no active workflow",
                    VerticalAlignment = VerticalAlignment.Center
                };
                return new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem(label, HorizontalAlignment.Stretch, expand:true)
                    }
                };
            }

            // Builds a label from the workflow's Description text, to sit above the variable
            // table.
            var description = ControlUtil.LabelModuleInstruction(_workflow.Description);

            var controlPanels = new TableLayout();

            // With zero variables, a label replaces both the description and the table.
            if(_workflow.GetVariableCount() == 0)
            {
                var label = new Label
                {
                    Text = "no variables",
                    VerticalAlignment = VerticalAlignment.Center
                };
                return new StackLayout
                {
                    Orientation = Orientation.Vertical,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                    Items =
                    {
                        new StackLayoutItem(label, HorizontalAlignment.Stretch, expand:false)
                    } 
                };
            }
            controlPanels = WorkflowControlPanels();

            // Stacks three items: the description at its natural height, the table stretched to
            // fill the remaining height, and a one-space label as a bottom spacer.
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(description, HorizontalAlignment.Stretch, expand:false),
                    new StackLayoutItem(controlPanels, HorizontalAlignment.Stretch, expand:true),
                    new StackLayoutItem(new Label {Text = " "}, HorizontalAlignment.Stretch, expand:false)
                }
            };
        }

        /// <summary>
        /// Adds two rows per variable, a thin separator and then a name/editor row, plus one
        /// closing separator. For example, three variables give 3×2+1 = 7 rows.
        /// </summary>
        public TableLayout WorkflowControlPanels()
        {
            var layout = new TableLayout
            {
                Spacing = new Size(0,0),
                Padding = new Padding(0)
            };

            // Uses each binding string as a key to look up its variable, so the row order follows
            // the order the workflow returns those strings.
            foreach (var key in _workflow.GetVariableBindingStrings())
            {
                var variable = _workflow.GetVariable(key);

                // Create the label for the key
                var label = new Label
                {
                    Text = variable.Name,
                    VerticalAlignment = VerticalAlignment.Center,
                    Wrap = WrapMode.None
                };

                // Create the control element based on the value type
                Panel controlElement = new VariableControlPanel(variable);

                // Add a new row for the key-value pair
                layout.Rows.Add(new TableRow(new LabelSeparator{Height=1, Width=-1}));
                // The name cell scales with the table width while the editor cell keeps its
                // natural width, so extra horizontal space goes to the name column.
                layout.Rows.Add(new TableRow(new TableCell(label,scaleWidth:true), new TableCell(controlElement, scaleWidth:false)));
            }
            // A closing separator frames the last variable row like the ones above it.
            layout.Rows.Add(new TableRow(new LabelSeparator{Height=1, Width=-1}));

            return layout;
        }
        
    }
}
