/*
 * Hidden command that clears the shared PromptManager by calling Reinitialize and reports either
 * success or the exception message on the command line.
 */
using System;
using Pseudorandom.Common;
using Pseudorandom.Common.PromptManagement;
using Rhino;
using Rhino.Commands;

namespace Pseudorandom.Plugin.Commands
{
    [CommandStyle(Style.Hidden)]
    public class PseudorandomClearPromptManager : Command
    {
        public PseudorandomClearPromptManager()
        {
            Instance = this;
        }

        public static PseudorandomClearPromptManager? Instance { get; private set; }

        public override string EnglishName => "PseudorandomClearPromptManager";

        /// <summary>
        /// An exception from Reinitialize is caught and returned as Result.Failure with its message
        /// printed, instead of reaching Rhino.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                RhinoApp.WriteLine("Clearing PromptManager state...");
                
                // Clear the prompt manager
                BaseManagerSingleton<PromptManager>.Instance.Reinitialize();
                
                RhinoApp.WriteLine("PromptManager cleared successfully. All material prompts and environmental prompts have been reset.");
                
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Error clearing PromptManager: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
