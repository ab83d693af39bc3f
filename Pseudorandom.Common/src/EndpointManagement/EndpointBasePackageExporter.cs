using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.SpatialPackageManagement;
using Pseudorandom.Common.Util;
using Pseudorandom.Common.WorkflowManagement;
using System;
using System.Threading.Tasks;

namespace Pseudorandom.Common.EndpointManagement
{
    /// <summary>
    /// An endpoint which does not use any remote API. Instead, it simply exports spatial package data to a JSON file on the user's machine.
    /// </summary>
    public abstract class EndpointBasePackageExporter : EndpointBase
    {
        public override Task<(bool, string)> ProvidesRequiredAffordances(Workflow workflow)
        {
            string message = "Package Exporter supports all workflows.";
            return Task.FromResult((true, message));
        }

        /// <summary>
        /// Chosen when the instance is created: the saved setting if it is set, otherwise the
        /// user's Personal (Documents) folder.
        /// </summary>
        private string _packageExportPath = string.IsNullOrEmpty(Properties.Settings.Default.EndpointPackageExportPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Settings.Default.EndpointPackageExportPath;

        /// <summary>
        /// Filepath where this endpoint should write the JSON files which represent SpatialData.
        /// </summary>
        public string PackageExportPath
        {
            get { return _packageExportPath; }
            set
            {
                // An invalid path is rejected, but the change event is still raised so bound UI
                // goes back to showing the unchanged path.
                if (!FilesysUtil.IsValidDirectory(value))
                {
                    _log.LogError("Invalid file path: " + value);
                    OnPropertyChanged(nameof(PackageExportPath));
                    return;
                }

                if (_packageExportPath != value)
                {
                    _packageExportPath = value;
                    OnPropertyChanged(nameof(PackageExportPath));
                    // A valid new path is saved right away, so it becomes the default for later
                    // instances.
                    Pseudorandom.Common.Properties.Settings.Default.EndpointPackageExportPath = value;
                    Pseudorandom.Common.Properties.Settings.Default.Save();
                }
            }
        }

        public override bool AffordsAllWorkflows { get; } = true;
        public override bool AffordsNullWorkflows { get; } = true;
        public override bool IsPackageExportEndpoint { get; } = true;
    }
}
