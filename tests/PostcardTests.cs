using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Jalromex.Core;
using Jalromex.Maths;
using Proteus.Game;
using Proteus.World;
using Xunit;

public class PostcardTests
{
	[Fact]
	public void PostcardDataReadsBackWhatGetPostcardDataWrote()
	{
		PostcardData written = new PostcardData();
		written.WorldSize = 96;
		written.WorldSeed = 1234567;
		written.EasterEggFlags = 5;
		written.Day = 3;
		written.Hour = 19.5f;
		written.Season = Seasons.Autumn;
		written.PlayerPos = new Vector3f(40.25f, 12.5f, 3.125f);
		written.PlayerFacing = 135f;
		written.PlayerHeadTilt = -12.5f;
		written.MiscBuffer = new WwBuffer(new byte[] { 7, 8, 9 });

		// The layout of ProteusGame.GetPostcardData
		WwBuffer buff = new WwBuffer();
		buff.WriteString("Proteus");
		buff.WriteShort(4);
		written.ToFromBuffer(true, buff);
		buff.WriteByte(42);

		WwBuffer card = new WwBuffer(buff.ToArray());
		Assert.True(card.ValidateString("Proteus"));
		Assert.Equal(4, card.ReadShort());
		PostcardData read = new PostcardData();
		read.ToFromBuffer(false, card);

		Assert.Equal(written.WorldSeed, read.WorldSeed);
		Assert.Equal(written.WorldSize, read.WorldSize);
		Assert.Equal(written.EasterEggFlags, read.EasterEggFlags);
		Assert.Equal(written.Season, read.Season);
		Assert.Equal(written.Day, read.Day);
		Assert.Equal(written.Hour, read.Hour);
		Assert.Equal(written.PlayerPos.X, read.PlayerPos.X);
		Assert.Equal(written.PlayerPos.Y, read.PlayerPos.Y);
		Assert.Equal(written.PlayerPos.Z, read.PlayerPos.Z);
		Assert.Equal(written.PlayerFacing, read.PlayerFacing);
		Assert.Equal(written.PlayerHeadTilt, read.PlayerHeadTilt);
		Assert.Equal(new byte[] { 7, 8, 9 }, read.MiscBuffer.ToArray());
		// Nothing past the misc bytes was taken.
		Assert.Equal(42, card.ReadByte());
	}

	/// <summary>
	/// A postcard PNG as the game saves one, holding the hidden bytes; a world's card when the
	/// bytes are CardData's.
	/// </summary>
	internal static string SaveCard(string path, WwBuffer hidden)
	{
		using (Bitmap bitmap = new Bitmap(64, 40))
		{
			Steganographer.Encode(bitmap, hidden.ToArray());
			bitmap.Save(path, ImageFormat.Png);
		}
		return path;
	}

	/// <summary>
	/// The tag, the version and a size-48 world's data, as GetPostcardData writes them.
	/// </summary>
	internal static WwBuffer CardData(int seed)
	{
		PostcardData data = new PostcardData();
		data.WorldSize = 48;
		data.WorldSeed = seed;
		data.MiscBuffer = new WwBuffer();
		WwBuffer buff = new WwBuffer();
		buff.WriteString("Proteus");
		buff.WriteShort(4);
		data.ToFromBuffer(true, buff);
		return buff;
	}

	[Fact]
	public void APostcardWithoutWorldDataEndsLoadedButInvalid()
	{
		// Taken on the title screen: no world, so only the tag and version.
		WwBuffer titleOnly = new WwBuffer();
		titleOnly.WriteString("Proteus");
		titleOnly.WriteShort(4);
		Postcard title = new Postcard(SaveCard(Path.Combine(Path.GetTempPath(), "worldb-title.png"), titleOnly));
		title.ReadFromFile();
		Assert.True(title.IsLoaded());
		Assert.False(title.HasValidData());
	}
}
