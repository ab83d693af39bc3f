/*
 * Holds one prompt entry as JSON "name" and "prompt"; libraries match Name against their default
 * key to choose Prompt.
 */
using Newtonsoft.Json;

namespace Pseudorandom.Common.LibraryManagement
{
    public class PromptItem
    {
        [JsonProperty("name")]
        public string? Name { get; set; }

        [JsonProperty("prompt")]
        public string? Prompt { get; set; }
    }
}
