/*
 * Tests the library manager and its commands against the fixture's loopback server that answers
 * GitHub calls. The tests cover the default library's download and its cache fallback, and adding,
 * switching to, listing and removing a second library. They also cover refusing bad repository
 * URLs and the two refresh commands. Because reloads finish on background threads, a helper counts
 * Workflows change events and waits for the prompt fallback change that follows the last reload.
 * Each test that changes the library or the settings restores them in finally, so the shared
 * fixture stays on the default library.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.LibraryManagement.IO;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.Properties;
using Pseudorandom.Common.WorkflowManagement;
using Rhino.Commands;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class LibraryTests
    {
        /// <summary>
        /// This is kept in ordinal order, because WorkflowNames sorts ordinally and the arrays are
        /// compared element by element.
        /// </summary>
        private static readonly string[] Essential = { "Flux Depth (large models)", "SD1.5 Edge Sketch", "SDXL Depth Render" };
        private readonly HostFixture _host;
        public LibraryTests(HostFixture host) { _host = host; }

        private static string[] WorkflowNames => WorkflowManager.Instance.Workflows.Select(w => w.Name).OrderBy(n => n, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Runs a command and waits for the workflow reloads it finishes in the background: a reload
        /// raises Workflows twice (emptied, then filled), and the prompt fallbacks are set after the last.
        /// </summary>
        private static (Result result, string output) RunAndWaitForReloads(int reloads, string command, params string[] answers)
        {
            // The counters are written from event threads, hence Interlocked and Volatile. For
            // example, with reloads = 2, done is set only by a StyleImageFallback change seen
            // after 4 Workflows changes.
            int changes = 0;
            var done = new ManualResetEventSlim();
            PropertyChangedEventHandler onReload = (s, e) => { if (e.PropertyName == nameof(WorkflowManager.Workflows)) Interlocked.Increment(ref changes); };
            PropertyChangedEventHandler onFallback = (s, e) => { if (e.PropertyName == nameof(PromptManager.StyleImageFallback) && Volatile.Read(ref changes) == 2 * reloads) done.Set(); };
            WorkflowManager.Instance.PropertyChanged += onReload;
            PromptManager.Instance.PropertyChanged += onFallback;
            try
            {
                var run = HostFixture.Run(command, answers);
                // The wait is bounded at 30 seconds. The handlers are removed in finally, so later
                // tests do not count into these locals.
                Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
                return run;
            }
            finally
            {
                WorkflowManager.Instance.PropertyChanged -= onReload;
                PromptManager.Instance.PropertyChanged -= onFallback;
            }
        }

        [Fact]
        public void StartDownloadsTheDefaultLibraryAndLoadsItFromTheCacheWhenTheServerIsDown()
        {
            var library = LibraryManager.Instance.CurrentLibrary;
            Assert.Equal(Path.Combine(FileSystemHelper.ManagedWorkflowsDirectory, "pt-library-essential"), library.LocalPath);
            // The library's JSON files, its prompt library and its style image are downloaded. The
            // README is not.
            foreach (var file in new[] { "LIBRARY.json", "sdxl_depth_render.json", "global_guidance/prompt_library.json", "global_guidance/style_image/warm_concrete.png" })
                Assert.True(File.Exists(Path.Combine(library.LocalPath, file)), file);
            Assert.False(File.Exists(Path.Combine(library.LocalPath, "README.md")));
            Assert.Equal(Essential, WorkflowNames);

            // The next start, with the cache out of date and the server down.
            var failed = new ManualResetEventSlim();
            // Only a Refresh that failed sets the event.
            EventHandler<LibraryOperationEventArgs> onRefresh = (s, e) => { if (e.Operation == LibraryOperation.Refresh && !e.Success) failed.Set(); };
            LibraryManager.Instance.LibraryOperationCompleted += onRefresh;
            // Nothing listens on loopback port 1, so the download attempt fails.
            Settings.Default["GitHubApiBaseUrl"] = "http://127.0.0.1:1";
            // A zero expiry makes the cache out of date, so starting the services again tries a
            // refresh.
            LibraryManager.Instance.SetCacheExpiry(TimeSpan.Zero);
            try
            {
                // The services are started in the same order as at start-up, so the failed refresh
                // and the workflow load from the cache happen as on a real start.
                LibraryManager.Instance.InitializeService();
                LibraryManager.Instance.ActivateService();
                WorkflowManager.Instance.ActivateService();
                Assert.True(failed.Wait(TimeSpan.FromSeconds(30)));
                // The library is marked Stale, but its workflows still load from the cached files.
                Assert.Equal(LibraryStatus.Stale, LibraryManager.Instance.GetLibraryStatus("pt-library-essential"));
                Assert.Equal(Essential, WorkflowNames);
                Assert.True(File.Exists(Path.Combine(library.LocalPath, "sdxl_depth_render.json")));
            }
            finally
            {
                LibraryManager.Instance.LibraryOperationCompleted -= onRefresh;
                // The address and the seven-day expiry go back so that later tests download
                // normally.
                Settings.Default["GitHubApiBaseUrl"] = _host.Services.BaseUrl;
                LibraryManager.Instance.SetCacheExpiry(TimeSpan.FromDays(7));
            }
        }

        [Fact]
        public void AddedLibraryIsSwitchedToListedAndRemovedWithItsFolder()
        {
            // With only the default library, the remove command finds nothing to remove, and
            // RemoveLibrary refuses the default.
            Assert.Contains("No removable libraries found.", HostFixture.Run("PseudorandomRemoveLibrary").output);
            Assert.False(LibraryManager.Instance.RemoveLibrary("pt-library-essential"));
            try
            {
                // The answers are the repository URL and "Yes" to switching. Two reloads are
                // waited for.
                var (result, output) = RunAndWaitForReloads(2, "PseudorandomAddLibrary", "https://github.com/Pridefen/pt-library-extra", "Yes");
                Assert.Equal(Result.Success, result);
                Assert.Contains("Switched to library: Pridefen Extra Styles (stand-in)", output);
                Assert.Equal(new[] { "Watercolor Sketch (LoRA)" }, WorkflowNames);
                // The scene prompt fallback and the single style image come from the added
                // library.
                Assert.Equal("a quiet courtyard with a fig tree and stone paving", PromptManager.Instance.ScenePromptFallback);
                Assert.Equal("blue_hour", LibraryManager.Instance.GetAvailableStyleImages().Single().Id);

                output = HostFixture.Run("PseudorandomListLibraries").output;
                // Carriage returns are removed so the newline check also holds with Windows line
                // endings. That line ends right after the id, without "(current)".
                Assert.Contains("  - Pridefen Essential Workflows (pt-library-essential)\n", output.Replace("\r", ""));
                Assert.Contains("  - Pridefen Extra Styles (stand-in) (pt-library-extra) (current)", output);
                Assert.Contains("    Workflows: 1 (last updated: ", output);

                var folder = LibraryManager.Instance.CurrentLibrary.LocalPath;
                // "1" picks the first removable library. Removing the current library deletes its
                // folder and makes the default current again.
                Assert.Equal(Result.Success, HostFixture.Run("PseudorandomRemoveLibrary", "1", "Yes").result);
                Assert.False(Directory.Exists(folder));
                Assert.Equal("pt-library-essential", LibraryManager.Instance.CurrentLibraryId);
                Assert.DoesNotContain(LibraryConfiguration.Load().Libraries, l => l.Id == "pt-library-extra");
                Assert.Equal(Essential, WorkflowNames);
            }
            finally
            {
                // Cleanup runs only if the library is still there, and then reloads the default
                // library's workflows.
                if (LibraryManager.Instance.RemoveLibrary("pt-library-extra")) WorkflowManager.Instance.LoadWorkflowsFromCurrentLibrary();
            }
        }

        [Fact]
        public void AddLibraryRefusesAUrlThatIsNoGitHubRepositoryAndARepositoryNotFound()
        {
            int requests = _host.Services.State.GitHubRequests;
            // A non-GitHub URL is refused before any request is made, so the request count stays
            // the same. A repository that does not exist costs exactly one request.
            var (result, output) = HostFixture.Run("PseudorandomAddLibrary", "https://gitlab.com/Pridefen/pt-library-extra");
            Assert.Equal(Result.Failure, result);
            Assert.Contains("Failed to add library. Check the URL format and try again.", output);
            Assert.Equal(requests, _host.Services.State.GitHubRequests);

            Assert.Equal(Result.Failure, HostFixture.Run("PseudorandomAddLibrary", "https://github.com/Pridefen/no-such-library").result);
            Assert.Equal(requests + 1, _host.Services.State.GitHubRequests);
            // Neither attempt leaves a library added.
            Assert.Equal(new[] { "pt-library-essential" }, LibraryManager.Instance.Libraries.Select(l => l.Id));
        }

        [Fact]
        public void RefreshCurrentLibraryDownloadsItAgainAndReloadsTheWorkflows()
        {
            var before = LibraryManager.Instance.CurrentLibrary;
            // The workflow is chosen before the refresh, so the test can check that it stays
            // current and is saved to the library configuration.
            WorkflowManager.Instance.CurrentWorkflowName = "SDXL Depth Render";
            int requests = _host.Services.State.GitHubRequests;
            var (result, output) = RunAndWaitForReloads(1, "PseudorandomRefreshCurrentLibrary");
            Assert.Equal(Result.Success, result);
            Assert.Contains("Refreshing library: Pridefen Essential Workflows", output);
            Assert.True(_host.Services.State.GitHubRequests > requests);
            // The library's LastDownload time moves forward, which shows the refresh downloaded
            // the library again.
            Assert.True(LibraryManager.Instance.CurrentLibrary.LastDownload > before.LastDownload);
            Assert.Equal(Essential, WorkflowNames);
            // The chosen workflow stays chosen, and saved for the next start.
            Assert.Equal("SDXL Depth Render", WorkflowManager.Instance.CurrentWorkflowName);
            Assert.Equal("pt-library-essential.sdxl_depth_render", LibraryConfiguration.Load().CurrentWorkflowId);
        }

        [Fact]
        public void RefreshWorkflowLibraryReloadsTheLibraryWorkflowsWithoutADownload()
        {
            var cached = Path.Combine(LibraryManager.Instance.CurrentLibrary.LocalPath, "sd15_edge_sketch.json");
            // Loading a cached file adds a fourth workflow. Refreshing the workflow library
            // reloads only the library's workflows, which drops that fourth one, and makes no
            // GitHub request.
            Assert.Equal(Result.Success, HostFixture.Run("PseudorandomLoadWorkflowFromFile", cached).result);
            Assert.Equal(4, WorkflowManager.Instance.Workflows.Count);
            int requests = _host.Services.State.GitHubRequests;

            Assert.Equal(Result.Success, RunAndWaitForReloads(1, "PseudorandomRefreshWorkflowLibrary").result);
            Assert.Equal(Essential, WorkflowNames);
            Assert.Equal(requests, _host.Services.State.GitHubRequests);
        }
    }
}
