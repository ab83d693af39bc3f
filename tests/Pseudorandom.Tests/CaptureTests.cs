/*
 * Integration test, run in the shared "host" collection, that captures a snapshot from a scene
 * with two material prompts spread over three boxes plus one box without a prompt. It checks the
 * regional guidance entries and their coverage, the depth and edge maps and the metadata count,
 * and then checks that display mode, redraw, selection and prompt material colours were restored.
 * Finally it writes the snapshot to JSON, clears it and loads it back to compare. AddBox places a
 * grey 10 by 10 box of the given height at x.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Pseudorandom.Capture.Win;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.SnapshotManagement;
using Rhino.DocObjects;
using Rhino.Geometry;
using SkiaSharp;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class CaptureTests
    {
        private readonly HostFixture _host;
        public CaptureTests(HostFixture host) { _host = host; }

        private Guid AddBox(double x, double height, Guid promptId)
        {
            var id = _host.Doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + 10, 10, height))),
                new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Gray });
            // Guid.Empty leaves the box without a prompt material, so it adds no guidance entry.
            if (promptId != Guid.Empty)
            {
                _host.Doc.Objects.Find(id).RenderMaterial = _host.Doc.RenderMaterials.Find(PromptManager.Instance.GetMaterialIdForPrompt(promptId));
            }
            return id;
        }

        [Fact]
        public void CaptureMakesOneMaskPerPromptMaterialAndRestoresTheDocument()
        {
            var doc = _host.Doc;
            var brick = PromptManager.Instance.AddMaterialPrompt(MaterialPrompt.CreateTentative("red brick", 0));
            var glass = PromptManager.Instance.AddMaterialPrompt(MaterialPrompt.CreateTentative("blue glass", 1));
            AddBox(0, 10, brick);
            AddBox(20, 20, glass);
            AddBox(40, 5, glass);
            // The plain box is selected so the test can check that the capture restores the
            // selection.
            var plain = AddBox(-20, 10, Guid.Empty);
            doc.Objects.Find(plain).Select(true);
            var view = doc.Views.ActiveView;
            var userMode = view.ActiveViewport.DisplayMode.Id;
            doc.Views.RedrawEnabled = true;

            SnapshotManager.Instance.CapturePackageFrom3dModel();

            var snapshot = SnapshotManager.Instance.CurrentSnapshot;
            Assert.NotNull(snapshot);
            // One entry per prompt, not per object: glass on two boxes still gives one entry.
            Assert.Equal(new[] { "blue glass", "red brick" }, snapshot.RegionalGuidance.Select(e => e.TextPrompt).OrderBy(t => t));
            // Each prompt must be visible in the view without filling most of it.
            Assert.All(snapshot.RegionalGuidance, e => Assert.InRange(e.CoveragePercent, 0.5f, 60f));
            var glassEntry = snapshot.RegionalGuidance.Single(e => e.TextPrompt == "blue glass");
            // Glass covers two boxes, one of them 20 tall, against a single 10-tall brick box.
            Assert.True(glassEntry.CoveragePercent > snapshot.RegionalGuidance.Single(e => e.TextPrompt == "red brick").CoveragePercent);
            Assert.Equal(snapshot.Width, snapshot.DepthMap.Width);
            // The capture size follows the multiple-of-64 resize rule.
            Assert.Equal(0, snapshot.DepthMap.Width % 64);
            // At least two grey levels means the depth map is not flat.
            Assert.True(DistinctGreys(snapshot.DepthMap) >= 2);
            Assert.NotNull(snapshot.EdgeMap);
            // The count is compared with the document at capture time, including objects the
            // fixture already holds.
            Assert.Equal(doc.Objects.Count, snapshot.Metadata.Counts.DocObjectCount);

            Assert.Equal(userMode, view.ActiveViewport.DisplayMode.Id);
            Assert.True(doc.Views.RedrawEnabled);
            Assert.Equal(plain, doc.Objects.GetSelectedObjects(false, false).Single().Id);
            Assert.All(PromptManager.Instance.GetPromptMaterialMappings(),
                m => Assert.Equal(m.Item2.ToArgb(), m.Item3.ToMaterial(Rhino.Render.RenderTexture.TextureGeneration.Allow).DiffuseColor.ToArgb()));

            // The snapshot written out reads back as the current one.
            var file = Path.Combine(HostFixture.Home, "snapshot.json");
            File.WriteAllText(file, SnapshotManager.Instance.SerializeCurrentSnapshot());
            // Clearing first means the asserts below can only pass if the file load supplies the
            // snapshot.
            SnapshotManager.Instance.ClearSnapshot();
            var loaded = SnapshotManager.Instance.LoadSnapshotFromJSONFile(file);
            Assert.True(loaded.Success);
            Assert.Equal(snapshot.GetRegionalGuidanceTextPrompts(), loaded.Snapshot.GetRegionalGuidanceTextPrompts());
            Assert.Equal(snapshot.DepthMap.Width, loaded.Snapshot.DepthMap.Width);
        }

        /// <summary>
        /// Counts distinct red values only, since a grey depth map has equal channels.
        /// </summary>
        private static int DistinctGreys(SKBitmap bmp) =>
            Enumerable.Range(0, bmp.Height).SelectMany(y => Enumerable.Range(0, bmp.Width).Select(x => bmp.GetPixel(x, y).Red)).Distinct().Count();
    }
}
