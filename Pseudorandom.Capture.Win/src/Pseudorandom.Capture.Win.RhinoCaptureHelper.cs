using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using RC = Rhino.Collections;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;

namespace Pseudorandom.Capture.Win
{
    /// <summary>
    /// Maps each prompt's base color to the prompt id and the ids of the objects tagged with it.
    /// </summary>
    public class PromptDict
    {
        // This dictionary maps between base colors,
        // and the guids of prompts and their associated objects.
        Dictionary<Color, Tuple<Guid, List<Guid>>> _dictionary = new Dictionary<Color, Tuple<Guid, List<Guid>>>();
        public PromptDict() { }

        /// <summary>
        /// Returns dictionary mapping a GUID representing a unique prompt
        /// to its baseColor and guids of objects that are paired with that prompt.
        /// </summary>
        public Dictionary<Color, Tuple<Guid, List<Guid>>> ColorPromptObjectDict
        {
            // Returns a shallow copy; the object-id lists are still shared with the internal
            // dictionary.
            get { return new Dictionary<Color, Tuple<Guid, List<Guid>>>(_dictionary); }
        }

        /// <summary>
        /// Wrapper for AssignColorsToPrompts. Useful in case we need to
        /// preconstruct just a dictionary.
        /// </summary>
        /// <param name="promptGuids"></param>
        /// <param name="promptKey"></param>
        public void ConstructDict(List<Guid> promptGuids, string promptKey)
        {
            _dictionary = AssignColorsToPrompts(promptGuids, promptKey);
        }

        /// <summary>
        /// This method creates a dictionary of Color -> (Guid, RhinoObject)
        /// between a unique base color and the associated (prompt ID, objects) that they denote.
        /// This allows us to sift through a collection of objects checking for the base color ->
        /// and take action based on which prompt that objects belongs to.
        /// Prequesites. Colors should be distinct. If not it is an error.
        /// </summary>
        /// <param name="promptGuids"></param>
        /// <param name="promptKey"></param>
        /// <returns></returns>
        public static Dictionary<Color, Tuple<Guid, List<Guid>>> AssignColorsToPrompts(List<Guid> promptGuids, string promptKey)
        {
            // One color per prompt in list order. A duplicate prompt id makes Add throw below.
            List<Color> colorList = UtilsColor.GenerateDistinctColors(promptGuids.Count);
            Dictionary<Guid, Color> promptToColor = new Dictionary<Guid, Color>();
            for (int i = 0; i < promptGuids.Count; i++)
            {
                // If two colors are equal, the later prompt overwrites the earlier one in
                // colorToP.
                promptToColor.Add(promptGuids[i], colorList[i]);
            }

            var colorToP = new Dictionary<Color, Tuple<Guid, List<Guid>>>();
            foreach (var gid in promptGuids)
            {
                var bColor = promptToColor[gid];
                colorToP[bColor] = new Tuple<Guid, List<Guid>>(gid, new List<Guid>());
                // Reads the active document, not a passed-in document.
                colorToP[bColor].Item2.AddRange(ObjectGUIDsAssociatedWithPromptGUID(gid, promptKey));
            }
            return colorToP;
        }

        /// <summary>
        /// Given a prompt ID and the user string key under which objects of the active document store it,
        /// return the objects that are associated with that prompt.
        /// </summary>
        /// <param name="promptId"></param>
        /// <param name="promptKey"></param>
        /// <returns></returns>
        public static List<Guid> ObjectGUIDsAssociatedWithPromptGUID(Guid promptId, string promptKey)
        {
            List<Guid> gList = new List<Guid>();
            // Every object in the active document is scanned once per prompt.
            foreach (RhinoObject m in RhinoDoc.ActiveDoc.Objects)
            {
                string strValue = m.Attributes.GetUserString(promptKey);
                // Compared with Guid.ToString's default lowercase hyphenated form, so user strings
                // written in another format never match.
                if (!string.IsNullOrEmpty(strValue) && strValue == promptId.ToString())
                {
                    gList.Add(m.Id);
                }
            }
            return gList;
        }
    }
}
