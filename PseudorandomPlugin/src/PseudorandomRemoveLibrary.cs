/*
 * Lists the libraries that LibraryDefaults does not mark permanent, asks for a 1-based number and
 * a yes/no confirmation, then removes the chosen library through LibraryManager and deletes its
 * local folder. The folder is deleted only after the manager accepts the removal, and a failed
 * folder deletion only prints a warning. If the removed library was current, workflows are
 * reloaded from whatever library the manager now reports as current. Any exception ends the
 * command with Failure.
 */
using Pseudorandom.Common.LibraryManagement;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using System;
using System.Linq;

namespace Pseudorandom.Plugin.Commands
{
  /// <summary>
  /// Lets the user remove one non-permanent library and its local folder after confirmation.
  /// </summary>
  [CommandStyle(Style.None)]
  public class PseudorandomRemoveLibrary : Command
  {
    /// <summary>
    /// Each construction stores itself in the static Instance, so Instance holds the latest
    /// instance.
    /// </summary>
    public PseudorandomRemoveLibrary() { Instance = this; }
    public static PseudorandomRemoveLibrary Instance { get; private set; }
    public override string EnglishName => "PseudorandomRemoveLibrary";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      try
      {
        var libraryManager = LibraryManager.Instance;
        
        // Get removable libraries (not permanent)
        var removableLibraries = libraryManager.Libraries.Where(l => !LibraryDefaults.IsPermanentLibrary(l.Id)).ToList();
        
        // An empty list is not an error, so the command returns Success here.
        if (removableLibraries.Count == 0)
        {
          RhinoApp.WriteLine("No removable libraries found. The permanent library cannot be removed.");
          return Result.Success;
        }

        RhinoApp.WriteLine("Removable libraries:");
        // Entries are shown as i + 1 so that the printed numbers match the 1-based parsing below.
        for (int i = 0; i < removableLibraries.Count; i++)
        {
          var library = removableLibraries[i];
          var current = library.Id == libraryManager.CurrentLibraryId ? " (current)" : "";
          RhinoApp.WriteLine($"  {i + 1}. {library.DisplayName} ({library.Id}){current}");
        }

        string selection = string.Empty;
        // A bare Enter leaves selection empty, and that is treated the same as a cancelled prompt.
        if (RhinoGet.GetString("Enter library number to remove (or press Enter to cancel)", true, ref selection) != Result.Success || string.IsNullOrEmpty(selection))
        {
          RhinoApp.WriteLine("Operation canceled.");
          return Result.Cancel;
        }

        // The selection is 1-based; for example "2" selects removableLibraries[1].
        if (!int.TryParse(selection, out int index) || index < 1 || index > removableLibraries.Count)
        {
          RhinoApp.WriteLine("Invalid selection.");
          return Result.Failure;
        }

        var libraryToRemove = removableLibraries[index - 1];

        bool confirm = false;
        // confirm starts false, so anything other than an explicit Yes with a Success result
        // cancels.
        if (RhinoGet.GetBool($"Remove library '{libraryToRemove.DisplayName}'? This will delete all downloaded workflows.", true, "No", "Yes", ref confirm) != Result.Success || !confirm)
        {
          RhinoApp.WriteLine("Removal canceled.");
          return Result.Cancel;
        }

        // Read before the removal, which moves the current library back to the permanent one.
        bool wasCurrent = libraryToRemove.Id == libraryManager.CurrentLibraryId;
        if (libraryManager.RemoveLibrary(libraryToRemove.Id))
        {
          // Also delete the local directory
          if (!Common.Util.FilesysUtil.DeleteDirectory(libraryToRemove.LocalPath))
          {
            RhinoApp.WriteLine($"Warning: Could not delete directory {libraryToRemove.LocalPath}");
          }

          RhinoApp.WriteLine($"✅ Library '{libraryToRemove.DisplayName}' removed successfully.");
          
          // Reload workflows if we switched to a different library
          if (wasCurrent)
          {
            // The reload is skipped when the WorkflowManager singleton is not initialized, but the
            // switch message still prints.
            if (Common.BaseManagerSingleton<Common.WorkflowManagement.WorkflowManager>.IsInitialized)
            {
              Common.BaseManagerSingleton<Common.WorkflowManagement.WorkflowManager>.Instance.LoadWorkflowsFromCurrentLibrary();
            }
            // The null-conditional prints an empty name if the manager reports no current library.
            RhinoApp.WriteLine($"Switched to library: {libraryManager.CurrentLibrary?.DisplayName}");
          }

          return Result.Success;
        }
        else
        {
          // RemoveLibrary returned false, so the local folder is left in place.
          RhinoApp.WriteLine("❌ Failed to remove library.");
          return Result.Failure;
        }
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Error removing library: {ex.Message}");
        return Result.Failure;
      }
    }
  }
}
