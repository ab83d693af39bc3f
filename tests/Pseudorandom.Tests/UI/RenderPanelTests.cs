/*
 * Tests the render panel's result list and its details dialog against three results saved in a
 * fresh temp folder, each with its own seed; the oldest has an unreadable image. Restore Snapshot
 * must bring back the seed, snapshot and workflow values stored with a result. Stepping Prev onto
 * the unreadable result must log an error and show no image. Background loading is awaited with
 * spin waits, a neighbour-read event and captured console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.ResultManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.Common.WorkflowManagement;
using Pseudorandom.UI.PseudorandomPanel;
using Pseudorandom.UI.ResultUI;
using Rhino.UI;
using SkiaSharp;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    [Collection("host")]
    public class RenderPanelTests
    {
        public RenderPanelTests(HostFixture fixture) { }

        [Fact]
        public void ResultFilesAreListedAndRestoreSnapshotMakesTheirStateCurrent()
        {
            var results = ResultManager.Instance;
            // A new temp folder keeps results from other tests out of the list.
            results.ResultPath = Directory.CreateTempSubdirectory("pseudorandom-ui-results-").FullName;
            var snapshot = new Snapshot(new List<SemanticMapEntry>(), new SKBitmap(48, 32), new SKBitmap(48, 32),
                new Dictionary<string, string> { ["pmt_scene"] = "restored scene", ["pmt_style"] = "", ["pmt_negative"] = "" }, 48, 32);
            var workflow = WorkflowManager.Instance.Workflows.Single(w => w.Name == "SDXL Depth Render");
            var steps = workflow.GetAllVariables().Single(v => v.Name == "Steps");
            // Steps is 42 while saving and 10 afterwards, so the restored 42 must come from the
            // result and not from the live workflow.
            steps.IntValue = 42;
            // The oldest result's image can't be read (its size is zeroed); its metadata can.
            var unreadable = results.SaveEndpointResults(new SKBitmap(64, 64), snapshot, workflow, 333).Path;
            var bytes = File.ReadAllBytes(unreadable);
            Array.Clear(bytes, 16, 8);
            File.WriteAllBytes(unreadable, bytes);
            Thread.Sleep(5);
            // Each saved path maps to its seed, so the restored seed can be checked against
            // whichever result is listed first.
            var seeds = new Dictionary<string, int> { [unreadable] = 333 };
            foreach (var seed in new[] { 111, 222 })
            {
                seeds[results.SaveEndpointResults(new SKBitmap(64, 64), snapshot, workflow, seed).Path] = seed;
                Thread.Sleep(5); // result files are named by the millisecond
            }
            steps.IntValue = 10;

            var list = UiFixture.Open<RenderPanel>().Children.OfType<ResultImageListSubDiv>().Single();
            var thumbnails = list.Children.OfType<ResultThumbnailControl>().ToList();
            // The list must hold exactly the three saved paths; both sides are sorted, so listing
            // order isn't checked here.
            Assert.Equal(seeds.Keys.OrderBy(p => p), results.RenderResultsList.Select(r => r.Path).OrderBy(p => p));
            Assert.Equal(3, thumbnails.Count);
            Assert.Contains(list.Children.OfType<Label>(), l => l.Text == "1-3 of 3");

            // A click on the first thumbnail opens its details dialog, as a native mouse press would.
            var thumbnail = thumbnails[0].Children.OfType<ImageView>().Single();
            var created = UiFixture.Created(() =>
                ((Control.ICallback)((ICallbackSource)thumbnail).Callback).OnMouseDown(thumbnail, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty)));
            var dialog = created.OfType<RenderResultDetailsDialog>().Single();
            // The dialog loads the result in the background and hides its spinner when it is shown.
            var spinner = created.OfType<Spinner>().Single();
            // Waits up to 20 seconds for the spinner to hide, then asserts it so that a timeout
            // fails the test.
            SpinWait.SpinUntil(() => !spinner.Visible, TimeSpan.FromSeconds(20));
            Assert.False(spinner.Visible);
            // Seed, snapshot and workflow are changed first so that each restored value shows.
            PromptManager.Instance.Seed = 5;
            SnapshotManager.Instance.ClearSnapshot();
            WorkflowManager.Instance.SetCurrentWorkflow(WorkflowManager.Instance.Workflows.First(w => w.Name != "SDXL Depth Render").UniqueId);

            UiFixture.ButtonWithText(dialog, "Restore Snapshot").PerformClick();

            Assert.Equal(seeds[results.RenderResultsList[0].Path], PromptManager.Instance.Seed);
            Assert.Equal("restored scene", SnapshotManager.Instance.CurrentSnapshot.ScenePrompt);
            Assert.Equal(48, SnapshotManager.Instance.CurrentSnapshot.Width);
            Assert.Equal(workflow.UniqueId, WorkflowManager.Instance.CurrentWorkflow.UniqueId);
            Assert.Equal(42, WorkflowManager.Instance.CurrentWorkflow.GetAllVariables().Single(v => v.Name == "Steps").IntValue);
            Assert.True(Panels.IsPanelVisible(typeof(SnapshotPanel)));

            // Prev from the first result goes round to the unreadable one: the dialog shows no
            // image and no spinner, and stays ready for the next step.
            // The dialog reads the images of its neighbours once the first result is shown.
            var neighbourRead = new ManualResetEventSlim();
            // Index 2 is a neighbour of the first result by wrap-around; its PropertyChanged
            // signals that the background read has happened.
            results.RenderResultsList[2].PropertyChanged += (s, e) => neighbourRead.Set();
            created = UiFixture.Created(() =>
                ((Control.ICallback)((ICallbackSource)thumbnail).Callback).OnMouseDown(thumbnail, new MouseEventArgs(MouseButtons.Primary, Keys.None, PointF.Empty)));
            dialog = created.OfType<RenderResultDetailsDialog>().Single();
            spinner = created.OfType<Spinner>().Single();
            Assert.True(neighbourRead.Wait(TimeSpan.FromSeconds(20)));
            var output = new StringWriter();
            // Console output goes to a synchronized writer, and the check locks on that writer
            // while reading so it doesn't overlap a background write; the original Console.Out is
            // put back in finally.
            var synced = TextWriter.Synchronized(output);
            var console = Console.Out;
            Console.SetOut(synced);
            try
            {
                UiFixture.ButtonWithText(dialog, "Prev").PerformClick();
                Assert.True(SpinWait.SpinUntil(() => { lock (synced) return output.ToString().Contains("error: Render result image is null"); }, TimeSpan.FromSeconds(20)));
            }
            finally
            {
                Console.SetOut(console);
            }
            SpinWait.SpinUntil(() => !spinner.Visible, TimeSpan.FromSeconds(20));
            Assert.False(spinner.Visible);
            // The dialog's first image view holds no image for the unreadable result.
            Assert.Null(dialog.Children.OfType<ImageView>().First().Image);
        }
    }
}
