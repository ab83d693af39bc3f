/*
 * Turns rendered images into per-color masks and encodes them for transfer. A bitmap becomes a
 * height×width×4 RGBA byte array. A color is matched across it to give a boolean height×width mask
 * that can be counted, upscaled, turned back into a grayscale bitmap, or flattened,
 * gzip-compressed and Base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using NumSharp;
using NumSharp.Backends.Unmanaged;
using SkiaSharp;

namespace Pseudorandom.Capture.Win;

internal class NumSharpUtil
{
	internal static NDArray CalculateMask(NDArray sourceArray, Color color)
	{
		// A pixel is in the mask only when R, G and B all match exactly; alpha is ignored. The
		// result is a height×width boolean array.
		return np.logical_and(np.logical_and((sourceArray[Slice.All, Slice.All, 0] == color.R), (sourceArray[Slice.All, Slice.All, 1] == color.G)), (sourceArray[Slice.All, Slice.All, 2] == color.B));
	}

	internal static int ColorSum(NDArray mask)
	{
		// Each true becomes 1, so the sum is the number of matching pixels.
		return mask.astype(np.int32, copy: true).Data<int>().Sum();
	}

	internal static NDArray ConvertBitmapToNdArray(SKBitmap bitmap)
	{
		int width = bitmap.Width;
		int height = bitmap.Height;
		// The array is indexed [y, x, channel] with channels in R, G, B, A order, which is the
		// layout CalculateMask reads.
		byte[,,] array = new byte[height, width, 4];
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				SKColor color = bitmap.GetPixel(x, y);
				array[y, x, 0] = color.Red;
				array[y, x, 1] = color.Green;
				array[y, x, 2] = color.Blue;
				array[y, x, 3] = color.Alpha;
			}
		}
		return np.array(array, copy: true);
	}

	internal static string ConvertMaskToCompressedBase64(NDArray array)
	{
		// The mask is flattened in row-major order, so the receiver needs the height and width to
		// rebuild it.
		return Convert.ToBase64String(Compress(NDArrayToFlatList(array).ToArray()));
	}

	internal static List<byte> NDArrayToFlatList(NDArray array)
	{
		return array.flatten().Data<byte>().ToList();
	}

	internal static byte[] Compress(byte[] data)
	{
		using MemoryStream output = new MemoryStream();
		// The gzip stream is disposed before ToArray so its final block and trailer are flushed
		// into the output.
		using (GZipStream gZipStream = new GZipStream(output, CompressionMode.Compress))
		{
			gZipStream.Write(data, 0, data.Length);
		}
		return output.ToArray();
	}

	internal static NDArray ScaleMaskArray(NDArray maskArray, float scaleFactor)
	{
		// Factors of 1 or less return the input unchanged, so the function never downscales, and
		// the array keeps its original type.
		if (scaleFactor <= 1f)
		{
			return maskArray;
		}
		int originalHeight = (int)maskArray.shape[0];
		int originalWidth = (int)maskArray.shape[1];
		int newHeight = (int)Math.Round((double)((float)originalHeight * scaleFactor));
		int newWidth = (int)Math.Round((double)((float)originalWidth * scaleFactor));
		NDArray floatArray = maskArray.astype(np.float32, copy: true);
		// Whole-number factors copy each pixel into a k×k block. For example, a 3×4 mask at scale
		// 2 becomes 6×8.
		if (scaleFactor == (float)(int)scaleFactor)
		{
			int integerScale = (int)scaleFactor;
			float[,] scaledData = new float[newHeight, newWidth];
			ArraySlice<float> originalData = floatArray.Data<float>();
			for (int i = 0; i < originalHeight; i++)
			{
				for (int j = 0; j < originalWidth; j++)
				{
					int originalIndex = i * originalWidth + j;
					float pixelValue = originalData[originalIndex];
					for (int di = 0; di < integerScale; di++)
					{
						for (int dj = 0; dj < integerScale; dj++)
						{
							int newI = i * integerScale + di;
							int newJ = j * integerScale + dj;
							if (newI < newHeight && newJ < newWidth)
							{
								scaledData[newI, newJ] = pixelValue;
							}
						}
					}
				}
			}
			return np.array(scaledData, copy: true);
		}
		// Fractional factors use bilinear sampling and clamp neighbours at the last row and
		// column. At scale 1.5, 4 rows become 6, and output row 5 maps to source row 3.33, which
		// reads row 3 twice.
		float[,] scaledDataBilinear = new float[newHeight, newWidth];
		ArraySlice<float> originalDataBilinear = floatArray.Data<float>();
		for (int ni = 0; ni < newHeight; ni++)
		{
			for (int nj = 0; nj < newWidth; nj++)
			{
				float origI = (float)ni / scaleFactor;
				float origJ = (float)nj / scaleFactor;
				int i1 = (int)Math.Floor(origI);
				int i2 = Math.Min(i1 + 1, originalHeight - 1);
				int j1 = (int)Math.Floor(origJ);
				int j2 = Math.Min(j1 + 1, originalWidth - 1);
				float fi = origI - (float)i1;
				float fj = origJ - (float)j1;
				float val11 = ((i1 < originalHeight && j1 < originalWidth) ? originalDataBilinear[i1 * originalWidth + j1] : 0f);
				float val12 = ((i1 < originalHeight && j2 < originalWidth) ? originalDataBilinear[i1 * originalWidth + j2] : 0f);
				float val21 = ((i2 < originalHeight && j1 < originalWidth) ? originalDataBilinear[i2 * originalWidth + j1] : 0f);
				float val22 = ((i2 < originalHeight && j2 < originalWidth) ? originalDataBilinear[i2 * originalWidth + j2] : 0f);
				float interpolatedValue = val11 * (1f - fj) * (1f - fi) + val12 * fj * (1f - fi) + val21 * (1f - fj) * fi + val22 * fj * fi;
				scaledDataBilinear[ni, nj] = interpolatedValue;
			}
		}
		return np.array(scaledDataBilinear, copy: true);
	}

	internal static SKBitmap ConvertMaskToBitmap(NDArray maskArray)
	{
		if (maskArray.ndim != 2)
		{
			throw new ArgumentException("Mask array must be 2-dimensional", "maskArray");
		}
		int height = (int)maskArray.shape[0];
		int width = (int)maskArray.shape[1];
		SKBitmap bitmap = new SKBitmap(width, height, isOpaque: false);
		// Values are taken as 0 to 1 intensities: 1 becomes 255 (white), 0 becomes black, and 0.5
		// becomes 128. Every pixel is fully opaque.
		ArraySlice<float> data = maskArray.astype(np.float32, copy: true).Data<float>();
		for (int y = 0; y < height; y++)
		{
			for (int x = 0; x < width; x++)
			{
				int index = y * width + x;
				byte grayValue = (byte)Math.Round(data[index] * 255f);
				SKColor color = new SKColor(grayValue, grayValue, grayValue, byte.MaxValue);
				bitmap.SetPixel(x, y, color);
			}
		}
		return bitmap;
	}
}
