using System;
using System.Drawing;

namespace Jalromex.Core
{
	/// <summary>
	/// Hides bytes in the lowest bit of each pixel's red, green and blue, from the top-left pixel
	/// on, row by row. The hidden data starts with its length (4 bytes, little-endian). A lossless
	/// format (PNG) keeps it.
	/// </summary>
	public static class Steganographer
	{
		public static void Encode(Bitmap bitmap, byte[] data)
		{
			byte[] all = new byte[4 + data.Length];
			BitConverter.GetBytes(data.Length).CopyTo(all, 0);
			data.CopyTo(all, 4);

			int bits = all.Length * 8;
			for (int p = 0; p * 3 < bits; p++)
			{
				int x = p % bitmap.Width;
				int y = p / bitmap.Width;
				Color c = bitmap.GetPixel(x, y);
				int[] rgb = { c.R, c.G, c.B };
				for (int i = 0; i < 3 && p * 3 + i < bits; i++)
				{
					int bit = p * 3 + i;
					rgb[i] = (rgb[i] & ~1) | ((all[bit / 8] >> (bit % 8)) & 1);
				}
				bitmap.SetPixel(x, y, Color.FromArgb(c.A, rgb[0], rgb[1], rgb[2]));
			}
		}

		/// <summary>
		/// Returns the bytes Encode hid; an empty array when the length read cannot fit the image.
		/// </summary>
		public static byte[] Decode(Bitmap bitmap)
		{
			byte[] length = Read(bitmap, 0, 4);
			int count = BitConverter.ToInt32(length, 0);
			if (count < 0 || (4L + count) * 8 > 3L * bitmap.Width * bitmap.Height)
			{
				return new byte[0];
			}
			return Read(bitmap, 4, count);
		}

		static byte[] Read(Bitmap bitmap, int offset, int count)
		{
			byte[] data = new byte[count];
			for (int bit = offset * 8; bit < (offset + count) * 8; bit++)
			{
				int p = bit / 3;
				Color c = bitmap.GetPixel(p % bitmap.Width, p / bitmap.Width);
				int value = (bit % 3 == 0 ? c.R : bit % 3 == 1 ? c.G : c.B) & 1;
				data[bit / 8 - offset] |= (byte)(value << (bit % 8));
			}
			return data;
		}
	}
}
