/*
 * Lists each active job of the shared EndpointManager in a fixed-size list box, and rebuilds the
 * whole list when the manager reports an ActiveJobs change or a listed job reports a Status
 * change. Each refresh detaches the job handlers before clearing the list and reattaches them
 * afterwards, so a job that stays listed does not gain a second handler.
 */
using Eto.Forms;
using Eto.Drawing;
using Pseudorandom.UI.Util;
using Pseudorandom.Common.EndpointManagement;
using System.ComponentModel;
using Rhino.Display;

namespace Pseudorandom.UI.RenderUI
{
    // This sub-div holds a listbox of all active jobs and their statuses
    internal class ActiveJobsSubDiv : ManagedSubDiv
    {
        private Label activeJobsLabel;
        private ListBox activeJobsListBox;

        // manager
        private readonly EndpointManager _endpointManager;

        public ActiveJobsSubDiv()
        {
            divTitle = "Active Jobs";

            // loading dependency injection
            _endpointManager = ServiceLocatorProvider.ServiceLocator.GetEndpointManager();
            _endpointManager.PropertyChanged += OnPseudorandomModelPropertyChanged;

            // MainLayout must run before the UpdateActiveJobsList call below, because the refresh
            // writes into activeJobsListBox, and only MainLayout assigns it.
            Content = WrapLayout(MainLayout());
            this.DataContext = _endpointManager;

            UpdateActiveJobsList();
        }

        internal override void OnPseudorandomModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.DataContext = _endpointManager;

            // I don't know why but the 'instructions' member gets wiped out whenever there is change within the manager so need to reload it.
            if (e.PropertyName == "ActiveJobs")
            {
                UpdateActiveJobsList();
            }
        }

        internal override Panel MainLayout()
        {

            var mainLayout = new DynamicLayout();

            activeJobsListBox = new ListBox
            {
                Height = 75,
                Width = 200
            };

            mainLayout.AddSeparateRow(activeJobsListBox);

            // The null entry adds a flexible space after the list row, so any extra height falls
            // below the list.
            mainLayout.Add(null);
            return mainLayout;
        }

        private void UpdateActiveJobsList()
        {
            // Unsubscribing against the same job collection before re-subscribing keeps repeated
            // refreshes from stacking handlers.
            UnsubscribeFromJobEvents();
            activeJobsListBox.Items.Clear();

            foreach (var job in _endpointManager.ActiveJobs)
            {
                // For example, an Id whose text begins "a1b2c3d4" is shown as "Job a1b2c3d4:
                // Status: " followed by its status.
                string shortId = job.Id.ToString().Substring(0, 8); // First 8 characters
                activeJobsListBox.Items.Add($"Job {shortId}: Status: {job.Status}");
            }

            SubscribeToJobEvents();
        }

        private void SubscribeToJobEvents()
        {
            foreach (var job in _endpointManager.ActiveJobs)
            {
                job.PropertyChanged += OnJobPropertyChanged;
            }
        }

        private void UnsubscribeFromJobEvents()
        {
            foreach (var job in _endpointManager.ActiveJobs)
            {
                job.PropertyChanged -= OnJobPropertyChanged;
            }
        }

        private void OnJobPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other job property changes are ignored, since only Status appears in the list text.
            if (e.PropertyName == "Status")
            {
                // Update the list when any job status changes
                UpdateActiveJobsList();
            }
        }
    }
}
