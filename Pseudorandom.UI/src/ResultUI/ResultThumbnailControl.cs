using System;
using System.ComponentModel;
using Eto.Forms;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.Util;
using Eto.Drawing;
using Pseudorandom.Common.SnapshotManagement;

namespace Pseudorandom.UI.ResultUI
{

    // This class displays a Render Result Thumbnail
    internal class ResultThumbnailControl : ManagedControl
    {

        // manager
        private WorkflowManager _workflowManager;
        private SnapshotManager _spatialPackageManager;
        private ResultManager _resultManager;

        // thumbnail-specifc
        private RenderResult _renderResult;
        private int _thumbnailsize;
        private int _indexOfRenderInManager; // index of this RR in the ResultManager.RenderResults list. This number is only used to pass as an argument into the RenderResultDetailsDialog class to identify which settings to show. -1 means not found.

        /// <summary>
        /// The thumbnail must belong to the ResultManager when built; the constructor throws if
        /// RenderResultsList.IndexOf returns -1, so add the result to the manager before creating this
        /// control.
        /// </summary>
        public ResultThumbnailControl(RenderResult rr, int size)
        {
            // Load Managers
            _workflowManager = ServiceLocatorProvider.ServiceLocator.GetWorkflowManager();
            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _resultManager = ServiceLocatorProvider.ServiceLocator.GetResultManager();

            _renderResult = rr;
            rr.PropertyChanged += OnPseudorandomModelPropertyChanged;
            // The index is captured once here and never refreshed, so the details dialog shows
            // whatever sits at this position later, even if the list has since been reordered.
            _indexOfRenderInManager = _resultManager.RenderResultsList.IndexOf(_renderResult);
            if (_indexOfRenderInManager == -1)
            {
                throw new Exception("RenderResult not found in ResultManager");
            }

            _thumbnailsize = size;
            Content = MainLayout();
        }

        // always reload the entire control
        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only "Img" changes rebuild the view, so the thumbnail is regenerated once the image
            // data arrives and stays as it is for other property changes.
            if (e.PropertyName == "Img")
            {
                Content = MainLayout();
            }
        }

        // Main Layout of the ResultThumbnail
        // When the user clicks on the thumbnail, a new dialog will open showing a larger version of the render, with some data about it
        internal override Panel MainLayout()
        {
            Control resultThumb;
            var bitmap = this._renderResult.Img;
            // With no thumbnail loaded, no click handlers are attached, so the details dialog can
            // only open once a bitmap exists.
            if (bitmap == null) // blank thumbnail prompting user that the jpg needs to be loaded
            {
                resultThumb = new ImageView
                {
                    Image = ImageUtil.SysdrawBitmapToEtoImage(ImageResources.EmptyImagePrompt),
                    Size = new Size(_thumbnailsize, _thumbnailsize)
                };
            }
            else
            {
                var resultThumbView = new ImageView
                {
                    Image = ImageUtil.SkBitmapToEtoImage(bitmap),
                    Size = new Size(_thumbnailsize, _thumbnailsize)
                };
                resultThumb = resultThumbView;
                resultThumbView.MouseEnter += (sender, e) =>
                {
                    resultThumbView.Cursor = Cursors.Pointer;
                };
                resultThumbView.MouseLeave += (sender, e) =>
                {
                    resultThumbView.Cursor = Cursors.Default;
                };

                // Handlers are attached to a freshly built ImageView, so rebuilding the layout
                // does not stack duplicate click handlers.
                resultThumbView.MouseDown += (sender, e) =>
                {
                    ShowRenderDetailsDialog();
                };
            }


            var thumbnailLayout = new DynamicLayout { DefaultSpacing = new Size(5, 5) };
            thumbnailLayout.Width = _thumbnailsize;

            thumbnailLayout.Add(resultThumb);

            return thumbnailLayout;
        }

        // used exclusively for inspecting details of a result. Not used for exporting results (there is an 'export results' button for that)
        private void ShowRenderDetailsDialog()
        {
            // Metadata is loaded lazily on the first open and then reused; later clicks skip the
            // load.
            if (!_renderResult.IsMetadataLoaded)
            {
                _renderResult.LoadMetadataFromPath();
            }
            var form = new RenderResultDetailsDialog(_indexOfRenderInManager);
            form.ShowModal();
        }
    }
}
