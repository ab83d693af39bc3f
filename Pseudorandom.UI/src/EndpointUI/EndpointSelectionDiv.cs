namespace Pseudorandom.UI.EndpointUI
{
    using Eto.Drawing;
    using Eto.Forms;
    using Pseudorandom.Common.EndpointManagement;
    using Pseudorandom.Common.EndpointManagement.PackageExport;
    using Pseudorandom.UI.Util;
    using System.ComponentModel;

    /// <summary>
    /// Displays endpoint configuration section.
    /// </summary>
    internal class EndpointSelectionDiv : Div
    {
        private readonly EndpointManager _endpointManager;

        public EndpointSelectionDiv()
        {
            this.divTitle = "Endpoint";
            this._endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            this._endpointManager.PropertyChanged += this.OnPseudorandomModelPropertyChanged;
            this.Content = this.WrapLayout(this.MainLayout());
            this.DataContext = this._endpointManager;
        }

        internal override void OnPseudorandomModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.DataContext = this._endpointManager;

            // The whole section is disabled while the server is Offline, including the nested
            // selection control.
            if (this._endpointManager.HealthOfServer.Status == ServerHealth.HealthStatus.OFFLINE)
            {
                this.Enabled = false;
            }
            else
            {
                this.Enabled = true;
            }

            // The layout is rebuilt only when the active endpoint changes, because the kind of
            // details page depends on which endpoint is active. Other property changes only
            // refresh the bindings.
            if (e.PropertyName == nameof(this._endpointManager.ActiveEndpoint))
            {
                this.Content = this.WrapLayout(this.MainLayout());
            }
        }

        internal override Panel MainLayout()
        {
            // main layout
            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Eto.Drawing.Size(5, 5),
                Padding = new Eto.Drawing.Padding(10),
            };

            layout.AddRow(new EndpointSelectionControl());

            // With no active endpoint, an instruction is shown in place of the description.
            if (this._endpointManager.ActiveEndpoint != null)
            {
                layout.AddRow(this.EndpointDescriptionLabel());
            }
            else
            {
                // label sayig select an endpoint
                layout.AddRow(ControlUtil.LabelModuleInstruction("Endpoints handle the rendering of your image. Select one above."));
            }

            // Evaluate whether we need to show additional endpoint config options, or display an instruction to select one.
            if (this._endpointManager.ActiveEndpoint != null)
            {
                // we either show config for an API endpoint or a package exporter endpoint
                if (this._endpointManager.ActiveEndpoint.IsPackageExportEndpoint)
                {
                    // The cast depends on IsPackageExportEndpoint being true only for
                    // EndpointBasePackageExporter instances. It throws if the flag and the type
                    // disagree.
                    layout.AddRow(new EndpointPackageDetailsDiv((EndpointBasePackageExporter)this._endpointManager.ActiveEndpoint));
                }
                else
                {
                    // The API details page reads the active endpoint from the manager instead of
                    // taking it as a parameter.
                    layout.AddRow(new EndpointAPIDetailsDiv());
                }
            }

            return layout;
        }

        private Label EndpointDescriptionLabel()
        {
            // The label starts empty, and the binding fills it from the description of whichever
            // endpoint is active.
            Label endpointLabel = ControlUtil.LabelModuleInstruction(string.Empty);
            endpointLabel.Bind<string>("Text", this._endpointManager, "ActiveEndpoint.Description");
            return endpointLabel;
        }
    }
}
