using System;
using Rhino;
using Rhino.Commands;


namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.None)]
    public class PseudorandomVersion : Command
    {
        public PseudorandomVersion()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomVersion? Instance { get; private set; }

        public override string EnglishName => "PseudorandomVersion";

        /// <summary>
        /// Prints the version of the loaded plug-in assembly.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Plugin version: " + PseudorandomPlugin.Instance.Version);
            return Result.Success;
        }
    }
}
