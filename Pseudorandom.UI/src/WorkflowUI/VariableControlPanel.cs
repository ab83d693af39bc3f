using System;
using System.ComponentModel;
using Eto.Forms;

using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.Util;
using System.Linq;
using Eto.Drawing;

namespace Pseudorandom.UI.WorkflowUI
{
    /// <summary>
    /// A class representing a control panel for a WorkflowVariable,
    /// that adjusts the display of the control element depending on the
    /// specific variable type
    /// </summary>
    internal class VariableControlPanel : ManagedSubDiv
    {
        /// <summary>
        /// The variable this panel edits; its Type decides which control MainLayout builds.
        /// </summary>
        private WorkflowVariable _variable;
        
        /// <summary>
        /// Content is built before the data context is set, so the controls take their start values
        /// from the object initialisers.
        /// </summary>
        internal VariableControlPanel(WorkflowVariable variable)
        {
            divTitle = "";
            _variable = variable;
            _variable.PropertyChanged += OnPseudorandomModelPropertyChanged;

            Content = MainLayout();

            DataContext = _variable;
        }

        /// <summary>
        /// Called when the Pseudorandom model that this
        /// control block is connected has a property change event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Chooses the editor from the variable type: stepper for Int and Float, dropdown or text
        /// box for String, check box for Bool. Any other type throws.
        /// </summary>
        internal override Panel MainLayout()
        {

            Control control = null;

            switch (_variable.Type)
            {
                case VariableType.Int:
                    var intStepper = new NumericStepper
                    {
                        Value = _variable.IntValue,
                        MinValue = _variable.MinInt,
                        MaxValue = _variable.MaxInt,
                    };
                    intStepper.ValueBinding.Bind(_variable, r => r.IntValue,DualBindingMode.TwoWay);
                    control = intStepper;
                    break;

                case VariableType.Float:
                    // Two decimal places with a 0.01 step, e.g. a range of 0 to 1 offers 101
                    // values.
                    var floatStepper = new NumericStepper
                    {
                        Value = _variable.FloatValue,
                        MinValue = _variable.MinFloat,
                        MaxValue = _variable.MaxFloat,
                        DecimalPlaces = 2,
                        Increment = 0.01,
                    };
                    floatStepper.ValueBinding.Bind(_variable, r => r.FloatValue, DualBindingMode.TwoWay);
                    control = floatStepper;
                    break;

                case VariableType.String:
                    // The dropdown is used only when there is at least one option; a null or empty
                    // list falls back to free text.
                    if (_variable.Options != null && _variable.Options.Count != 0)
                    {
                        var enumDropdown = new DropDown();
                        enumDropdown.DataContext = _variable;
                        enumDropdown.BindDataContext(c => c.DataStore, (WorkflowVariable v) => v.Options, DualBindingMode.TwoWay);
                        // Until the context supplies a value, the first option is shown as
                        // selected.
                        enumDropdown.SelectedKeyBinding.BindDataContext(Binding.Property((WorkflowVariable v) => v.StringValue), DualBindingMode.TwoWay, defaultContextValue: _variable.Options.First().ToString());
                        control = enumDropdown;
                    }
                    else //In the case that there are no options, we can just have a textbox.
                    {
                        var textBox = new TextBox
                        {
                            Text = _variable.StringValue
                        };

                        textBox.TextBinding.Bind(_variable, r => r.StringValue, DualBindingMode.TwoWay);
                        control = textBox;
                    }
                    break;

                case VariableType.Bool:
                    var checkBox = new CheckBox
                    {
                        Checked = _variable.BoolValue
                    };
                    checkBox.CheckedBinding.Bind(_variable, r => r.BoolValue, DualBindingMode.TwoWay);
                    control = checkBox;
                    break;

                default:
                    throw new InvalidOperationException("Unknown VariableType");
            }

            // No spacing or padding, so the control lines up flush with its label row.
            var container = new DynamicLayout
            {
                DefaultSpacing = new Size(0,0),
                Padding = new Padding(0)
            };
            container.AddRow(control);

            return container;
        }

    }
}
