using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Jalromex.Core;
using Jalromex.Drawing;
using Proteus.World;
using SdlDotNet.Graphics;
using Tao.OpenGl;

namespace Proteus.Game
{
/// <summary>
/// One saved postcard: a screenshot PNG with the world's PostcardData hidden in its pixels.
/// ReadFromFile runs on PostcardRack's worker thread and makes no GL call; the picture becomes a
/// texture at the first Draw.
/// </summary>
public class Postcard : IDisposable
{
	/// <summary>
	/// The picture is kept at this size (square, stretched back at Draw) to hold memory down.
	/// </summary>
	const int ThumbSize = 512;

	private string mPath;
	private volatile bool mLoaded;
	private PostcardData mData;
	private Surface mSurface;
	private GLSprite mSprite;
	private Rectangle mLastRect;

	public Postcard(string path)
	{
		mPath = path;
	}

	public int WorldSeed { get { return mData.WorldSeed; } }

	public bool IsLoaded()
	{
		return mLoaded;
	}

	public bool HasValidData()
	{
		return mData != null && mSurface != null;
	}

	/// <summary>
	/// Reads the picture and its hidden data: the tag "Proteus", a short version, then the
	/// PostcardData (see ProteusGame.GetPostcardData). A card that fails anywhere has no valid
	/// data; either way it ends loaded.
	/// </summary>
	public void ReadFromFile()
	{
		try
		{
			using (Bitmap bitmap = new Bitmap(mPath))
			{
				WwBuffer buff = new WwBuffer(Steganographer.Decode(bitmap));
				if (buff.ValidateString("Proteus"))
				{
					PostcardData data = new PostcardData();
					data.LoadedVersion = buff.ReadShort();
					data.ToFromBuffer(false, buff);
					mSurface = MakeThumbnail(bitmap);
					mData = data;
				}
			}
		}
		catch (Exception e)
		{
			Console.WriteLine("Postcard " + mPath + " not read: " + e.Message);
		}
		mLoaded = true;
	}

	private static Surface MakeThumbnail(Bitmap bitmap)
	{
		using (Bitmap thumb = new Bitmap(bitmap, ThumbSize, ThumbSize))
		{
			BitmapData bits = thumb.LockBits(new Rectangle(0, 0, ThumbSize, ThumbSize), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			int[] argb = new int[ThumbSize];
			Color[,] colours = new Color[ThumbSize, ThumbSize];
			for (int y = 0; y < ThumbSize; y++)
			{
				Marshal.Copy(bits.Scan0 + y * bits.Stride, argb, 0, ThumbSize);
				for (int x = 0; x < ThumbSize; x++)
					colours[x, y] = Color.FromArgb(argb[x]);
			}
			thumb.UnlockBits(bits);

			Surface surface = new Surface(ThumbSize, ThumbSize);
			surface.SetPixels(new Point(0, 0), colours);
			return surface;
		}
	}

	/// <summary>
	/// Draws the picture in rect on a white frame border pixels wide, and remembers rect for
	/// Update's click test.
	/// </summary>
	public void Draw(Rectangle rect, int border, GLSprite borderSprite)
	{
		mLastRect = rect;
		if (mSprite == null)
			mSprite = new GLSprite(mSurface);

		Rectangle frame = rect;
		frame.Inflate(border, border);
		borderSprite.Draw(new Rectangle(0, 0, 1, 1), frame, Color.White, false, false, 0);
		mSprite.Draw(mSurface.Rectangle, rect, Color.White, false, false, 0);
	}

	/// <summary>
	/// True when a click without a drag lands inside the rectangle last drawn.
	/// </summary>
	public bool Update(float timeDelta, bool clickNoDrag)
	{
		return clickNoDrag && mLastRect.Contains(SdlDotNet.Input.Mouse.MousePosition);
	}

	/// <summary>
	/// A world of the card's size and seed that starts from the card's moment. Made only when the
	/// card is picked, because a new GameWorld becomes GameWorld.Instance.
	/// </summary>
	public GameWorld MakeWorld()
	{
		GameWorld world = new GameWorld(PossibleWorld.InitScript, mData.WorldSize, mData.WorldSeed, "default");
		world.PostcardData = mData;
		return world;
	}

	public void Dispose()
	{
		if (mSprite != null)
			Gl.glDeleteTextures(1, new int[] { mSprite.TextureId });
		mSprite = null;
		if (mSurface != null)
			mSurface.Dispose();
		mSurface = null;
	}
}
}
