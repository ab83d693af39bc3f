/*
 * Shows a "Snapshot" group box tied to the snapshot manager. When no snapshot exists it offers a
 * Capture button; when one does, it offers Details, Clear and an image view. The constructor
 * subscribes to the manager's PropertyChanged, and every change rebuilds the whole content through
 * MainLayout. MainLayout first calls UpdateSpatialPackagePanel to refill the button, instruction
 * and image fields, then lays them out. The auto-capture checkbox is bound to the manager, and a
 * view dropdown is built only while auto-capture is on.
 */
using System.ComponentModel;
using System.Linq;
using Eto.Forms;
using Rhino;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.Util;
using SkiaSharp;
using static Pseudorandom.UI.Util.ImageUtil;

namespace Pseudorandom.UI.SpatialPackageUI;

internal class SpatialPackageDiv : Div
{
    private readonly SnapshotManager _spatialPackageManager;
    private Button captureButton;
    private Button detailsButton;
    private Button clearButton;
    private Label instruction;

    private TableLayout buttonLayout;

    /// <summary>
    /// Replaced on the first MainLayout call: it holds the image sub-div when a snapshot exists and
    /// null otherwise.
    /// </summary>
    private Panel imageViewSubDiv = new Panel();

    public SpatialPackageDiv()
    {
        divTitle = "Snapshot";

        // Setup data and monitoring change events
        _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
        // A change to any property of the manager triggers a full rebuild of the content,
        // whichever property it is.
        _spatialPackageManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

        this.Content = WrapLayout(MainLayout());
        this.DataContext = _spatialPackageManager;
    }

    internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Resetting DataContext before the rebuild keeps the new dropdown's DataContext binding
        // pointed at the manager.
        this.DataContext = _spatialPackageManager;
        this.Content = WrapLayout(MainLayout());
    }


    internal override Panel MainLayout()
    {
        DynamicLayout layout = new DynamicLayout
        {
            DefaultSpacing = new Eto.Drawing.Size(5, 5),
            Padding = new Eto.Drawing.Padding(10)
        };

        // Must run before the AddRow calls below, because it assigns buttonLayout, instruction and
        // imageViewSubDiv, which they read.
        UpdateSpatialPackagePanel();

        layout.AddRow(buttonLayout);
        layout.AddRow(instruction);
        layout.AddRow(UpdateCaptureAtRenderTimeCheckbox());
        layout.AddRow(imageViewSubDiv);

        return layout;
    }


    private StackLayout UpdateCaptureAtRenderTimeCheckbox()
    {
        var checkBox = new CheckBox { ID = "updateCaptureCheckBox", Text = "auto-capture when rendering" };
        checkBox.Bind(cb => cb.Checked, _spatialPackageManager, spm => spm.UpdateCaptureAtRenderTime);

        DropDown viewSelectionDropDown = null;
        // While auto-capture is off, the dropdown's StackLayout item gets null. Ticking the bound
        // checkbox shows the dropdown only when the manager raises PropertyChanged and the panel
        // is rebuilt.
        if (_spatialPackageManager.UpdateCaptureAtRenderTime)
        {
            var viewNames = RhinoDoc.ActiveDoc.Views.Select(v => v.MainViewport.Name).ToArray();

            viewSelectionDropDown = new DropDown();

            // This fixed first entry's key is the fallback selection when the manager stores no
            // view name.
            viewSelectionDropDown.Items.Add(new ListItem { Text = "Current View", Key = "PR_Current_View" });
            foreach (var viewName in viewNames)
            {
                viewSelectionDropDown.Items.Add(new ListItem { Text = viewName, Key = viewName });
            }

            // The two-way binding writes the chosen item's key, either a viewport name or the
            // current-view key, back to Viewname.
            viewSelectionDropDown.SelectedKeyBinding.BindDataContext(Eto.Forms.Binding.Property((SnapshotManager spm) => spm.Viewname), DualBindingMode.TwoWay, null, _spatialPackageManager.Viewname);
            viewSelectionDropDown.SelectedKey = _spatialPackageManager.Viewname ?? "PR_Current_View";
        }


        // Create the layout with the checkbox
        return new StackLayout
        {
            Orientation = Orientation.Vertical,
            HorizontalContentAlignment = HorizontalAlignment.Stretch, // Ensures items stretch horizontally
            VerticalContentAlignment = VerticalAlignment.Stretch, // Ensures items stretch vertically
            Items = {
                new StackLayoutItem(checkBox, HorizontalAlignment.Stretch, false),
                new StackLayoutItem(viewSelectionDropDown, HorizontalAlignment.Stretch, true)
            }
        };
    }

    private void UpdateSpatialPackagePanel()
    {
        // The snapshot's presence decides the whole control set. With a snapshot there is no
        // instruction label; without one there is no image sub-div.
        if (_spatialPackageManager.CurrentSnapshot != null)
        {
            detailsButton = new Button { Text = "Details" };
            detailsButton.Click += (sender, e) => OnEditDialogClick();

            clearButton = new Button { Text = "Clear" };
            clearButton.Click += (sender, e) => _spatialPackageManager.ClearSnapshot();

            buttonLayout = new TableLayout();
            buttonLayout.Rows.Add(new TableRow(
                    new TableCell(detailsButton, true),
                    new TableCell(clearButton, true)
                ));


            instruction = null;

            imageViewSubDiv = new SpatialPackageImageViewSubDiv(_spatialPackageManager.CurrentSnapshot);

        }
        else
        {
            captureButton = new Button { Text = "Capture" };
            // The click handlers only call the manager and never touch the layout themselves; any
            // refresh comes from the PropertyChanged rebuild.
            captureButton.Click += (sender, e) => _spatialPackageManager.CapturePackageFrom3dModel();

            buttonLayout = new TableLayout();
            buttonLayout.Rows.Add(new TableRow(
                    new TableCell(captureButton, true)
                ));


            instruction = ControlUtil.LabelModuleInstruction("Snapshots store semanticly-rich information about your 3d model.");

            imageViewSubDiv = null;

        }
    }

    private void OnEditDialogClick()
    {
        var dialog = new SpatialPackageEditDialog();
        // ShowModal blocks until the dialog closes.
        dialog.ShowModal();
    }
}
