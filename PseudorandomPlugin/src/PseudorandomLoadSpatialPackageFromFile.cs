/*
 * Hidden Rhino command that lets the user pick a JSON file and hands its path to the shared
 * SnapshotManager to load as a spatial package. It then reports how many prompt-mask pairs the
 * loaded snapshot holds. A successful load, a failed load and a dismissed dialog map to Success,
 * Failure and Cancel.
 */
using System.IO;
using Newtonsoft.Json;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.UI;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.Hidden)]
  public class PseudorandomLoadSpatialPackageFromFile : Command
  {
    public PseudorandomLoadSpatialPackageFromFile() { Instance = this; }
    public static PseudorandomLoadSpatialPackageFromFile Instance { get; private set; }
    public override string EnglishName => "PseudorandomLoadSpatialPackageFromFile";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      var fileDialog = new OpenFileDialog
      {
          Title = "Select Spatial Package JSON File",
          Filter = "JSON Files (*.json)|*.json"
      };

      // True only when the user confirms a file; cancelling the dialog goes to the Cancel branch.
      if (fileDialog.ShowOpenDialog())
      {
          var filePath = fileDialog.FileName;
          var result = Common.BaseManagerSingleton<SnapshotManager>.Instance.LoadSnapshotFromJSONFile(filePath);
          
          // Snapshot is read only when Success is true, so a failed load never touches it.
          if (result.Success)
          {
            var snapshot = result.Snapshot;
            RhinoApp.WriteLine($"Spatial package loaded.");
            RhinoApp.WriteLine($"This spatial package has {snapshot.RegionalGuidanceCount} prompt-mask pairs in its semantic map.");
            return Result.Success;
          }
          else
          {
            RhinoApp.WriteLine($"Failed to load spatial package.");
            return Result.Failure;
          }
      }
      else
      {
          RhinoApp.WriteLine("No file selected. Command canceled.");
          return Result.Cancel;
      }
    }
  }
}
