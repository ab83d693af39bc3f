/*
 * Shows the active inference endpoint's server health message above a "Ping" button. The
 * constructor takes the shared EndpointManager from the service locator, subscribes to its
 * PropertyChanged, builds the layout and only then sets DataContext. The health label binds to the
 * manager directly, so it follows HealthOfServer.Message without this class copying any text. Ping
 * awaits ReloadActiveEndpoint; whatever that call changes on the manager reaches the label only
 * through the binding.
 */
namespace Pseudorandom.UI.EndpointUI
{
    using Eto.Drawing;
    using Eto.Forms;
    using Pseudorandom.Common;
    using Pseudorandom.Common.EndpointManagement;
    using Pseudorandom.UI.Util;
    using Rhino.UI.Controls;
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Page for displaying inference endpoint configuration.
    /// </summary>
    internal class EndpointAPIDetailsDiv : Div
    {
        private readonly EndpointManager _endpointManager;

        public EndpointAPIDetailsDiv()
        {
            this._endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            // Every manager property change reassigns the same manager as DataContext.
            this._endpointManager.PropertyChanged += this.OnPseudorandomModelPropertyChanged;
            this.Content = this.MainLayout();
            this.DataContext = this._endpointManager;
        }

        internal override void OnPseudorandomModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.DataContext = this._endpointManager;
        }

        internal override Panel MainLayout()
        {
            Button reloadStatusBtn = new Button();
            reloadStatusBtn.Text = "Ping";
            reloadStatusBtn.Click += this.OnReloadButtonClick;

            // main layout
            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(0),
            };
            layout.AddRow(new Divider { Width = 1 });
            layout.AddRow(this.ServerHealthPanel());
            layout.AddRow(reloadStatusBtn);
            // A null row in a DynamicLayout takes up the leftover height, which keeps the rows
            // above it pinned to the top.
            layout.AddRow(null);
            return layout;
        }

        private StackLayout ServerHealthPanel()
        {
            Label healthLabel = new Label
            {
                VerticalAlignment = VerticalAlignment.Top,
                TextAlignment = TextAlignment.Left,
            };
            // The string path reads through HealthOfServer to its Message. The source is the
            // manager itself, not DataContext.
            healthLabel.Bind<string>("Text", this._endpointManager, "HealthOfServer.Message");

            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(healthLabel, HorizontalAlignment.Stretch, expand: true),
                },
            };
        }

        /// <summary>
        /// Click handlers return void, so the handler is async void. The await keeps the UI thread
        /// free while the endpoint reloads.
        /// </summary>
        private async void OnReloadButtonClick(object sender, EventArgs e)
        {
            await this._endpointManager.ReloadActiveEndpoint();
        }
    }
}
