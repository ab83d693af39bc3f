using System;
using System.Collections.Generic;
using System.Drawing;

namespace Pseudorandom.Common.PromptManagement
{
    /// <summary>
    /// Utility class providing predefined material colors with integer index mapping.
    /// </summary>
    public static class MaterialColorUtil
    {
        /// <summary>
        /// List positions are the public color indices; reordering or inserting an entry changes
        /// the color every stored index maps to.
        /// </summary>
        private static readonly List<Color> _predefinedColors = new List<Color>
        {
            // 0: Blue
            Color.FromArgb(1, 76, 223),
            
            // 1: Green
            Color.FromArgb(0, 125, 60),
            
            // 2: Pink
            Color.FromArgb(149, 0, 93),
            
            // 3: Indigo
            Color.FromArgb(46, 54, 115),
            
            // 4: Fuchsia
            Color.FromArgb(255, 112, 252),
            
            // 5: Light Orange
            Color.FromArgb(240, 170, 102),
            
            // 6: Teal
            Color.FromArgb(104, 202, 170),
            
            // 7: Rose
            Color.FromArgb(253, 158, 167),
            
            // 8: Brown
            Color.FromArgb(158, 81, 0),
            
            // 9: Periwinkle
            Color.FromArgb(110, 159, 255),
            
            // 10: Spring Green
            Color.FromArgb(0, 177, 65),
            
            // 11: Mauve
            Color.FromArgb(171, 145, 199)
        };

        /// <summary>
        /// Number of predefined colors (valid indices are 0-11)
        /// </summary>
        public const int MaxColorCount = 12;

        /// <summary>
        /// Gets a Color instance by its index (0-11 for Material colors)
        /// </summary>
        /// <param name="index">Index from 0-11</param>
        /// <returns>Corresponding Material Color</returns>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when index is outside 0-11 range</exception>
        public static Color GetColorByIndex(int index)
        {
            // The bound uses MaxColorCount rather than the list's count, so the constant must
            // match the list's length of 12.
            if (index < 0 || index >= MaxColorCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index), 
                    $"Index must be between 0 and {MaxColorCount - 1}, but was {index}");
            }
            
            return _predefinedColors[index];
        }


        /// <summary>
        /// Finds the index of a given Color instance.
        /// Returns -1 if the color is not found in the predefined colors.
        /// </summary>
        /// <param name="color">The color instance to search for</param>
        /// <returns>Index of the color, or -1 if not found</returns>
        public static int GetIndexByColor(Color color)
        {
            for (int i = 0; i < _predefinedColors.Count; i++)
            {
                // Colors are compared by their ARGB value, so a named Color with the same
                // components still matches. All entries are fully opaque, so a color with alpha
                // below 255 never matches.
                if (_predefinedColors[i].ToArgb() == color.ToArgb())
                {
                    return i;
                }
            }
            // When two entries have the same value, the lower index is returned; -1 is never a
            // valid index for GetColorByIndex.
            return -1; // Not found
        }

        /// <summary>
        /// Checks if the given index is valid.
        /// </summary>
        /// <param name="index">Index to check</param>
        /// <returns>True if valid, false otherwise</returns>
        public static bool IsValidColorIndex(int index)
        {
            return index >= 0 && index < MaxColorCount;
        }

        /// <summary>
        /// Gets all predefined colors as a read-only collection.
        /// </summary>
        /// <returns>Collection of all Material colors</returns>
        public static IReadOnlyList<Color> GetAllColors()
        {
            // The result is a read-only wrapper over the shared list, not a copy.
            return _predefinedColors.AsReadOnly();
        }
    }
}
