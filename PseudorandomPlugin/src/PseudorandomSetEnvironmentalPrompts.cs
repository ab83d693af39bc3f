/*
 * Hidden Rhino command that prints the scene, style and negative prompts from the plugin's shared
 * PromptManager, then asks for one string and writes it into all three. The current values are
 * printed before asking, so the user sees what will be replaced.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Render;
using Rhino.DocObjects;
using Pseudorandom.Plugin;
using static Pseudorandom.Common.PromptManagement.PromptManager;
using Pseudorandom.Common.PromptManagement;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomSetEnvironmentalPrompts : Command
    {
        public PseudorandomSetEnvironmentalPrompts()
        {
            Instance = this;
        }
        public static PseudorandomSetEnvironmentalPrompts Instance { get; private set; }
        public override string EnglishName => "PseudorandomSetEnvironmentalPrompts";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            PromptManager promptManager = PseudorandomPlugin.Instance.GetPromptManager();
            RhinoApp.WriteLine("scene: '" + promptManager.ScenePrompt + "'  style: '" + promptManager.StylePrompt + "'  negative: '" + promptManager.NegativePrompt + "'");
            // Prompt the user for input
            string userInput = string.Empty;
            // A non-success result from the string prompt, or an empty string, ends the command
            // with Cancel before any prompt is changed.
            if (RhinoGet.GetString("Enter new prompt", false, ref userInput) != Result.Success || string.IsNullOrEmpty(userInput))
            {
                RhinoApp.WriteLine("No prompt provided.");
                return Result.Cancel;
            }

            // The same input overwrites all three prompts, including the negative one. For
            // example, entering "forest" leaves scene, style and negative all reading "forest".
            promptManager.ScenePrompt =  userInput;
            promptManager.StylePrompt =  userInput;
            promptManager.NegativePrompt =  userInput;
            RhinoApp.WriteLine("All envrionmental prompts set to: " + userInput);
            return Result.Success;
        }
    }
}
