namespace Pseudorandom.UI.PromptUI
{
    using Eto.Forms;
    using Pseudorandom.Common.PromptManagement;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Provides shared control instances and utility classes for the prompting UI.
    /// </summary>
    internal class SharedControls
    {
        /// <summary>
        /// Creates a button that triggers the detach of material prompts from the specified Rhino objects.
        /// </summary>
        public static Button DetachPromptsFromObjectsButton(List<Guid> objectGuids, string msg)
        {
            // The prompt manager is resolved once, when the button is built, and the click handler
            // captures that instance.
            PromptManager promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();
            // A snapshot of the object ids is taken here, so later changes to the caller's list do
            // not affect what the click acts on.
            List<Guid> objectGuidsCopy = new List<Guid>(objectGuids);
            var button = new Button();
            button.Text = msg;
            button.Click += (sender, e) =>
            {
                foreach (var objId in objectGuidsCopy)
                {
                    // Each object is detached on its own. An empty list makes the click do
                    // nothing.
                    promptManager.DetachMaterialPromptFromObject(objId);
                }
            };
            return button;
        }

        /// <summary>
        /// Creates a button that attaches the given material prompt to all selected Rhino objects.
        /// </summary>
        public static Button AttachPromptsToObjectsButton(List<Guid> objectGuids, Guid pmtGuid, string msg)
        {
            PromptManager promptManager = ServiceLocatorProvider.ServiceLocator.GetPromptManager();
            List<Guid> objectGuidsCopy = new List<Guid>(objectGuids);
            var button = new Button();
            button.Text = msg;
            button.Click += (sender, e) =>
            {
                foreach (var objId in objectGuidsCopy)
                {
                    // The same prompt id is attached to every captured object, one call per
                    // object.
                    promptManager.AttachMaterialPromptToObject(objId, pmtGuid);
                }
            };
            return button;
        }
    }
}
