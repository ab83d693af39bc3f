using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Pseudorandom.Common;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomSetSaveSubfolderName : Command
    {
        public PseudorandomSetSaveSubfolderName()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        public static PseudorandomSetSaveSubfolderName? Instance { get; private set; }

        public override string EnglishName => "PseudorandomSetSaveSubfolderName";

        /// <summary>
        /// Unlike log export, an empty answer cancels with no fallback value.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Set result path 
            string resultPath = string.Empty;
            var result = RhinoGet.GetString("Enter new base path", false, ref resultPath);
            if (result != Result.Success || string.IsNullOrEmpty(resultPath))
            {
                RhinoApp.WriteLine("No result path name provided.");
                return Result.Cancel;
            }

            // The path is stored exactly as typed, with no existence check or normalisation.
            BaseManagerSingleton<Pseudorandom.Common.ResultManagement.ResultManager>.Instance.ResultPath = resultPath;
            RhinoApp.WriteLine($"Result path set to: {resultPath}");
            return Result.Success;
        }
    }
}
