using System.Drawing;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// A grave slab: two thin front layers and a spine, from the memorial sheet's column beside
	/// the spirit statues.
	/// </summary>
	class Memorial : SlottedStructure
	{
		public Memorial(string typename, Vector3f pos, GameWorld world)
			: base(typename, pos, world)
		{
			InitBasis(0.4f, 0.6f, MakeUniformWobble(0.15f), 0f);
		}

		public override void Draw()
		{
			base.Draw();

			mWallColor = World.ClutManager.GetColor(InitData.ColorName);

			float sixteenth = mWidth / 16f;
			Rectangle srcRect = new Rectangle(96, 0, 16, 32);
			DrawFrontFacingPart(mBasePos, sixteenth, mWidth, mHeight, srcRect);
			DrawFrontFacingPart(mBasePos, -sixteenth, mWidth, mHeight, srcRect);
			srcRect.X += 16;
			DrawSpinePiece(mBasePos, mWidth, mHeight, srcRect);
		}
	}
}
