using System;
using Rhino;
using Rhino.Commands;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomReportUsage : Command
    {
        public PseudorandomReportUsage()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomReportUsage? Instance { get; private set; }

        public override string EnglishName => "PseudorandomReportUsage";

        /// <summary>
        /// Sends a usage report on demand, the same call OnLoad makes after a successful start.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                // Use singleton instance instead of service locator
                BaseManagerSingleton<CentralManager>.Instance.ReportUsage();
                return Result.Success;
            }
            catch (Exception ex)
            {
                // Failures are reported on the command line instead of propagating out of the
                // command.
                RhinoApp.WriteLine($"Error during PseudorandomReportUsage: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
