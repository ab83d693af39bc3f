using Newtonsoft.Json;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    /// <summary>
    /// Represents the defaults section of the prompt library configuration.
    /// </summary>
    internal class PromptDefaults
    {
        [JsonProperty("scene")]
        public string Scene { get; set; }

        [JsonProperty("style")]
        public string Style { get; set; }

        [JsonProperty("negative")]
        public string Negative { get; set; }

        /// <summary>
        /// Compared against style image file names with or without extension, ignoring case.
        /// </summary>
        [JsonProperty("style_image")]
        public string StyleImage { get; set; }
    }
}
