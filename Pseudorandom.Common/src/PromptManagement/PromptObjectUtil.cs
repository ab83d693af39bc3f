/*
 * Helpers for Rhino command-line input: picking objects and returning their ids, reading a line of
 * prompt text, and turning text into a short capitalized name.
 */
using Pseudorandom.Common.CentralManagement;
using Pseudorandom.Common.Util;

using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Pseudorandom.Common.PromptManagement
{
    internal class PromptObjectUtil
    {
        /// <summary>
        /// Collects the id of every object the user picked; with group selection, picking one
        /// member takes the whole group.
        /// </summary>
        public static List<Guid> SelectMultipleObjects(string instruction)
        {
            var getObject = new GetObject();
            getObject.SetCommandPrompt(instruction);
            getObject.SubObjectSelect = false;
            getObject.GroupSelect = true;
            getObject.GetMultiple(1, 0); // 1 for minimum count of objects to pick, 0 means no maximum

            var selectedObject = new List<Guid>();
            for (int i = 0; i < getObject.ObjectCount; i++)
            {
                // Retrieve each object from the selection  
                var objectRef = getObject.Object(i);
                selectedObject.Add(objectRef.ObjectId);
            }
            // Clears the selection in the active document so the picked objects do not stay
            // highlighted.
            RhinoDoc.ActiveDoc.Objects.UnselectAll();
            return selectedObject;
        }

        public static string GetPromptFromUser(string instruction)
        {
            var getString = new GetString();
            getString.AcceptString(true);
            getString.SetCommandPrompt(instruction);

            // GetLiteralString takes the whole line with spaces; any other result, such as a
            // cancel, returns null.
            if (getString.GetLiteralString() == GetResult.String)
            {
                return getString.StringResult().Trim();
            }

            return null;
        }

        /// <summary>
        /// Capitalizes each space-separated word and joins them, cutting to 15 characters; "old
        /// weathered stone" gives "OldWeatheredStone", 17 long, cut to "OldWeatheredSto".
        /// </summary>
        private static string ConvertToCamelCase(string input)
        {
            string[] words = input.Split(new[] { ' ' });
            StringBuilder camelCase = new StringBuilder();

            foreach (string word in words)
            {
                // Empty pieces from repeated spaces are skipped.
                if (word.Length > 0)
                {
                    camelCase.Append(char.ToUpper(word[0]));
                    if (word.Length > 1)
                    {
                        camelCase.Append(word.Substring(1).ToLower());
                    }
                }
            }
            string result = camelCase.ToString();

            if (result.Length < 15)
            {
                return result;
            }
            return result.Substring(0, 15);
        }
    }
}
