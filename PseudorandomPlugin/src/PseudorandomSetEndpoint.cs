using Pseudorandom.Common;
using Pseudorandom.Common.EndpointManagement;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace Pseudorandom.Plugin.Commands
{
    /// <summary>
    /// ScriptRunner style lets the command run from scripts and macros as well as the command line.
    /// </summary>
    [CommandStyle(Style.ScriptRunner)]
    public class PseudorandomSetEndpoint : Command
    {
        public PseudorandomSetEndpoint()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a reference in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static PseudorandomSetEndpoint Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "PseudorandomSetEndpoint";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)

        {
            /* Choose the endpoint to use. */
            List<string> endpointNames = BaseManagerSingleton<EndpointManager>.Instance.AvailableEndpointNames;
            // A null list is treated the same as an empty one, so nothing is prompted when no
            // endpoints are configured.
            if (endpointNames == null || endpointNames.Count == 0)
            {
                RhinoApp.WriteLine("No endpoints available.");
                return Result.Failure;
            }

            GetOption getEndpoint = new GetOption();
            getEndpoint.SetCommandPrompt("Select an endpoint");

            // Add each endpoint to the options list
            foreach (string endpoint in endpointNames)
            {
                // Option names cannot contain spaces, so "My Endpoint" is offered as
                // "My_Endpoint"; the name is mapped back after selection.
                getEndpoint.AddOption(endpoint.Replace(" ", "_")); // Replace spaces with underscores for command compatibility
            }

            // Add a cancel option
            getEndpoint.AddOption("Cancel", "Cancel");

            // Get user input
            if (getEndpoint.Get() != GetResult.Option)
            {
                // Escape, Enter or any non-option input ends here without changing the active
                // endpoint.
                RhinoApp.WriteLine("No valid selection made.");
                return Result.Cancel;
            }

            // Every underscore becomes a space, so a configured name that already contains an
            // underscore comes back as a different string.
            string selectedEndpoint = getEndpoint.Option().EnglishName.Replace("_", " "); // Convert back to original string
            // An endpoint whose name is exactly "Cancel" cannot be told apart from the cancel
            // option and is never set.
            if (selectedEndpoint == "Cancel")
            {
                RhinoApp.WriteLine("Operation cancelled.");
                return Result.Cancel;
            }

            /* Set active endpoint by name */
            try
            {
                // Any exception from setting the endpoint is reported on the command line and the
                // command returns Failure.
                BaseManagerSingleton<EndpointManager>.Instance.SetActiveEndpointByName(selectedEndpoint);
                RhinoApp.WriteLine($"Endpoint '{selectedEndpoint}' has been set as active.");
                return Result.Success;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"Failed to set endpoint: {ex.Message}");
                return Result.Failure;
            }
        }
    }
}
