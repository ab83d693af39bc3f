using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Pseudorandom.Common;
using Pseudorandom.UI;
using Newtonsoft.Json.Linq;


namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.None)]
    public class PseudorandomReportProblem : Command
    {
        public PseudorandomReportProblem()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomReportProblem? Instance { get; private set; }

        public override string EnglishName => "PseudorandomReportProblem";

        /// <summary>
        /// Gathers every log sink's entries and opens the error-report dialog with them attached;
        /// no exception is involved, so errorId and exception stay null.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            string errorTitle = "Problem Report";

            // Export all current logs for this plugin (metadata + logs array per sink)
            JArray? allLogs = LogReporter.ExportAllLogsToJsonArray();

            // Prepare a generic error report payload with logs embedded
            var errorData = LogReporter.PrepareErrorReportPayload(
                errorMessage: errorTitle,
                errorDetails: null,
                errorContext: $"{typeof(PseudorandomReportProblem)}",
                logs: allLogs);

            // Success is returned whatever the user does in the dialog.
            ErrorManager.ShowErrorReport(errorTitle, exception: null, additionalData: errorData);

            return Result.Success;
        }
    }
}
