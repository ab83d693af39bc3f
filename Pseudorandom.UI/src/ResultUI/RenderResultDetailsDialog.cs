/*
 * Shows one render result at full screen size, with its image on the left and a control column on
 * the right. Prev/Next buttons and the arrow keys step through the result manager's list, wrapping
 * at both ends. Each step changes currentIndex, and UpdateResult then loads that result's metadata
 * and image, converts the image off the UI thread and rebuilds the whole layout on the UI thread.
 * After each load, the two neighbouring results are loaded in the background. Restore Snapshot
 * passes the shown result to the workflow and snapshot managers, opens the snapshot panel and
 * closes the dialog.
 */
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.SpatialPackageUI;
using Rhino.UI;
using System;
using System.Linq;
using System.Threading.Tasks;
using Pseudorandom.UI.Util;
using Pseudorandom.UI.PseudorandomPanel;
using Util = Pseudorandom.UI.Util;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.Common.ResultManagement;

namespace Pseudorandom.UI.ResultUI
{
    public class RenderResultDetailsDialog : Dialog
    {
        WorkflowManager _workflowManager;
        SnapshotManager _spatialPackageManager;
        ResultManager _resultManager;
        /// <summary>
        /// initialIndex is used straight away to index RenderResultsList, so it must be a valid
        /// position in that list. UpdateResult gives control back at its first await that does not
        /// finish at once. The MainLayout call below therefore builds a first layout, which
        /// UpdateResult replaces once the image is ready.
        /// </summary>
        public RenderResultDetailsDialog(int initialIndex)
        {
            this.UseRhinoStyle();
            ShowInTaskbar = true;
            WindowState = WindowState.Maximized;
            Resizable = false;
            // Makes the dialog cover the screen that holds the Rhino main window. The cast turns
            // that screen's floating-point bounds into a whole-number rectangle.
            Bounds = (Rectangle)(Rhino.UI.RhinoEtoApp.MainWindow.Screen.Bounds);
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _resultManager = ServiceLocatorProvider.ServiceLocator.GetResultManager();
            currentIndex = initialIndex;
            imageView = new ImageView();
            // With controlsHeight at 100, the spinner is 50 by 50 and sits in a panel that is
            // controlsHeight high at the top of the control column.
            spinner = new Spinner()
            {
                Enabled = true,
                Height = controlsHeight / 2,
                Width = controlsHeight / 2,
            };
            // The snapshot preview exists only when the result carries a snapshot. Otherwise the
            // field stays null, and its item in ControlLayout holds no control. The preview width
            // is controlsWidth - 2 * padding = 290.
            spatialPackageImageViewSubDiv = null;
            var pkg = _resultManager.RenderResultsList[currentIndex].Snapshot;
            if (pkg != null)
            {
                spatialPackageImageViewSubDiv = new SpatialPackageImageViewSubDiv(pkg, controlsWidth - padding * 2);
            }
            // The arrow keys go through the same guarded methods as the buttons, so they are
            // ignored while a result is loading.
            KeyDown += (sender, e) =>
            {
                if (e.Key == Keys.Escape)
                {
                    Close();
                }
                if (e.Key == Keys.Left)
                {
                    PrevResult();
                }
                if (e.Key == Keys.Right)
                {
                    NextResult();
                }
            };
            UpdateResult();
            Content = MainLayout();
        }

