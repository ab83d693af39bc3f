/*
 * Rhino command that prints each library known to LibraryManager with its ID, URL, workflow count
 * and last download time, plus its description when a manifest is present. The library whose ID
 * matches CurrentLibraryId is marked as current. An empty list is reported as a success, not an
 * error.
 */
using Pseudorandom.Common.LibraryManagement;
using Rhino;
using Rhino.Commands;
using System;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.None)]
  public class PseudorandomListLibraries : Command
  {
    public PseudorandomListLibraries() { Instance = this; }
    public static PseudorandomListLibraries Instance { get; private set; }
    public override string EnglishName => "PseudorandomListLibraries";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      try
      {
        var libraryManager = LibraryManager.Instance;
        
        RhinoApp.WriteLine("Available workflow libraries:");
        
        if (libraryManager.Libraries.Count == 0)
        {
          RhinoApp.WriteLine("  No libraries configured.");
          return Result.Success;
        }

        foreach (var library in libraryManager.Libraries)
        {
          var current = library.Id == libraryManager.CurrentLibraryId ? " (current)" : "";
          var manifestInfo = library.Manifest != null ? $" - {library.Manifest.Description}" : "";
          // DateTime.MinValue marks a library with no recorded download; any other value is
          // printed to the minute in year-month-day order.
          var downloadInfo = library.LastDownload != DateTime.MinValue 
            ? $" (last updated: {library.LastDownload:yyyy-MM-dd HH:mm})" 
            : " (never downloaded)";
            
          RhinoApp.WriteLine($"  - {library.DisplayName} ({library.Id}){current}");
          RhinoApp.WriteLine($"    URL: {library.GitHubUrl}");
          RhinoApp.WriteLine($"    Workflows: {library.WorkflowJsons.Count}{downloadInfo}");
          
          if (!string.IsNullOrEmpty(manifestInfo))
          {
            // manifestInfo carries a " - " prefix, which TrimStart strips for this indented line;
            // it also strips any leading dashes or spaces of the description itself, so "- beta"
            // prints as beta.
            RhinoApp.WriteLine($"    {manifestInfo.TrimStart(' ', '-')}");
          }
        }

        return Result.Success;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"Error listing libraries: {ex.Message}");
        return Result.Failure;
      }
    }
  }
}
