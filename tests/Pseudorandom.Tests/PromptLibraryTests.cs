/*
 * Checks that, after a reinitialize, the prompt manager takes its scene, style and negative
 * prompts and its style image from the loaded library.
 */
using Pseudorandom.Common.LibraryManagement;
using Pseudorandom.Common.PromptManagement;
using Xunit;

namespace Pseudorandom.Tests
{
    [Collection("host")]
    public class PromptLibraryTests
    {
        [Fact]
        public void PromptManagerFallsBackOnTheLibraryPromptsAndStyleImage()
        {
            PromptManager.Instance.Reinitialize();
            Assert.Equal("a modern two-storey house with large glazing, set in a leafy garden", PromptManager.Instance.ScenePrompt);
            Assert.Equal("architectural photography, soft daylight, 35mm lens, high detail", PromptManager.Instance.StylePrompt);
            Assert.Equal("blurry, distorted perspective, text, watermark, low quality", PromptManager.Instance.NegativePrompt);

            // The library's default style image (512 px), not the embedded placeholder (256 px).
            Assert.Equal("warm_concrete", LibraryManager.Instance.GetDefaultStyleImageItem().Id);
            Assert.True(PromptManager.Instance.IsStyleImageUsingFallback);
            Assert.Equal(512, PromptManager.Instance.StyleImage.Width);
            // The embedded fallback, loaded directly, is 256 wide, so the 512-wide image above can
            // only have come from the library.
            Assert.Equal(256, PromptManager.LoadStyleImageDefaultFallback().Width);
        }
    }
}
