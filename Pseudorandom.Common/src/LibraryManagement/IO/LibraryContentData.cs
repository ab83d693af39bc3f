/*
 * Holds library content as workflow JSON strings keyed by string, a prompt library and style image
 * items, and counts everything held.
 */
using System.Collections.Generic;

namespace Pseudorandom.Common.LibraryManagement.IO
{
    internal class LibraryContentData
    {
        public Dictionary<string, string> WorkflowJsons { get; set; } = new Dictionary<string, string>();
        public PromptLibrary PromptLibrary { get; set; } = new PromptLibrary();
        public List<LibraryStyleImageItem> StyleImageItems { get; set; } = new List<LibraryStyleImageItem>();
        /// <summary>
        /// For example, 2 workflows, 3 scene, 1 style, no negative list and 4 images give 10, since
        /// null prompt sections count as zero.
        /// </summary>
        public int TotalContentCount => WorkflowJsons.Count +
               (PromptLibrary?.Scene?.Count ?? 0) + (PromptLibrary?.Style?.Count ?? 0) + (PromptLibrary?.Negative?.Count ?? 0) +
               StyleImageItems.Count;
    }
}
