using Pseudorandom.Common;
using Pseudorandom.Common.LibraryManagement;
using Rhino;
using Rhino.Commands;
using System.Threading.Tasks;

namespace Pseudorandom.Plugin.Commands
{
	[CommandStyle(Style.None)]
	public class PseudorandomRefreshWorkflowLibrary : Command
	{
		public PseudorandomRefreshWorkflowLibrary()
		{
			// Rhino only creates one instance of each command class defined in a
			// plug-in, so it is safe to store a reference in a static property.
			Instance = this;
		}

		///<summary>The only instance of this command.</summary>
		public static PseudorandomRefreshWorkflowLibrary Instance { get; private set; }

		///<returns>The command name as it appears on the Rhino command line.</returns>
		public override string EnglishName => "PseudorandomRefreshWorkflowLibrary";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// The task is not awaited, so the command returns before the refresh finishes and any
			// result or exception from it is not observed here.
			Task.Run<bool>(async () =>
			{
				return await LibraryManager.Instance.RefreshCurrentLibraryAndReloadWorkflowsAsync();
			});
			// Success only means the refresh was started, not that it completed.
			return Result.Success;
		}
	}
}
