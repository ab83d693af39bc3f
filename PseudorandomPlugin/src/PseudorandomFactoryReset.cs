/*
 * Hidden Rhino command that prints the stored settings and the live state of several managers,
 * asks for confirmation, calls CentralManager to reset everything, then prints the same values
 * again so before and after can be compared. The token and the custom-endpoint JSON are shown only
 * as empty or has data, never their content. The library and endpoint managers are read only when
 * they report being initialized, while the prompt and result managers are read unconditionally.
 * Declining or aborting the prompt returns Cancel without changing anything.
 */
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using System;

namespace Pseudorandom.Plugin.Commands
{
  [CommandStyle(Style.Hidden)]
  public class PseudorandomFactoryReset : Command
  {
    /// <summary>
    /// Rhino builds the command once, and this constructor publishes it through Instance.
    /// </summary>
    public PseudorandomFactoryReset() { Instance = this; }
    public static PseudorandomFactoryReset Instance { get; private set; }
    public override string EnglishName => "PseudorandomFactoryReset";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      try
      {
        // Debug: Show current Settings.Default values before reset
        RhinoApp.WriteLine("=== Factory Reset Debug Test ===");
        // Settings.Default holds the persisted values; the manager lines below show the values
        // held by the running managers.
        RhinoApp.WriteLine("Current Settings.Default values:");
        RhinoApp.WriteLine($"  ResultPath: '{Settings.Default.ResultPath}'");
        RhinoApp.WriteLine($"  ActiveEndpointGuid: {Settings.Default.ActiveEndpointGuid}");
        RhinoApp.WriteLine($"  SeedMode: {Settings.Default.SeedMode}");
        // Only emptiness is reported, so the token value never reaches the command line.
        RhinoApp.WriteLine($"  GitHubPersonalAccessToken: {(string.IsNullOrEmpty(Settings.Default.GitHubPersonalAccessToken) ? "(empty)" : "(has data)")}");
        RhinoApp.WriteLine($"  EndpointPackageExportPath: '{Settings.Default.EndpointPackageExportPath}'");
        RhinoApp.WriteLine($"  CustomEndpointsJson: {(string.IsNullOrEmpty(Settings.Default.CustomEndpointsJson) ? "(empty)" : "(has data)")}");
        
        // Show current manager states
        RhinoApp.WriteLine("\nCurrent Manager states:");
        RhinoApp.WriteLine($"  PromptManager.SeedMode: {PromptManager.Instance.SeedMode}");
        RhinoApp.WriteLine($"  ResultManager.ResultPath: '{ResultManager.Instance.ResultPath}'");
        
        // Guarded so the report skips a manager that has not been set up instead of reading its
        // Instance.
        if (LibraryManager.IsInitialized)
        {
          RhinoApp.WriteLine($"  LibraryManager.GitHubToken: {(string.IsNullOrEmpty(LibraryManager.Instance.GitHubToken) ? "(empty)" : "(has data)")}");
        }
        
        if (EndpointManager.IsInitialized)
        {
          RhinoApp.WriteLine($"  EndpointManager.ActiveEndpoint: {EndpointManager.Instance.ActiveEndpoint?.Name ?? "(none)"}");
          RhinoApp.WriteLine($"  EndpointManager.CustomEndpoints.Count: {EndpointManager.Instance.CustomEndpoints.Count}");
        }
        
        // Confirm the reset
        RhinoApp.WriteLine($"\n⚠️  WARNING: This will reset ALL plugin settings to factory defaults!");
        RhinoApp.WriteLine($"This includes endpoints, file paths, tokens, and all preferences.");
        
        bool confirm = false;
        // The default is false, so pressing Enter or escaping leaves the settings untouched; only
        // an explicit Yes continues.
        if (RhinoGet.GetBool("Proceed with factory reset?", false, "No", "Yes", ref confirm) != Result.Success || !confirm)
        {
          RhinoApp.WriteLine("Factory reset cancelled by user.");
          return Result.Cancel;
        }
        
        RhinoApp.WriteLine($"\n🔄 Performing factory reset...");
        
        // Perform the factory reset
        int settingsReset = CentralManager.Instance.PerformFactoryReset();
        
        // Reached only if PerformFactoryReset returns without throwing; settingsReset is whatever
        // count it reports.
        RhinoApp.WriteLine($"\n✅ Factory reset completed successfully!");
        RhinoApp.WriteLine($"Reset {settingsReset} settings to their default values.");
        RhinoApp.WriteLine($"All managers have been reinitialized with fresh state.");
        
        // Show post-reset state
        RhinoApp.WriteLine("\nSettings.Default values after reset:");
        // Re-reads Settings.Default after the reset so each value can be compared with its line
        // printed before confirmation.
        RhinoApp.WriteLine($"  ResultPath: '{Settings.Default.ResultPath}'");
        RhinoApp.WriteLine($"  ActiveEndpointGuid: {Settings.Default.ActiveEndpointGuid}");
        RhinoApp.WriteLine($"  SeedMode: {Settings.Default.SeedMode}");
        RhinoApp.WriteLine($"  GitHubPersonalAccessToken: {(string.IsNullOrEmpty(Settings.Default.GitHubPersonalAccessToken) ? "(empty)" : "(has data)")}");
        RhinoApp.WriteLine($"  EndpointPackageExportPath: '{Settings.Default.EndpointPackageExportPath}'");
        RhinoApp.WriteLine($"  CustomEndpointsJson: {(string.IsNullOrEmpty(Settings.Default.CustomEndpointsJson) ? "(empty)" : "(has data)")}");
        
        // Show post-reset manager states
        RhinoApp.WriteLine("\nManager states after reset:");
        RhinoApp.WriteLine($"  PromptManager.SeedMode: {PromptManager.Instance.SeedMode}");
        RhinoApp.WriteLine($"  ResultManager.ResultPath: '{ResultManager.Instance.ResultPath}'");
        
        // Checked afresh rather than reusing the earlier result, so the report reflects the state
        // after the reset.
        if (LibraryManager.IsInitialized)
        {
          RhinoApp.WriteLine($"  LibraryManager.GitHubToken: {(string.IsNullOrEmpty(LibraryManager.Instance.GitHubToken) ? "(empty)" : "(has data)")}");
        }
        
        if (EndpointManager.IsInitialized)
        {
          RhinoApp.WriteLine($"  EndpointManager.ActiveEndpoint: {EndpointManager.Instance.ActiveEndpoint?.Name ?? "(none)"}");
          RhinoApp.WriteLine($"  EndpointManager.CustomEndpoints.Count: {EndpointManager.Instance.CustomEndpoints.Count}");
        }
        
        RhinoApp.WriteLine("\n🎉 Factory reset test completed successfully!");
        return Result.Success;
      }
      catch (Exception ex)
      {
        RhinoApp.WriteLine($"❌ Factory reset failed: {ex.Message}");
        // Prints the whole exception, including its type and stack trace, after the short message.
        RhinoApp.WriteLine($"Exception: {ex}");
        return Result.Failure;
      }
    }
  }
}
