using Jalromex;
using Jalromex.Core;
using Jalromex.Filing;

namespace Proteus.World
{
	/// <summary>
	/// Adds a singular supplied (static) lighting colour, scaled by the effect level, to any clut entry
	/// colours with Lighting or Clouds categories that are not Fog.
	/// </summary>
	internal class ClutEffect_AdditiveLight : ClutEffect
	{
		private ColorF mColor;
		private ClutEntry.Category mCat;

		public ClutEffect_AdditiveLight(ClutManager cm)
			: base(cm)
		{
			SetColour(ColorF.White);
			mCat = ClutEntry.Category.Lighting | ClutEntry.Category.Clouds;
		}

		/// <summary>
		/// Sets the colour of the light-like categories.
		/// </summary>
		public void SetColour(ColorF col)
		{
			mColor = col;
		}

		protected override ColorF DoModify(ColorF litColour, ClutEntry ce)
		{
			// Fog entries are left out even when they also carry a light or cloud category.
			if ((ce.Cat & mCat) != 0 && (ce.Cat & ClutEntry.Category.Fog) == 0)
			{
				ColorF retCol = litColour + mColor * this.EffectScale;
				retCol.Clamp();
				return retCol;
			}
			else
				return litColour;
		}
	}
}
