/*
 * Hidden Rhino command that only writes its own name to the command line and returns success,
 * without reading or changing the document or any plugin state.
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
    public class PseudorandomCommandFromButton : Command
    {
        public PseudorandomCommandFromButton()
        {
            // The constructor stores the new object in the static Instance property, so other code
            // can reach the command without holding a reference.
            Instance = this;
        }
        public static PseudorandomCommandFromButton Instance { get; private set; }
        public override string EnglishName => "PseudorandomCommandFromButton";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("The {0} command has run.", EnglishName);
            return Result.Success;
        }
    }
}
