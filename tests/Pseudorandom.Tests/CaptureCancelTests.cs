/*
 * Integration test, run in the shared "host" collection, that cancels a model capture by pressing
 * Escape on its progress dialog. It hooks Eto's WidgetCreated event to find the
 * CaptureProgressDialog, waits for the dialog's first label to read "capturing semantic map",
 * records the viewport display mode at that moment and sends an Escape key-down through the
 * dialog's callback. It then checks that the current snapshot is unchanged and that display mode,
 * redraw, selection and prompt material colours are back as they were. It repeats the cancel on
 * the capture that PseudorandomRender starts and checks that the number of active jobs stays the
 * same.
 */
using System;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Pseudorandom.Capture.Win;
using Pseudorandom.Common.EndpointManagement;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.SnapshotManagement;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class CaptureCancelTests
    {
        private readonly HostFixture _host;
        public CaptureCancelTests(HostFixture host) { _host = host; }

        [Fact]
        public void EscapeOnTheProgressDialogCancelsTheCaptureAndRestoresTheDocument()
        {
            var doc = _host.Doc;
            // The box at x 60 to 70 gets this prompt's material and is the only selected object,
            // so the asserts can check both the material colours and the selection after the
            // cancel.
            var tile = PromptManager.Instance.AddMaterialPrompt(MaterialPrompt.CreateTentative("green tile", 2));
            var box = doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(60, 0, 0), new Point3d(70, 10, 10))),
                new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Gray });
            doc.Objects.Find(box).RenderMaterial = doc.RenderMaterials.Find(PromptManager.Instance.GetMaterialIdForPrompt(tile));
            doc.Objects.UnselectAll();
            doc.Objects.Find(box).Select(true);
            var view = doc.Views.ActiveView;
            // Recorded before capturing so it can be compared with the mode seen mid-capture and
            // with the mode after the cancel.
            var userMode = view.ActiveViewport.DisplayMode.Id;
            doc.Views.RedrawEnabled = true;
            // Assert.Same later checks that the cancelled capture did not replace this reference.
            var before = SnapshotManager.Instance.CurrentSnapshot;
            Guid modeWhenCancelled = Guid.Empty;

            // The user presses Escape on the progress dialog while the semantic map is being captured.
            EventHandler<Eto.WidgetCreatedEventArgs> created = (s, e) =>
            {
                if (e.Instance is CaptureProgressDialog dialog)
                    dialog.Shown += (_, _) => ((Label)((StackLayout)dialog.Content).Items[0].Control).TextChanged += (label, _) =>
                    {
                        // Earlier status texts are ignored, so the cancel lands during the
                        // semantic-map step.
                        if (((Label)label).Text != "capturing semantic map") return;
                        modeWhenCancelled = view.ActiveViewport.DisplayMode.Id;
                        ((Control.ICallback)((Eto.ICallbackSource)dialog).Callback).OnKeyDown(dialog, new KeyEventArgs(Keys.Escape, KeyEventType.KeyDown));
                    };
            };
            Eto.Platform.Instance.WidgetCreated += created;
            bool captureAtRender = SnapshotManager.Instance.UpdateCaptureAtRenderTime;
            try
            {
                SnapshotManager.Instance.CapturePackageFrom3dModel();

                // Still Empty means the semantic-map step was never reached, which must fail
                // rather than pass trivially.
                Assert.NotEqual(Guid.Empty, modeWhenCancelled);
                // The capture had switched the display mode, so the equality check below proves a
                // restore rather than an untouched viewport.
                Assert.NotEqual(userMode, modeWhenCancelled);
                Assert.Same(before, SnapshotManager.Instance.CurrentSnapshot);
                Assert.False(CaptureCancellationManager.Instance.IsCapturing);
                Assert.False(SnapshotManager.Instance.IsCapturing);
                Assert.Equal(userMode, view.ActiveViewport.DisplayMode.Id);
                Assert.True(doc.Views.RedrawEnabled);
                Assert.Equal(box, doc.Objects.GetSelectedObjects(false, false).Single().Id);
                // For each prompt mapping, the colour in Item2 must equal the diffuse colour of
                // the material in Item3.
                Assert.All(PromptManager.Instance.GetPromptMaterialMappings(),
                    m => Assert.Equal(m.Item2.ToArgb(), m.Item3.ToMaterial(Rhino.Render.RenderTexture.TextureGeneration.Allow).DiffuseColor.ToArgb()));

                // Escape on the capture that a render starts: no job renders the older snapshot.
                SnapshotManager.Instance.UpdateCaptureAtRenderTime = true;
                modeWhenCancelled = Guid.Empty;
                int jobs = EndpointManager.Instance.ActiveJobs.Count;
                // The command reports Success even though its capture was cancelled.
                Assert.Equal(Result.Success, HostFixture.Run("PseudorandomRender").result);
                Assert.NotEqual(Guid.Empty, modeWhenCancelled);
                // An unchanged count means the render queued no job for the older snapshot.
                Assert.Equal(jobs, EndpointManager.Instance.ActiveJobs.Count);
            }
            finally
            {
                // The fixture is shared by the collection, so the capture setting and handler must
                // be put back even when an assert fails.
                SnapshotManager.Instance.UpdateCaptureAtRenderTime = captureAtRender;
                Eto.Platform.Instance.WidgetCreated -= created;
                doc.Objects.UnselectAll();
                PromptManager.Instance.RemoveMaterialPrompt(tile);
            }
        }
    }
}
