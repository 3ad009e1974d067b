using System.Drawing;
using Jalromex.Drawing;
using Jalromex.Filing;
using Proteus.World;
using Tao.OpenGl;

namespace Proteus.Game
{
/// <summary>
/// The island the title screen offers: a GameWorld made but not generated, and its silhouette,
/// drawn standing on the horizon.
/// </summary>
public class PossibleWorld
{
	/// <summary>
	/// The world-init script under Resources/scripts/ that every new world runs.
	/// </summary>
	public const string InitScript = "worldinit.lua";

	/// <summary>
	/// Silhouette pixels per unit of terrain height.
	/// </summary>
	const int SilhouetteVerticalScale = 3;

	private GameWorld mWorld;
	private TextureHandle mSilhouette;
	private GLSprite mSprite;

	public PossibleWorld(int size, int seed, string palette)
	{
		mWorld = new GameWorld(InitScript, size, seed, palette);
		mSilhouette = mWorld.CreateIslandSilhouette(SilhouetteVerticalScale);
		mSprite = new GLSprite(TextureLoader.Instance.GetTexture(mSilhouette));
	}

	/// <summary>
	/// The span of screen the island's icon is given. The title draws and picks by its own
	/// layout, so nothing here keeps it.
	/// </summary>
	public void SetScreenPos(int left, int right)
	{
	}

	/// <summary>
	/// Draws the silhouette zoom times its pixel size, centred on x with its foot on y, shaded
	/// from topColour at the top of the texture to bottomColour at the foot.
	/// </summary>
	public void Draw(Color topColour, Color bottomColour, int x, int y, float zoom)
	{
		if (mSprite == null)
			return;

		int w = (int)(mSprite.TextureWidth * zoom);
		int h = (int)(mSprite.TextureHeight * zoom);
		Rectangle dest = new Rectangle(x - w / 2, y - h, w, h);

		Gl.glEnable(Gl.GL_TEXTURE_2D);
		Gl.glBindTexture(Gl.GL_TEXTURE_2D, mSprite.TextureId);
		Gl.glEnable(Gl.GL_BLEND);
		Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
		mSprite.DrawPrepare(mSprite.Surface.Rectangle);
		Gl.glBegin(Gl.GL_QUADS);
		Gl.glColor4ub(topColour.R, topColour.G, topColour.B, topColour.A);
		Gl.glTexCoord2f(mSprite.corners[0].X, mSprite.corners[0].Y);
		Gl.glVertex2i(dest.Left, dest.Top);
		Gl.glTexCoord2f(mSprite.corners[1].X, mSprite.corners[1].Y);
		Gl.glVertex2i(dest.Right, dest.Top);
		Gl.glColor4ub(bottomColour.R, bottomColour.G, bottomColour.B, bottomColour.A);
		Gl.glTexCoord2f(mSprite.corners[2].X, mSprite.corners[2].Y);
		Gl.glVertex2i(dest.Right, dest.Bottom);
		Gl.glTexCoord2f(mSprite.corners[3].X, mSprite.corners[3].Y);
		Gl.glVertex2i(dest.Left, dest.Bottom);
		Gl.glEnd();
	}

	/// <summary>
	/// The world to generate and play.
	/// </summary>
	public GameWorld Pick()
	{
		return mWorld;
	}

	public void DisposeSprite()
	{
		if (mSprite != null)
			Gl.glDeleteTextures(1, new int[] { mSprite.TextureId });
		mSprite = null;
		mSilhouette.Unload();
	}

	/// <summary>
	/// Lets go of the world; a picked world lives on in the game.
	/// </summary>
	public void DisposeWorld()
	{
		mWorld = null;
	}
}
}
