/*
 * Rhino command that logs a start message and asks the shared EndpointManager to render through
 * its active endpoint, returning Success once that call returns without checking the render's
 * outcome.
 */
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.UI;
using Rhino;
using Rhino.Commands;
using Rhino.Display;

namespace Pseudorandom.Plugin.Commands
{
  public class PseudorandomRender : Command
  {
    public PseudorandomRender() { Instance = this; }
    public static PseudorandomRender Instance { get; private set; }
    public override string EnglishName => "PseudorandomRender";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      RhinoApp.WriteLine($"Pseudorandom Render Command Started");

      Common.BaseManagerSingleton<EndpointManager>.Instance.RenderToActiveEndpoint();
      return Result.Success;
    }
  }
}
