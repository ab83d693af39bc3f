/*
 * Rhino command that asks for a port number, validates it and finds one specific endpoint by a
 * fixed ID. If that endpoint is a local Comfy endpoint, it sets the port and then asks
 * EndpointManager to reload the active endpoint. Each rejection prints a message and returns
 * Cancel or Failure without changing any endpoint.
 */
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.EndpointManagement.Comfy;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Linq;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.None)]
  public class PseudorandomSetLocalServerPort : Command
  {
    public PseudorandomSetLocalServerPort() { Instance = this; }
    public static PseudorandomSetLocalServerPort Instance { get; private set; }
    public override string EnglishName => "PseudorandomSetLocalServerPort";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // Get input from the user
      var getString = new GetString();
      getString.SetCommandPrompt("Enter a port number. The default is 8000:");
      getString.SetDefaultString("8000");

      if (getString.Get() != GetResult.String)
      {
        RhinoApp.WriteLine("No input provided. Operation canceled.");
        return Result.Cancel;
      }

      // Parse the input value and check the port range
      if (!int.TryParse(getString.StringResult(), out int inputValue) || inputValue < 1 || inputValue > 65535)
      {
        // Non-numeric text and values outside 1 to 65535 end here: "0" or "70000" fail, while
        // "8188" passes.
        RhinoApp.WriteLine("Invalid port number. Please enter a number between 1 and 65535.");
        return Result.Failure;
      }
        
      // The fixed ID selects a single endpoint; if none matches, FirstOrDefault yields null and
      // the command stops below.
      var endpoint = EndpointManager.Instance.AvailableEndpoints.FirstOrDefault(e => e.ID == Guid.Parse("CFC5597D-CCE7-4462-857E-1D411A513AB1"));
      if (endpoint == null)
      {
        RhinoApp.WriteLine("Target endpoint not found.");
        return Result.Failure;
      }

      // The pattern match checks both type and null, so only an EndpointComfyLocal gets its
      // UrlPort changed.
      if (endpoint is EndpointComfyLocal comfyLocalEndpoint)
      {
        try
        {
          // Set the port number
          comfyLocalEndpoint.UrlPort = inputValue;
          RhinoApp.WriteLine($"Setting port number to {inputValue} for endpoint '{endpoint.Name}'. The endpoint will now refresh to test the connection.");
          EndpointManager.Instance.ReloadActiveEndpoint();
          return Result.Success;
        }
        catch (Exception ex)
        {
          RhinoApp.WriteLine($"Failed to set port number: {ex.Message}");
          return Result.Failure;
        }
      }
      else
      {
        RhinoApp.WriteLine("Target endpoint is not of type 'EndpointComfyLocal' or was not found.");
        return Result.Failure;
      }
    }
  }
}
