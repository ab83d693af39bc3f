using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.Util;
using System.ComponentModel;

namespace Pseudorandom.UI.SpatialPackageUI
{
    /// <summary>
    /// UI component that displays spatial package metadata in a grid layout.
    /// </summary>
    internal class SpatialPackageGridViewSubDiv : ManagedSubDiv
    {
        /// <summary>
        /// The spatial package being displayed in the grid view.
        /// </summary>
        private Snapshot _spatialPackage;

        /// <summary>
        /// Initializes a new instance of the SpatialPackageGridViewSubDiv class.
        /// </summary>
        /// <param name="spatialPackage">The spatial package to display</param>
        public SpatialPackageGridViewSubDiv(Snapshot spatialPackage)
        {
            divTitle = "Spatial Package Info";
            _spatialPackage = spatialPackage;
            // The handler stays attached to the package for as long as the package lives; nothing
            // shown here detaches it.
            _spatialPackage.PropertyChanged += OnPseudorandomModelPropertyChanged;

            this.Content = WrapLayout(MainLayout());
        }

        /// <summary>
        /// Handles property change events from the underlying SpatialPackage.
        /// </summary>
        /// <param name="sender">The event sender</param>
        /// <param name="e">The event arguments</param>
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // The DataContext is set again on every change, even when no rebuild follows.
            this.DataContext = _spatialPackage;
            // Only the three prompts shown here trigger a rebuild; the text boxes are not bound,
            // so a full rebuild is the only way they pick up new values.
            if (e.PropertyName == "NegativePrompt" || e.PropertyName == "StylePrompt" || e.PropertyName == "ScenePrompt")
            {
                this.Content = WrapLayout(MainLayout());
            }
        }

        /// <summary>
        /// Creates the main layout containing spatial package information controls.
        /// </summary>
        /// <returns>Panel containing the main layout</returns>
        internal override Panel MainLayout()
        {
            var dynLayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };

            dynLayout.AddRow(SpatialPackageInfoExpander());
            // A null row takes up the extra space, keeping the info at the top.
            dynLayout.AddRow(null);


            return dynLayout;
        }

        /// <summary>
        /// Creates the expandable section for spatial package information.
        /// </summary>
        /// <returns>StackLayout containing package information</returns>
        private StackLayout SpatialPackageInfoExpander()
        {
            TableLayout spatialPackageInfo = new TableLayout()
            {
                Rows =
                {
                    new TableRow
                    {
                        Cells ={
                            new TableCell(new Label {Text = "Negative"}, false),
                            new TableCell(new TextBox(){ Text = _spatialPackage.NegativePrompt, Enabled = false}, true)
                        }
                    },
                                        new TableRow
                    {
                        Cells ={
                            new TableCell(new Label {Text = "Style"}, false),
                            new TableCell(new TextBox(){ Text = _spatialPackage.StylePrompt, Enabled = false}, true)
                        }
                    },
                                        new TableRow
                    {
                        Cells ={
                            new TableCell(new Label {Text = "Scene"}, false),
                            new TableCell(new TextBox(){ Text = _spatialPackage.ScenePrompt, Enabled = false}, true)
                        }
                    }
                    
                },
            };

            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                Items =
                {
                   new StackLayoutItem(spatialPackageInfo, HorizontalAlignment.Stretch),
                }
            };
        }
    }
}
