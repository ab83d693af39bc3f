/*
 * Hidden Rhino command that re-downloads the current library and then reloads its workflows. The
 * command itself only checks that a current library exists and prints what it will refresh. The
 * download and reload run on a background task that is not awaited, so the command returns Success
 * before either finishes and the outcome appears later on the command line.
 */
using Pseudorandom.Common.LibraryManagement;
using Rhino;
using Rhino.Commands;
using System;
using System.Threading.Tasks;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.Hidden)]
  public class PseudorandomRefreshCurrentLibrary : Command
  {
    public PseudorandomRefreshCurrentLibrary() { Instance = this; }
    public static PseudorandomRefreshCurrentLibrary Instance { get; private set; }
    public override string EnglishName => "PseudorandomRefreshCurrentLibrary";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      try
      {
        var libraryManager = LibraryManager.Instance;
        
        if (libraryManager.CurrentLibrary == null)
        {
          RhinoApp.WriteLine("No current library selected.");
          return Result.Failure;
        }

        var currentLibrary = libraryManager.CurrentLibrary;
        
        // Check if library appears empty (force refresh needed)
        bool needsForceRefresh = currentLibrary.WorkflowJsons.Count == 0 && 
                                currentLibrary.PromptLibrary?.Scene?.Count == 0 &&
                                currentLibrary.PromptLibrary?.Style?.Count == 0 &&
                                currentLibrary.PromptLibrary?.Negative?.Count == 0;
        
        RhinoApp.WriteLine($"Refreshing library: {currentLibrary.DisplayName}");
        RhinoApp.WriteLine($"URL: {currentLibrary.GitHubUrl}");
        // needsForceRefresh is true only when the workflow list and all three prompt lists are
        // present and empty; a null PromptLibrary makes the comparison null == 0, which is false.
        // It decides only whether this warning is printed.
        if (needsForceRefresh)
        {
          RhinoApp.WriteLine("⚠️  Library appears empty - forcing download to populate content.");
        }

        Task.Run(async () =>
        {
          try
          {
            bool success = await libraryManager.RefreshLibraryAsync(currentLibrary.Id, forceDownload: true); // Always force refresh for manual refresh
            // The workflows are reloaded only after this download succeeds; a false result skips
            // the reload and prints the failure.
            if (success)
            {
              // Reload workflows to pick up any changes
              await libraryManager.RefreshCurrentLibraryAndReloadWorkflowsAsync();
              var workflowCount = Common.BaseManagerSingleton<Common.WorkflowManagement.WorkflowManager>.Instance.Workflows.Count;
              RhinoApp.WriteLine($"✅ Library refreshed successfully! Loaded {workflowCount} workflows.");
            }
            else
            {
              RhinoApp.WriteLine("❌ Failed to refresh library. Check internet connection and URL.");
            }
          }
          catch (Exception ex)
          {
            RhinoApp.WriteLine($"❌ Error refreshing library: {ex.Message}");
          }
        });

        return Result.Success;
      }
      catch (Exception ex)
      {
        // Catches only errors raised before the task starts; errors inside the task are reported
        // by the task's own catch.
        RhinoApp.WriteLine($"Error refreshing library: {ex.Message}");
        return Result.Failure;
      }
    }
  }
}
