/*
 * Produces lists of visually separate colors. Counts up to six come from a fixed list of primary
 * and secondary colors. Larger counts build an evenly spaced grid of hue, saturation and value,
 * convert each cell to RGB with FromHSV, and draw the requested number at random without repeats,
 * so the result differs between calls.
 */
using System;
using System.Drawing;
using System.Collections.Generic;

using Rhino.Geometry;

namespace Pseudorandom.Capture.Win
{
	class UtilsColor
	{
		public static List<Color> GenerateDistinctColors(int desiredColorCount)
		{
			if (desiredColorCount == 0)
			{
				return new List<Color>();
			}
			if (desiredColorCount == 1)
			{
				return new List<Color> { System.Drawing.Color.Red };
			}
			if (desiredColorCount == 2)
			{
				return new List<Color> { System.Drawing.Color.Red, System.Drawing.Color.Blue };
			}
			if (desiredColorCount == 3)
			{
				return new List<Color> { System.Drawing.Color.Red, System.Drawing.Color.Blue, System.Drawing.Color.Green };
			}
			if (desiredColorCount == 4)
			{
				return new List<Color> { System.Drawing.Color.Red, System.Drawing.Color.Blue, System.Drawing.Color.Green, System.Drawing.Color.Cyan };
			}
			if (desiredColorCount == 5)
			{
				return new List<Color> { System.Drawing.Color.Red, System.Drawing.Color.Blue, System.Drawing.Color.Green, System.Drawing.Color.Cyan, System.Drawing.Color.Magenta };
			}
			if (desiredColorCount == 6)
			{
				return new List<Color> { System.Drawing.Color.Red, System.Drawing.Color.Blue, System.Drawing.Color.Green, System.Drawing.Color.Cyan, System.Drawing.Color.Magenta, System.Drawing.Color.Yellow };
			}
			// Saturation spans 0.5 to 1.0 and value spans 0.5 to 0.8, which keeps colors away from
			// gray, near-black and full brightness.
			double saturationMin = 0.5;
			double valueMin = 0.5;
			double saturationMax = 1.0;
			double valueMax = 0.8;
			// Divisions per axis are the rounded-up cube root. For 10 colors the root is about
			// 2.15, which gives 3 divisions and 27 candidates: hues 0, 120 and 240, saturations
			// 0.5, 0.75 and 1.0, and values 0.5, 0.65 and 0.8.
			int numDivisions = (int)Math.Ceiling(Math.Pow((double)desiredColorCount, 1.0 / 3)); //rounded up float, used for division
			double hueIncrement = 360.0f / numDivisions;
			// Counts of seven or more give at least two divisions, so this divisor is never zero.
			double saturationIncrement = (saturationMax - saturationMin) / (numDivisions - 1);
			double valueIncrement = (valueMax - valueMin) / (numDivisions - 1);

			List<Color> allColors = new List<Color>();

			Random rnd = new Random();
			for (int h = 0; h < numDivisions; h++)
			{
				double hue = h * hueIncrement;
				for (int s = 0; s < numDivisions; s++)
				{
					double saturation = saturationMin + s * saturationIncrement;
					for (int v = 0; v < numDivisions; v++)
					{
						double value = valueMin + v * valueIncrement;
						allColors.Add(FromHSV(hue, saturation, value));
					}
				}
			}

			//select colors
			List<Color> selColors = new List<Color>();
			// Removing each picked index prevents duplicates; the second check stops early if the
			// grid runs out.
			while (selColors.Count < desiredColorCount && allColors.Count > 0)
			{
				int index = rnd.Next(allColors.Count);
				selColors.Add(allColors[index]);
				allColors.RemoveAt(index);
			}

			return selColors;
		}

		/// <summary>
		/// HSV to RGB with hue in degrees and saturation and value from 0 to 1. For hue 120,
		/// saturation 0.5 and value 0.8: sector 2, f 0 and value 204, so v is 204 and p and t are
		/// 102, giving RGB (102, 204, 102).
		/// </summary>
		public static Color FromHSV(double hue, double saturation, double value)
		{
			// The modulo maps a hue of 360 back to sector 0, so it yields the same red as hue 0.
			int hInt = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
			double f = hue / 60 - Math.Floor(hue / 60);

			value *= 255;
			// Convert.ToInt32 rounds to the nearest integer, with halves going to the even one.
			int v = Convert.ToInt32(value);
			int p = Convert.ToInt32(value * (1 - saturation));
			int q = Convert.ToInt32(value * (1 - f * saturation));
			int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

			if (hInt == 0)
				return Color.FromArgb(255, v, t, p);
			else if (hInt == 1)
				return Color.FromArgb(255, q, v, p);
			else if (hInt == 2)
				return Color.FromArgb(255, p, v, t);
			else if (hInt == 3)
				return Color.FromArgb(255, p, q, v);
			else if (hInt == 4)
				return Color.FromArgb(255, t, p, v);
			else
				return Color.FromArgb(255, v, p, q);
		}
	}
}
