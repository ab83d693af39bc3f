/*
 * Builds a small scene and checks what the snapshot panel shows after Capture. It adds a material
 * prompt and a gray box that uses that prompt's render material, then opens the panel, clears any
 * snapshot already there, and captures a new one. The test then checks that the snapshot lists the
 * prompt and that the panel's single image view first shows the depth map. The last button then
 * steps the view to mask 0 and that mask's prompt.
 */
using System;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.Common.SnapshotManagement;
using Pseudorandom.UI.PseudorandomPanel;
using Pseudorandom.UI.SpatialPackageUI;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    /// <summary>
    /// Tests in the "host" collection share one fixture, and xUnit does not run them in parallel
    /// with each other.
    /// </summary>
    [Collection("host")]
    public class SnapshotPanelTests
    {
        public SnapshotPanelTests(HostFixture fixture) { }

        [Fact]
        public void CaptureShowsTheCurrentSnapshotsDepthMapAndMasks()
        {
            var doc = RhinoDoc.ActiveDoc;
            var stone = PromptManager.Instance.AddMaterialPrompt(MaterialPrompt.CreateTentative("ui test stone", 0));
            var box = doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(-30, 0, 0), new Point3d(-20, 10, 15))),
                new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Gray });
            // The render material is found by the id the prompt manager gives for the stone
            // prompt, which is why the snapshot is later expected to list "ui test stone" among
            // its regional guidance prompts.
            doc.Objects.Find(box).RenderMaterial = doc.RenderMaterials.Find(PromptManager.Instance.GetMaterialIdForPrompt(stone));
            var panel = UiFixture.Open<SnapshotPanel>();
            // Any snapshot left in the shared host is cleared first, so the snapshot read after
            // Capture comes from this scene.
            if (SnapshotManager.Instance.CurrentSnapshot != null)
                UiFixture.ButtonWithText(panel, "Clear").PerformClick();

            UiFixture.ButtonWithText(panel, "Capture").PerformClick();

            var snapshot = SnapshotManager.Instance.CurrentSnapshot;
            Assert.NotNull(snapshot);
            Assert.Contains("ui test stone", snapshot.GetRegionalGuidanceTextPrompts());
            var images = panel.Children.OfType<SpatialPackageImageViewSubDiv>().Single();
            var channel = images.Children.OfType<ImageView>().Single(v => v.ID == "semanticImageView");
            var label = images.Children.OfType<Label>().Single(l => l.ID == "Object Prompt Label");
            // The shown image is identified by its size: it must match the depth map's pixel size
            // here, and mask 0's size after the arrow click.
            Assert.Equal(new Eto.Drawing.Size(snapshot.DepthMap.Width, snapshot.DepthMap.Height), channel.Image.Size);
            Assert.Equal("Depth Map", label.Text);
            // The count label is matched by its full text, so it must read exactly "This package
            // has N prompts" for the snapshot's RegionalGuidanceCount.
            Assert.Contains(images.Children.OfType<Label>(), l => l.Text == $"This package has {snapshot.RegionalGuidanceCount} prompts");

            // The right arrow steps to the first mask and its prompt.
            images.Children.OfType<Button>().Last().PerformClick();
            var mask = snapshot.GetRegionalGuidanceMaskBitmap(0);
            Assert.Equal(new Eto.Drawing.Size(mask.Width, mask.Height), channel.Image.Size);
            Assert.Equal(snapshot.GetRegionalGuidanceTextPrompt(0), label.Text);
        }
    }
}
