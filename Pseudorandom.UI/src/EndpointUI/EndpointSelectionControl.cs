/*
 * A dropdown lets the user pick the active endpoint by name from the endpoint manager, which is
 * fetched once from the service locator and shared by the constructor, the bindings and the change
 * handler. The layout is built once; manager property changes only reassign the DataContext and
 * toggle whether the control is enabled, based on server health.
 */
namespace Pseudorandom.UI.EndpointUI
{
    using Eto.Forms;
    using Pseudorandom.Common;
    using Pseudorandom.Common.EndpointManagement;
    using Pseudorandom.UI.Util;
    using System.ComponentModel;
    using System.Linq;

    internal class EndpointSelectionControl : ManagedControl
    {
        private readonly EndpointManager _endpointManager;

        public EndpointSelectionControl()
        {
            this._endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            this._endpointManager.PropertyChanged += this.OnPseudorandomModelPropertyChanged;
            // The constructor does not set this control's DataContext, so it stays unassigned
            // until the manager raises its first property change.
            this.Content = this.MainLayout();
        }

        internal override void OnPseudorandomModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.DataContext = this._endpointManager;

            // The dropdown is disabled while the server reports Offline, and enabled for every
            // other status.
            if (this._endpointManager.HealthOfServer.Status == ServerHealth.HealthStatus.OFFLINE)
            {
                this.Enabled = false;
            }
            else
            {
                this.Enabled = true;
            }
        }

        internal override Panel MainLayout()
        {
            // main layout
            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Eto.Drawing.Size(0, 0),
                Padding = new Eto.Drawing.Padding(0),
            };
            layout.AddRow(this.EndpointSelectionDropdown());
            return layout;
        }

        private DropDown EndpointSelectionDropdown()
        {
            DropDown ddl = new DropDown();
            // The dropdown gets its own DataContext so its bindings resolve against the manager
            // right away, without waiting for the first change event.
            ddl.DataContext = this._endpointManager;

            // This is a one-way binding: the list of names follows the manager, but picking an
            // entry here does not write back through this binding.
            ddl.BindDataContext(
                c => c.DataStore,
                (EndpointManager m) => m.AvailableEndpointNames,
                DualBindingMode.OneWay);
            // Picking an entry writes ActiveEndpointName back to the manager. The first available
            // name is read once, at build time, and passed as the last argument; it is null if the
            // list is empty then.
            ddl.SelectedKeyBinding
                .BindDataContext(
                    Binding.Property((EndpointManager m) => m.ActiveEndpointName),
                    DualBindingMode.TwoWay,
                    null,
                    this._endpointManager.AvailableEndpointNames.FirstOrDefault());
            return ddl;
        }
    }
}
