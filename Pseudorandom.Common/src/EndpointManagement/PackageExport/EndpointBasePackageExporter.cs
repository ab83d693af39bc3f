/*
 * Base for endpoints that export a package instead of rendering: it reports that every workflow is
 * supported and keeps an export directory that is saved in application settings.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Pseudorandom.Common.WorkflowManagement;

namespace Pseudorandom.Common.EndpointManagement.PackageExport
{
	public abstract class EndpointBasePackageExporter : EndpointBase
	{
		public override Task<(bool present, string message)> ProvidesRequiredAffordances(Workflow workflow)
		{
			string message = "Package Exporter supports all workflows.";
			return Task.FromResult((true, message));
		}

		/// <summary>
		/// Starts from the saved setting, or from the user's Personal folder when the setting is
		/// null or empty.
		/// </summary>
		private string _packageExportPath = string.IsNullOrEmpty(Properties.Settings.Default.EndpointPackageExportPath) ? Environment.GetFolderPath(Environment.SpecialFolder.Personal) : Properties.Settings.Default.EndpointPackageExportPath;
		public string PackageExportPath
		{
			get => _packageExportPath;
			set
			{
				if (!Util.FilesysUtil.IsValidDirectory(value))
				{
					_log.LogError("Invalid file path: " + value);
					// The change notice is raised even though the value was rejected, so listeners
					// re-read the unchanged path.
					OnPropertyChanged(nameof(PackageExportPath));
					return;
				}

				if (_packageExportPath != value)
				{
					_packageExportPath = value;
					OnPropertyChanged(nameof(PackageExportPath));
					Properties.Settings.Default.EndpointPackageExportPath = value;
					// Saved right away so the field initializer above picks up this path on the
					// next start.
					Properties.Settings.Default.Save();
				}
			}
		}

		public override bool AffordsAllWorkflows { get; } = true;
		public override bool AffordsNullWorkflows { get; } = true;
		public override bool IsPackageExportEndpoint { get; } = true;

		protected EndpointBasePackageExporter()
		{
		}
	}
}
