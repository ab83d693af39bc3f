// Stand-in for the Rhino host program (not available here): a console that starts the headless Eto
// application, creates a document, loads the plug-in assembly as the host does, then runs the
// command names typed on standard input; a command's prompts are answered by the lines after it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Input;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.Create);
            new Eto.Forms.Application(new Rhino.UI.HeadlessEtoPlatform());
            RhinoDoc.Create();

            var assembly = Assembly.Load(args.Length > 0 ? args[0] : "PseudorandomPlugin");
            var plugInType = assembly.GetTypes().Single(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
            var plugIn = (PlugIn)Activator.CreateInstance(plugInType);
            if (plugIn.HostLoad(out string errorMessage) != LoadReturnCode.Success)
            {
                RhinoApp.WriteLine($"Unable to load {assembly.GetName().Name} plug-in: {errorMessage}");
                return 1;
            }

            RhinoInputQueue.Fallback = Console.In;
            RhinoApp.WriteLine("Command:");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    RhinoApp.RunScript(line, true);
                }
                RhinoApp.WriteLine("Command:");
            }
            plugIn.HostShutdown();
            return 0;
        }
    }
}
