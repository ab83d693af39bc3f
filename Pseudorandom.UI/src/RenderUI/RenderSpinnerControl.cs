using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.Util;
using Rhino;
using System;
using System.ComponentModel;

namespace Pseudorandom.UI.RenderUI
{
    // when a render job is in progress, show an animated spinner, otherwise show a still pseudorandom icon
    // This class holds the two main managers: EndpointManager and SnapshotManager
    internal class RenderSpinnerControl : ManagedControl
    {
        // managers
        private readonly EndpointManager _endpointManager;
        private readonly SnapshotManager _spatialPackageManager;

        // instance properties
        private bool isRunning; // whether to show the spinner or the still idle image
        private Image img;
        private Spinner spinner;
        private int size = 32;

        public RenderSpinnerControl()
        {
            // loading dependency injection
            _endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            _endpointManager.PropertyChanged += OnPseudorandomModelPropertyChanged;
            _spatialPackageManager = ServiceLocatorProvider.ServiceLocator.GetSnapshotManager();
            _spatialPackageManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            // set up spinner
            spinner = new Spinner 
            {
                Enabled = true,
                Size = new Size(size, size)
            };
            // setup idle image
            img = ImageUtil.LoadAndResizeIcon(ImageResources.Pseudorandom_64, size, size);

            
            Content = MainLayout();
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // "Job.Status" is listened for here, so a job status change updates the spinner
            // without a full ActiveJobs change.
            if (e.PropertyName == "IsCapturing" || e.PropertyName == "ActiveJobs" || e.PropertyName == "Job.Status")
            {
                // Capturing takes priority: the spinner shows while a snapshot is taken, even with
                // no active job.
                if (_spatialPackageManager.IsCapturing)
                {
                    isRunning = true;
                }
                else if (_endpointManager.OldestActiveJob(true) == null)
                {
                    isRunning = false;
                }
                else
                {
                    isRunning = true;
                }
                // The layout is rebuilt and repainted on the UI thread, whichever thread raised the
                // event.
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    Content = MainLayout();
                    Content.Invalidate();
                }));
            }
        }

        internal override Panel MainLayout()
        {
            // root layout 
            var mainLayout = new DynamicLayout
            {
                Size = new Size(this.size, this.size),
                DefaultSpacing = new Size(0, 0),   // -- Remove internal padding
                Padding = new Padding(0),          // -- Remove external padding
            };

            // The spinner instance is created once in the constructor and reused, so it keeps its
            // settings across rebuilds.
            if (isRunning)
            {
                mainLayout.AddSeparateRow(spinner);
            }
            else
            {
                var idleImageView = new ImageView
                {
                    Image = img,
                    Size = new Size(this.size, this.size)
                };
                mainLayout.AddSeparateRow(idleImageView);
            }

            return mainLayout;
        }
    }
}
