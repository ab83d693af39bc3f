/*
 * Rhino command that prompts for a GitHub repository URL, asks the shared LibraryManager to add a
 * library from it, then lists all libraries and offers to switch to the new one. The add step
 * blocks until the download finishes. The workflow reload that follows a switch runs in the
 * background and reports to the command line on its own. Any exception thrown on the command's own
 * thread, including one surfacing from the blocked add, ends the command with Failure.
 */
using Pseudorandom.Common.LibraryManagement;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.None)]
  public class PseudorandomAddLibrary : Command
  {
    /// <summary>
    /// Rhino constructs each command once, and the constructor records that object in Instance so
    /// other code can reach it.
    /// </summary>
    public PseudorandomAddLibrary() { Instance = this; }
    public static PseudorandomAddLibrary Instance { get; private set; }
    public override string EnglishName => "PseudorandomAddLibrary";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      try
      {
        RhinoApp.WriteLine("Add a new workflow library from GitHub URL");
        RhinoApp.WriteLine("The library name will be read from LIBRARY.json in the repository.");
        RhinoApp.WriteLine("Supported URL formats:");
        RhinoApp.WriteLine("  - https://github.com/owner/repo");
        RhinoApp.WriteLine("  - https://github.com/owner/repo/tree/main");
        RhinoApp.WriteLine("  - https://api.github.com/repos/owner/repo");

        string githubUrl = string.Empty;
        // Cancel covers both an aborted prompt and an empty answer, so the manager is never called
        // with an empty URL.
        if (RhinoGet.GetString("Enter GitHub repository URL", false, ref githubUrl) != Result.Success || string.IsNullOrEmpty(githubUrl))
        {
          RhinoApp.WriteLine("No URL provided. Operation canceled.");
          return Result.Cancel;
        }

        var libraryManager = LibraryManager.Instance;
        RhinoApp.WriteLine($"Adding library from URL: {githubUrl}");
        RhinoApp.WriteLine("Downloading repository to get library name from LIBRARY.json...");

        bool success = false;
        // Wait blocks until the async add completes, so success is set before it is read; an
        // exception thrown inside arrives wrapped in an AggregateException and lands in the outer
        // catch.
        Task.Run(async () =>
        {
          success = await libraryManager.AddLibraryFromUrlAsync(githubUrl);
        }).Wait();

        if (success)
        {
          RhinoApp.WriteLine("Library added successfully!");
          
          // List all libraries to show the new one was added
          RhinoApp.WriteLine("\nAvailable libraries:");
          foreach (var library in libraryManager.Libraries)
          {
            var current = library.Id == libraryManager.CurrentLibraryId ? " (current)" : "";
            RhinoApp.WriteLine($"  - {library.DisplayName} ({library.Id}){current}");
          }

          // Optionally switch to the new library
          bool switchToNew = true;
          if (RhinoGet.GetBool("Switch to this library now?", true, "No", "Yes", ref switchToNew) == Result.Success && switchToNew)
          {
            // Matches on the exact URL string typed above; if several libraries share it, the last
            // one in list order is chosen.
            var newLibrary = libraryManager.Libraries.Where(l => l.GitHubUrl == githubUrl).LastOrDefault();
            
            if (newLibrary != null && libraryManager.SwitchToLibraryAndReloadWorkflows(newLibrary.Id))
            {
              RhinoApp.WriteLine($"Switched to library: {newLibrary.DisplayName}");
              
              // Trigger workflow reload after download
              RhinoApp.WriteLine("Loading workflows from new library...");
              // This task is not awaited, so the command returns Success at once and the reload's
              // count or error is printed later from the background task.
              Task.Run(async () =>
              {
                try
                {
                  await libraryManager.RefreshCurrentLibraryAndReloadWorkflowsAsync();
                  RhinoApp.WriteLine($"Loaded {Common.BaseManagerSingleton<Common.WorkflowManagement.WorkflowManager>.Instance.Workflows.Count} workflows from {newLibrary.DisplayName}");
                }
                catch (Exception ex)
                {
                  RhinoApp.WriteLine($"Error loading workflows: {ex.Message}");
                }
              });
            }
          }

          return Result.Success;
        }
        else
        {
          RhinoApp.WriteLine("Failed to add library. Check the URL format and try again.");
          return Result.Failure;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Error adding library: {ex.Message}");
        return Result.Failure;
      }
    }
  }
}
