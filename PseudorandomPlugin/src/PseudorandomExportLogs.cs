using System;
using System.IO;
using Newtonsoft.Json;
using Pseudorandom.Common;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace Pseudorandom.Plugin.Commands
{
    
    [CommandStyle(Style.Hidden)]
    public class PseudorandomExportLogs : Command
    {
        public PseudorandomExportLogs()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomExportLogs? Instance { get; private set; }

        public override string EnglishName => "PseudorandomExportLogs";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Exporting all logs.");
            // Serialised before asking for a path, so the content reflects logs as of the
            // command's start.
            var logs = JsonConvert.SerializeObject(LogReporter.ExportAllLogsToJsonArray(), Formatting.Indented);

            // attempt to save to this users downloads
            var userProfilePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile);
            // Builds UserProfile\Downloads by hand, since SpecialFolder has no Downloads entry.
            var outputPath = System.IO.Path.Combine(userProfilePath, "Downloads", "pseudorandom_logs.json");
            
            // Prompt user for a save path
            string savePath = outputPath;
            var result = RhinoGet.GetString("Enter save path for logs (default is Downloads directory)", false, ref savePath);
            // Escape or an empty answer falls back to the default path, not a cancel.
            if (result != Result.Success || string.IsNullOrEmpty(savePath))
            {
                savePath = outputPath;
            }

            // Write logs to file at savePath
            try
            {
                // Overwrites any existing file at the chosen path.
                System.IO.File.WriteAllText(savePath, logs);
                RhinoApp.WriteLine($"Logs successfully exported to: {savePath}");
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error saving logs: {ex.Message}");
                return Result.Failure;
            }
            return Result.Success;
        }
    }
}
