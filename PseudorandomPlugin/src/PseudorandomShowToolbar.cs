/*
 * Rhino command, run as PseudorandomShowPanel, that opens the plugin's main panel through
 * PanelManager and always returns Success.
 */
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using Pseudorandom.UI;
using Rhino.NodeInCode;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.None)]
  public class PseudorandomShowToolbar : Command
  {
    public PseudorandomShowToolbar() { Instance = this; }

    ///<summary>The only instance of the PseudorandomShowToolbar command.</summary>
    public static PseudorandomShowToolbar Instance { get; private set; }

    /// <summary>
    /// EnglishName sets the command-line name, so users run this class as PseudorandomShowPanel
    /// rather than by its class name.
    /// </summary>
    public override string EnglishName => "PseudorandomShowPanel";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      PanelManager.OpenMainPanel();
      return Result.Success;
    }
  }
}
