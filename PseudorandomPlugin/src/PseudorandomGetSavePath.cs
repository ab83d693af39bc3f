/*
 * Hidden Rhino command that prints the result path held by the plugin's result manager and returns
 * success without changing anything.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Render;
using Rhino.DocObjects;
using Pseudorandom.Plugin;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomGetSavePath : Command
    {
        public PseudorandomGetSavePath()
        {
            Instance = this;
        }
        public static PseudorandomGetSavePath Instance { get; private set; }
        /// <summary>
        /// Users run this command by the name PseudorandomGetResultPath, which differs from the
        /// class name PseudorandomGetSavePath.
        /// </summary>
        public override string EnglishName => "PseudorandomGetResultPath";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("Result path is set to: " +  PseudorandomPlugin.Instance.GetResultManager().ResultPath);
            return Result.Success;
        }
    }
}
