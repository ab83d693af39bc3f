/*
 * Edits the export folder of one package-exporter endpoint supplied by the caller. The constructor
 * stores that exporter, subscribes to its PropertyChanged, builds the layout and then sets it as
 * DataContext. The path text box is bound to the exporter's PackageExportPath. The folder button
 * does not write the text directly: it opens a folder dialog, checks the chosen path with
 * FilesysUtil.IsValidDirectory and, if it passes, assigns it to PackageExportPath, from where the
 * binding shows it. A cancelled dialog or a rejected folder leaves the path unchanged.
 */
namespace Pseudorandom.UI.EndpointUI
{
    using Eto.Drawing;
    using Eto.Forms;
    using Pseudorandom.Common;
    using Pseudorandom.Common.EndpointManagement;
    using Pseudorandom.Common.EndpointManagement.PackageExport;
    using Pseudorandom.Common.Util;
    using Pseudorandom.UI.Util;
    using Rhino.UI.Controls;
    using System;
    using System.ComponentModel;
    using System.Linq.Expressions;

    /// <summary>
    /// Displays package exporter configuration as an expanded version for selected exporter.
    /// </summary>
    internal class EndpointPackageDetailsDiv : Div
    {
        /// <summary>
        /// Supplied by the caller. EndpointSelectionDiv creates a new instance of this div, around
        /// the current active endpoint, each time it rebuilds.
        /// </summary>
        private readonly EndpointBasePackageExporter _endpoint;

        public EndpointPackageDetailsDiv(EndpointBasePackageExporter ept)
        {
            this._endpoint = ept;
            this._endpoint.PropertyChanged += this.OnPseudorandomModelPropertyChanged;
            this.Content = this.MainLayout();
            this.DataContext = this._endpoint;
        }

        internal override void OnPseudorandomModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            this.DataContext = this._endpoint;
        }

        internal override Panel MainLayout()
        {
            // main layout
            DynamicLayout layout = new DynamicLayout
            {
                DefaultSpacing = new Size(5, 5),
                Padding = new Padding(0),
            };
            layout.AddRow(new Divider { Width = 1 });
            layout.AddRow(this.SavePathPanel());
            layout.AddRow(null);
            return layout;
        }

        private StackLayout SavePathPanel()
        {
            Button changeDirectoryBtn = new Button();
            TextBox pathTextBox = new TextBox();
            // The text box and button are created here and handed to SavePathLayout for
            // arrangement, so that the binding and click handler can be attached to the same
            // instances afterwards.
            TableRow directoryTableRow = ControlUtil.SavePathLayout(pathTextBox, changeDirectoryBtn);
            // Bound through an expression on the exporter object, not through DataContext.
            pathTextBox.TextBinding.Bind(this._endpoint, e => e.PackageExportPath);
            changeDirectoryBtn.Click += this.OnSelectPathClick;

            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(directoryTableRow, HorizontalAlignment.Stretch, expand: true),
                },
            };
        }

        private void OnSelectPathClick(object sender, EventArgs e)
        {
            // The using block disposes the dialog once the selection has been read.
            using (var dialog = new SelectFolderDialog())
            {
                dialog.Title = "Select Export Path";
                // Passing this as the owner parents the modal dialog to this control.
                var result = dialog.ShowDialog(this);
                if (result == DialogResult.Ok)
                {
                    string selectedPath = dialog.Directory;
                    // Only a path that passes the check is stored; any other choice shows a
                    // warning and leaves PackageExportPath as it was.
                    if (FilesysUtil.IsValidDirectory(selectedPath))
                    {
                        this._endpoint.PackageExportPath = selectedPath;
                    }
                    else
                    {
                        // warning dialog
                        MessageBox.Show("Invalid directory path selected.", MessageBoxType.Warning);
                    }
                }
            }
        }
    }
}
