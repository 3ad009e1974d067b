/*
 * Tests for hiding bytes in a bitmap and for resolving resource paths whose spelling differs from
 * the files on disk.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Jalromex.Core;
using Xunit;

public class PlatformTests
{
	[Fact]
	public void HiddenBytesSurviveAPng()
	{
		// 300 bytes go into a 40 by 30 bitmap, which has 1200 pixels.
		byte[] data = new byte[300];
		new System.Random(300).NextBytes(data);
		string file = Path.GetTempFileName();
		using (Bitmap bitmap = new Bitmap(40, 30))
		{
			Steganographer.Encode(bitmap, data);
			// PNG is lossless, so the pixels that Decode reads back are the same ones Encode
			// wrote.
			bitmap.Save(file, ImageFormat.Png);
		}
		using (Bitmap read = new Bitmap(file))
		{
			Assert.Equal(data, Steganographer.Decode(read));
		}
		File.Delete(file);
	}

	[Theory]
	[InlineData("resources/Fonts/debugfont.fnt")]
	[InlineData("Resources/fonts/debugfont.fnt")]
	[InlineData("resources/models\\../Bitmaps/blank.png")]
	public void FixPathFindsEachSpelling(string spelling)
	{
		// Directories are created with mixed case: "Fonts" is capitalised and "bitmaps" is not.
		string root = Path.Combine(Path.GetTempPath(), "modlookup-test");
		Directory.CreateDirectory(Path.Combine(root, "resources/Fonts"));
		Directory.CreateDirectory(Path.Combine(root, "resources/bitmaps"));
		Directory.CreateDirectory(Path.Combine(root, "resources/models"));
		File.WriteAllText(Path.Combine(root, "resources/Fonts/debugfont.fnt"), "");
		File.WriteAllText(Path.Combine(root, "resources/bitmaps/blank.png"), "");

		Assert.True(File.Exists(new ModLookup().fixPath(root + "/" + spelling)));
	}
}
