/*
 * Drives the plugin inside the shared test host: the licence gate at load, writing prompts with a
 * document and reading them back, and the command-line commands. Each command runs through
 * HostFixture.Run, which returns the command result and its printed output. The tests share the
 * singleton managers and the fixture's stub services, so each test resets or records the state it
 * later reads. The "host" collection keeps them from running in parallel.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.PseudorandomPanel;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.UI;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class PluginTests
    {
        private readonly HostFixture _host;
        public PluginTests(HostFixture host) { _host = host; }

        /// <summary>
        /// Resolves a workflow file name to its copy in the library folder under the test output
        /// directory.
        /// </summary>
        private static string LibraryWorkflow(string name) => Path.Combine(AppContext.BaseDirectory, "library", "Pridefen", "pt-library-essential", name);

        [Fact]
        public void LoadIsRefusedWithoutLicenceAndCompletesBehindIt()
        {
            // The fixture kept the outcome of a load tried before any licence existed: the dialog
            // error code with exactly this message.
            Assert.Equal(LoadReturnCode.ErrorShowDialog, _host.UnlicensedLoadResult);
            Assert.Equal("Plugin requires a valid license", _host.UnlicensedLoadError);

            // Once licensed, startup must succeed, a user licence must be held, and each of the
            // six panels must open and be visible.
            Assert.Equal(StartupResult.Success, _host.Orchestrator.Result);
            Assert.True(CentralManager.Instance.UserLicense != null);
            foreach (var panel in new[] { typeof(RenderPanel), typeof(ConfigPanel), typeof(MaterialPanel), typeof(ToolbarPanel), typeof(SnapshotPanel), typeof(StatusPanel) })
            {
                Panels.OpenPanel(panel);
                Assert.True(Panels.IsPanelVisible(panel));
            }
        }

        [Fact]
        public void PromptsAreWrittenWithTheDocumentAndReadBackOrClearedForANewOne()
        {
            // Reinitialize empties the material prompts, so the Single calls below see only the
            // prompt added here.
            PromptManager.Instance.Reinitialize();
            var id = PromptManager.Instance.AddMaterialPrompt(MaterialPrompt.CreateTentative("oak floor", 3));
            PromptManager.Instance.ScenePrompt = "a quiet library";
            // The in-memory archive is turned into JSON and fed to a reader, giving a write–read
            // round trip with no file on disk.
            var writer = new BinaryArchiveWriter();
            Assert.True(_host.Plugin.HostWriteDocument(_host.Doc, writer, new FileWriteOptions()));

            // Clearing the prompts between the write and the read shows that the values afterwards
            // can only come from the archive.
            PromptManager.Instance.Reinitialize();
            Assert.Empty(PromptManager.Instance.MaterialPrompts);
            _host.Plugin.HostReadDocument(_host.Doc, new BinaryArchiveReader(writer.ToJson()), new FileReadOptions());
            Assert.Equal("oak floor", PromptManager.Instance.MaterialPrompts.Single().Value.TextPrompt);
            Assert.Equal("a quiet library", PromptManager.Instance.ScenePrompt);

            // An opened document keeps the prompts just read, while a new document clears them.
            RhinoDoc.RaiseEndOpenDocument(_host.Doc, "model.3dm");
            Assert.Equal("oak floor", PromptManager.Instance.MaterialPrompts.Single().Value.TextPrompt);
            RhinoDoc.RaiseNewDocument(_host.Doc);
            Assert.Empty(PromptManager.Instance.MaterialPrompts);
        }

        [Fact]
        public void InformationCommandsPrintTheirValues()
        {
            Assert.Contains("Plugin version: " + _host.Plugin.Version, HostFixture.Run("PseudorandomVersion").output);
            Assert.Contains("The PseudorandomCommandFromButton command has run.", HostFixture.Run("PseudorandomCommandFromButton").output);

            // The folder must exist before its path is given to the command; an empty name is
            // refused with Cancel.
            var folder = Directory.CreateDirectory(Path.Combine(HostFixture.Home, "renders-2026")).FullName;
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomSetSaveSubfolderName", folder).result);
            Assert.Contains("Result path is set to: " + folder, HostFixture.Run("PseudorandomGetResultPath").output);
            Assert.Equal(Result.Cancel, HostFixture.Run("PseudorandomSetSaveSubfolderName", "").result);
        }

        [Fact]
        public void ShowPanelOpensTheToolbar()
        {
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomShowPanel").result);
            Assert.True(Panels.IsPanelVisible(typeof(ToolbarPanel)));
        }

        [Fact]
        public void PromptCommandsSetAndClearThePrompts()
        {
            // Given one argument, both the style and the negative prompt read back as that text;
            // with no argument the command cancels.
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomSetEnvironmentalPrompts", "a red barn").result);
            Assert.Equal("a red barn", PromptManager.Instance.StylePrompt);
            Assert.Equal("a red barn", PromptManager.Instance.NegativePrompt);
            Assert.Equal(Result.Cancel, HostFixture.Run("PseudorandomSetEnvironmentalPrompts").result);

            PromptManager.Instance.AddMaterialPrompt(MaterialPrompt.CreateTentative("slate roof", 0));
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomClearPromptManager").result);
            Assert.Empty(PromptManager.Instance.MaterialPrompts);
            // After the clear, the scene prompt no longer holds the text given to the command
            // above.
            Assert.NotEqual("a red barn", PromptManager.Instance.ScenePrompt);
        }

        [Fact]
        public void SnapshotFileSavedByTheProgramLoadsBack()
        {
            PromptManager.Instance.Reinitialize();
            PromptManager.Instance.ScenePrompt = "scene";
            // A package is captured from the model, serialized to a file, and the snapshot is
            // cleared, so the load command can only find the scene prompt in that file.
            SnapshotManager.Instance.CapturePackageFrom3dModel();
            var file = Path.Combine(HostFixture.Home, "package.json");
            File.WriteAllText(file, SnapshotManager.Instance.SerializeCurrentSnapshot());
            SnapshotManager.Instance.ClearSnapshot();

            var (result, output) = HostFixture.Run("PseudorandomLoadSpatialPackageFromFile", file);
            Assert.Equal(Result.Success, result);
            // Zero pairs follows from Reinitialize having left no material prompts.
            Assert.Contains("0 prompt-mask pairs", output);
            Assert.Equal("scene", SnapshotManager.Instance.CurrentSnapshot.ScenePrompt);
        }

        [Fact]
        public void ExportLogsWritesTheLogsAsJson()
        {
            var file = Path.Combine(HostFixture.Home, "logs.json");
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomExportLogs", file).result);
            // JArray.Parse throws unless the file holds a JSON array, and NotEmpty needs at least
            // one entry.
            Assert.NotEmpty(JArray.Parse(File.ReadAllText(file)));
        }

        [Fact]
        public void WorkflowCommandsResetVariablesAndWriteThePayload()
        {
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomLoadWorkflowFromFile", LibraryWorkflow("sdxl_depth_render.json")).result);
            var workflow = WorkflowManager.Instance.CurrentWorkflow;
            // The first integer variable is used; First throws if the workflow has none.
            var key = workflow.GetVariableBindingStrings().First(k => workflow.GetVariable(k).Type == VariableType.Int);
            var variable = workflow.GetVariable(key);
            int original = variable.IntValue;
            // Shifting it by one makes the reset visible, because afterwards it must be back at
            // the loaded value.
            variable.IntValue = original + 1;

            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomResetWorkflowVariables").result);
            Assert.Equal(original, workflow.GetVariable(key).IntValue);

            var payload = Path.Combine(HostFixture.Home, "payload.json");
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomDebugWorkflowPayload", payload).result);
            Assert.NotNull(JObject.Parse(File.ReadAllText(payload)));
            // Without an output path the payload command cancels.
            Assert.Equal(Result.Cancel, HostFixture.Run("PseudorandomDebugWorkflowPayload").result);
        }

        [Fact]
        public void FactoryResetRestoresDefaultsWhenConfirmedAndKeepsTheAddressesOfThisMachine()
        {
            // Answering No changes nothing and returns Cancel.
            Assert.Equal(Result.Cancel, HostFixture.Run("PseudorandomFactoryReset", "No").result);
            // A custom result path and the stub's count of library downloads are recorded so the
            // reset's effects can be seen.
            ResultManager.Instance.ResultPath = Path.Combine(HostFixture.Home, "custom");
            int downloads = _host.Services.State.GitHubRequests;
            try
            {
                Assert.Equal(Result.Success, HostFixture.Run("PseudorandomFactoryReset", "Yes").result);
                Assert.Equal(Path.Combine(HostFixture.Home, "Documents", "Pseudorandom"), ResultManager.Instance.ResultPath);
                // The addresses are application settings: neither reset nor saved per user.
                foreach (var (name, address) in _host.Addresses) Assert.Equal(address, Settings.Default[name]);
                // User-scoped settings are saved in the per-user roaming-and-local config file, so
                // that address name must not appear there.
                var userConfig = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.PerUserRoamingAndLocal).FilePath;
                Assert.DoesNotContain("GitHubApiBaseUrl", File.ReadAllText(userConfig));
                // The reset fetches the library again. Once it settles, the stub must have served
                // more requests and the workflow file must sit in the library's local folder.
                HostFixture.WaitForLibrary();
                Assert.True(_host.Services.State.GitHubRequests > downloads);
                Assert.True(File.Exists(Path.Combine(LibraryManager.Instance.CurrentLibrary.LocalPath, "sdxl_depth_render.json")));
            }
            finally
            {
                HostFixture.LogConfiguration(true);
            }
        }
    }
}
