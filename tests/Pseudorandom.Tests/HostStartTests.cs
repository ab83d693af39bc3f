/*
 * Starts the host program as a separate dotnet process with an empty home folder. It checks that
 * the plug-in load is refused for lack of a licence and that the process exits with code 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Pseudorandom.Tests
{
    public class HostStartTests
    {
        [Fact]
        public void StartThroughTheHostPrintsTheLicenceRefusal()
        {
            var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // The path goes five folders up from the bin folder, then into the host's bin folder
            // with the same last two folder names. For example, .../<x>/<y> becomes
            // stubs/Rhino/bin/<x>/<y>/Rhino.dll.
            var host = Path.Combine(bin.Parent.Parent.Parent.Parent.Parent.FullName, "stubs", "Rhino", "bin", bin.Parent.Name, bin.Name, "Rhino.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{host}\"") { RedirectStandardOutput = true, RedirectStandardInput = true };
            // A fresh HOME, with XDG_DATA_HOME removed, gives the host none of the fixture's
            // licence or data.
            start.Environment["HOME"] = Directory.CreateTempSubdirectory("pseudorandom-start-").FullName;
            start.Environment["XDG_DATA_HOME"] = null;

            using var process = Process.Start(start);
            // Closing standard input gives the host end of input, so any read from it returns at
            // once.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            // The output is read to its end before waiting, so a full output pipe cannot block the
            // exit. The wait is bounded at 60 seconds.
            Assert.True(process.WaitForExit(60000));

            Assert.Contains("Pseudorandom found no valid license.", output);
            Assert.Contains("Unable to load PseudorandomPlugin plug-in: Plugin requires a valid license", output);
            Assert.Equal(1, process.ExitCode);
        }
    }
}