        /// <summary>
        /// The image view expands to take all free width, and the control column keeps its fixed
        /// width. The layout is rebuilt after every load because the control column holds the
        /// current result's snapshot preview.
        /// </summary>
        Panel MainLayout()
        {
            return new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Spacing = padding,
                Padding = padding,
                Items = {
                    new StackLayoutItem(imageView, expand: true),
                    new StackLayoutItem(ControlLayout(), expand: false)
                }
            };
        }
        /// <summary>
        /// New buttons and handlers are created on every call, so each rebuilt layout carries its
        /// own wired-up controls. The spinner panel stays at the top, and the rest of the column
        /// sits below it.
        /// </summary>
        StackLayout ControlLayout()
        {
            Panel spinnerPanel = new Panel
            {
                Padding = padding,
                Height = controlsHeight,
                Width = controlsWidth,
                Content = spinner
            };
            Button prevButton = new Button { Text = "Prev" };
            Button nextButton = new Button { Text = "Next" };
            prevButton.Click += (sender, e) => PrevResult();
            nextButton.Click += (sender, e) => NextResult();
            Button restoreSnapshotButton = new Button { Text = "Restore Snapshot" };
            // The result is read at click time through currentIndex, so the restore applies to the
            // result shown. The workflow and seed are loaded before the snapshot, and the dialog
            // closes only after the snapshot panel is opened.
            restoreSnapshotButton.Click += (sender, e) =>
            {
                _workflowManager.LoadWorkflowAndSeedFromRenderResult(_resultManager.RenderResultsList[currentIndex]);
                _spatialPackageManager.LoadSnapshotFromRenderResult(_resultManager.RenderResultsList[currentIndex]);
                ControlUtil.OpenPanel(typeof(SnapshotPanel));
                Close();
            };
            StackLayout buttonRow = new StackLayout
            {
                Orientation = Orientation.Horizontal,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Spacing = padding,
                Height = controlsHeight,
                Padding = new Eto.Drawing.Padding(0),
                Items = {
                        new StackLayoutItem(prevButton, expand: true){ HorizontalAlignment = HorizontalAlignment.Stretch},
                        new StackLayoutItem(nextButton, expand: true){ HorizontalAlignment = HorizontalAlignment.Stretch}
                }
            };
            // The expanding empty items at the top and bottom centre the buttons, the snapshot
            // preview and the restore button vertically in the column.
            StackLayout controlsStack = new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Spacing = padding,
                Width = controlsWidth - 10,
                Padding = new Eto.Drawing.Padding(0),
                Items = {
                    new StackLayoutItem(null, expand: true),
                    new StackLayoutItem(buttonRow, expand: false),
                    new StackLayoutItem(spatialPackageImageViewSubDiv, expand: false),
                    new StackLayoutItem(restoreSnapshotButton, expand: false),
                    new StackLayoutItem(null, expand: true),
                }
            };
            return new StackLayout
            {
                Orientation = Orientation.Vertical,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Spacing = 0,
                Width = controlsWidth,
                Padding = padding,
                Items = {
                        new StackLayoutItem(spinnerPanel, expand: false),
                        new StackLayoutItem(controlsStack, expand: true)
                    }
            };
        }
        /// <summary>
        /// Loads the current result and rebuilds the whole layout on the UI thread. A call made
        /// while a load is running is dropped.
        /// </summary>
        async void UpdateResult()
        {
            // isLoading is set before PrepareResult is awaited, so quick key presses during that
            // await cannot start overlapping loads.
            if (isLoading) return;
            isLoading = true;
            // When a preload has already loaded both the metadata and the image, PrepareResult has
            // nothing to await. In that case the spinner appears at once.
            await PrepareResult(currentIndex);
            spinner.Visible = true;
            DisableControls();
            RenderResult res = _resultManager.RenderResultsList[currentIndex];
            // The bitmap conversion runs on a worker thread. Every change to controls is sent back
            // through Application.Instance.Invoke, because Eto controls must be changed on the UI
            // thread.
            await Task.Run(() =>
            {
                // If the image is missing, no image is shown and the loading state is cleared, so
                // the dialog can still be navigated.
                if (res.Img == null)
                {
                    Rhino.RhinoApp.WriteLine("error: Render result image is null");
                    Application.Instance.Invoke(() =>
                    {
                        imageView.Image = null;
                        EnableControls();
                        spinner.Visible = false;
                        isLoading = false;
                    });
                    return;
                }
                Image etoBitmap = Util.ImageUtil.SkBitmapToEtoImage(res.Img);
                Application.Instance.Invoke(() =>
                {
                    imageView.Image = etoBitmap;
                    imageView.Size = new Size(etoBitmap.Width, etoBitmap.Height);
                    // The snapshot preview is rebuilt for the new index before MainLayout runs, so
                    // the new control column shows this result's snapshot rather than the previous
                    // one's.
                    spatialPackageImageViewSubDiv = null;
                    var pkg = _resultManager.RenderResultsList[currentIndex].Snapshot;
                    if (pkg != null)
                    {
                        spatialPackageImageViewSubDiv = new SpatialPackageImageViewSubDiv(pkg, controlsWidth - padding * 2);
                    }
                    Content = MainLayout();
                    EnableControls();
                    spinner.Visible = false;
                    isLoading = false;
                    // Preloading starts only after isLoading is cleared, so the user can move on
                    // while the neighbours are still loading.
                    PreloadAdjacentResults();
                });

            });

        }
        /// <summary>
        /// Wraps at the end: with 5 results, Next from index 4 goes to 0. PrevResult mirrors this,
        /// so Prev from 0 goes to 4.
        /// </summary>
        void NextResult()
        {
            // While a result loads, the index stays, so it always names the result shown.
            if (isLoading) return;
            if (currentIndex >= _resultManager.RenderResultsList.Count - 1)
            {
                currentIndex = 0;
            }
            else
            {
                currentIndex++;
            }
            UpdateResult();
        }
        void PrevResult()
        {
            if (isLoading) return;
            if (currentIndex <= 0)
            {
                currentIndex = _resultManager.RenderResultsList.Count - 1;
            }
            else
            {
                currentIndex--;
            }
            UpdateResult();
        }
        /// <summary>
        /// Only Buttons that are direct items of controlLayout are touched. Nothing happens while
        /// controlLayout is null. EnableControls follows the same rules.
        /// </summary>
        void DisableControls()
        {
            if (controlLayout == null) return;
            foreach (var item in controlLayout.Items)
            {
                if (item.Control is Button button) button.Enabled = false;
            }
        }
        void EnableControls()
        {
            if (controlLayout == null) return;
            foreach (var item in controlLayout.Items)
            {
                if (item.Control is Button button) button.Enabled = true;
            }
        }
        /// <summary>
        /// Metadata is loaded before the image, and each step is skipped when already done, so
        /// repeated calls for the same index cost little.
        /// </summary>
        async Task PrepareResult(int index)
        {
            var rr = _resultManager.RenderResultsList[index];
            if (!rr.IsMetadataLoaded) await rr.LoadMetadataFromPath();
            if (!rr.IsImageLoaded) await rr.LoadImageFromPath();
        }
        /// <summary>
        /// Adding Count before the modulo keeps the previous index non-negative, because C# % keeps
        /// the sign of the left operand. With 5 results and currentIndex 0, next is 1 and prev is
        /// (0 - 1 + 5) % 5 = 4. With a single result, both are 0.
        /// </summary>
        async void PreloadAdjacentResults()
        {
            int nextIndex = (currentIndex + 1) % _resultManager.RenderResultsList.Count;
            int prevIndex = (currentIndex - 1 + _resultManager.RenderResultsList.Count) % _resultManager.RenderResultsList.Count;
            await Task.WhenAll(PrepareResult(nextIndex), PrepareResult(prevIndex));
        }

        int currentIndex;
        ImageView imageView;
        SpatialPackageImageViewSubDiv spatialPackageImageViewSubDiv;
        readonly int controlsHeight = 100;
        readonly int controlsWidth = 300;
        readonly int padding = 5;
        StackLayout controlLayout;
        /// <summary>
        /// Set at the start of UpdateResult and cleared only in the UI-thread callback. While it is
        /// set, UpdateResult, NextResult and PrevResult return at once.
        /// </summary>
        bool isLoading;
        Spinner spinner;
    }
}
