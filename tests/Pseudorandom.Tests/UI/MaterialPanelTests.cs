/*
 * Exercises the material panel. Edits in the environmental prompt text areas take effect only on
 * Apply. A new prompt made from the selection is attached as a render material to each selected
 * object. The test ends by checking that the prompt's image setter refuses a bitmap that is too
 * small.
 */
using System;
using System.Drawing;
using System.Linq;
using Eto.Forms;
using Pseudorandom.Common.PromptManagement;
using Pseudorandom.UI.PromptUI;
using Pseudorandom.UI.PseudorandomPanel;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using SkiaSharp;
using Xunit;

namespace Pseudorandom.Tests.UI
{
    [Collection("host")]
    public class MaterialPanelTests
    {
        public MaterialPanelTests(HostFixture fixture) { }

        [Fact]
        public void EnvironmentalPromptsAreSetOnApply()
        {
            var environment = UiFixture.Open<MaterialPanel>().Children.OfType<EnvironmentalPromptDiv>().Single();
            // The three text areas hold the scene, style and negative prompts, in that order.
            var areas = environment.Children.OfType<TextArea>().ToList();
            areas[0].Text = "a quiet courtyard at dusk";
            areas[1].Text = "loose watercolour";
            areas[2].Text = "people, cars";
            // Typing alone must not change the prompt; only the Apply button does.
            Assert.NotEqual("a quiet courtyard at dusk", PromptManager.Instance.ScenePrompt);

            UiFixture.ButtonWithText(environment, "Apply Changes").PerformClick();

            Assert.Equal("a quiet courtyard at dusk", PromptManager.Instance.ScenePrompt);
            Assert.Equal("loose watercolour", PromptManager.Instance.StylePrompt);
            Assert.Equal("people, cars", PromptManager.Instance.NegativePrompt);
        }

        [Fact]
        public void PromptAddedForTheSelectedObjectsIsAttachedToThem()
        {
            var doc = RhinoDoc.ActiveDoc;
            var assignment = UiFixture.Open<MaterialPanel>().Children.OfType<MaterialPromptAssignmentDiv>().Single();
            // Clearing the selection first leaves only the two boxes made here selected.
            doc.Objects.UnselectAll();
            // Two 10-unit boxes at x 0 and x 20, so they don't overlap.
            var ids = new[] { 0, 20 }.Select(x => doc.Objects.Add(Brep.CreateFromBox(new BoundingBox(new Point3d(x, 0, 0), new Point3d(x + 10, 10, 10))),
                new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Gray })).ToList();
            foreach (var id in ids)
                doc.Objects.Find(id).Select(true);

            // Created gathers the windows opened while the button is clicked; the single prompt
            // dialog among them is filled in and confirmed.
            var dialog = UiFixture.Created(() => UiFixture.ButtonWithText(assignment, "assign to new prompt").PerformClick())
                .OfType<MaterialPromptDetailsDialog>().Single();
            dialog.Children.OfType<TextArea>().Single().Text = "ui test brick";
            dialog.PositiveButtons.Single().PerformClick();

            var promptId = PromptManager.Instance.MaterialPrompts.Single(p => p.Value.TextPrompt == "ui test brick").Key;
            var materialId = PromptManager.Instance.GetMaterialIdForPrompt(promptId);
            // RenderMaterial?.Id gives null for an object without a material, which fails the
            // match.
            Assert.All(ids, id => Assert.Equal(materialId, doc.Objects.Find(id).RenderMaterial?.Id));
            Assert.Single(assignment.Children.OfType<MaterialPromptAssignmentSubDivC>());
            doc.Objects.UnselectAll();

            // An image below the minimum size is refused, and the prompt keeps the image it holds.
            var prompt = PromptManager.Instance.MaterialPrompts[promptId];
            // A 300-pixel square is accepted and a 100-pixel square is refused, so the minimum
            // lies above 100 and at most 300.
            prompt.ImagePrompt = new SKBitmap(300, 300);
            var image = prompt.ImagePrompt;
            Assert.Throws<ArgumentException>(() => prompt.ImagePrompt = new SKBitmap(100, 100));
            Assert.Same(image, prompt.ImagePrompt);
            prompt.ImagePrompt = null;
        }
    }
}
