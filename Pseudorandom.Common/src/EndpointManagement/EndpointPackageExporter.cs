/*
 * Supplies an abstract base for endpoints that export packages, declaring that it accepts every
 * workflow, including null workflows, and holding the folder that exports are written to. The
 * folder starts from the saved user setting, or from the user's Personal folder when that setting
 * is null or empty. Each accepted change is written back to settings so it persists.
 */
using System;
using System.Threading.Tasks;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.WorkflowManagement;
using SkiaSharp;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.Properties;

namespace Pseudorandom.Common.EndpointManagement
{
    // Abstract Base Exporting Endpoint.
    public abstract class EndpointPackageExporter : EndpointBase
    {
        public override Task<(bool, string)> ProvidesRequiredAffordances(Workflow workflow)
        {
            string message = "Package Exporter supports all workflows.";
            return Task.FromResult((true, message));
        }

        // Folder to export packages to.
        public string PackageExportPath
        {
            get => _packageExportPath;
            set
            {
                // A rejected path leaves the stored value alone but still raises the change
                // notification, so listeners re-read the old folder.
                if(!FilesysUtil.IsValidDirectory(value))
                {
                    Rhino.RhinoApp.WriteLine("Invalid file path.");
                    OnPropertyChanged(nameof(PackageExportPath));
                    return;
                }

                // Assigning the current value again neither notifies nor saves settings.
                if (_packageExportPath != value)
                {
                    _packageExportPath = value;
                    OnPropertyChanged(nameof(PackageExportPath));
                    // Save the updated path to user settings
                    Settings.Default.EndpointPackageExportPath = value;
                    Settings.Default.Save();
                }
            }
        }
        private string _packageExportPath = string.IsNullOrEmpty(Settings.Default.EndpointPackageExportPath)
            ? Environment.GetFolderPath(Environment.SpecialFolder.Personal)
            : Settings.Default.EndpointPackageExportPath;

        public override bool AffordsAllWorkflows { get; } = true;

        public override bool AffordsNullWorkflows { get; } = true;

        public override bool IsPackageExportEndpoint { get; } = true;
    }
}
