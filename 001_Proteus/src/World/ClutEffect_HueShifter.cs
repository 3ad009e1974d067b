/*
 * Tints CLUT colours by category toward two chosen hues. SetHues turns each hue into a fully
 * saturated RGB colour held in a channel, one channel for sky entries and one for object and
 * lighting entries. DoModify multiplies a matching entry's lit colour by a blend from white toward
 * that channel colour, scaled by the inherited EffectScale.
 */
using Jalromex;
using Jalromex.Core;

namespace Proteus.World
{
	internal class ClutEffect_HueShifter : ClutEffect
	{
		private Channel[] mChannels;

		public ClutEffect_HueShifter(ClutManager cm)
			: base(cm)
		{
			mChannels = new Channel[] {
				new Channel(ClutEntry.Category.Sky,0.0f),
				new Channel(ClutEntry.Category.Objects | ClutEntry.Category.Lighting,0.0f)
			};
		}

		protected override ColorF DoModify(ColorF litColour, ClutEntry ce)
		{
			for (int i = 0; i < mChannels.Length; ++i)
			{
				// Channels are checked in order, and the first one sharing a category bit with the
				// entry decides the tint.
				if ((ce.Cat & mChannels[i].mCat) != 0)
				{
					float brightDelta = Utils.Lerp(1.0f, 0.5f, EffectScale);
					ColorF c = mChannels[i].mColour;
					c.R += brightDelta;
					c.G += brightDelta;
					c.B += brightDelta;
					c.Clamp();
					// The tint runs from white at EffectScale 0 toward the channel colour, with
					// EffectScale mapped over 0..2. For example, hue 0 (red) at EffectScale 1
					// gives a tint of (1, 0.5, 0.5), halving green and blue.
					return litColour * Utils.Lerp(this.EffectScale, 0.0f, 2.0f, ColorF.White, mChannels[i].mColour);
				}
			}
			// Entries with no matching category keep the lit colour passed in.
			return litColour;
		}

		public override void Update(float time, GameWorld world)
		{
			base.Update(time, world);
		}

		public void SetHues(float h1, float h2)
		{
			mChannels[0].SetHue(h1);
			mChannels[1].SetHue(h2);
		}

		private struct Channel
		{
			private const float sixth = 1.0f / 6.0f;
			private const float hr = 0.0f;
			private const float hy = 1.0f * sixth;
			private const float hg = 2.0f * sixth;
			private const float hc = 3.0f * sixth;
			private const float hb = 4.0f * sixth;
			private const float hm = 5.0f * sixth;

			public ClutEntry.Category mCat;
			public float mHue;
			public ColorF mColour;

			public Channel(ClutEntry.Category cat, float hue)
			{
				mCat = cat;
				mHue = hue;
				mColour = ColorF.White;
			}

			/// <summary>
			/// h is a fraction of a full hue turn split into sixths: 0 red, 1/6 yellow, 1/3 green,
			/// 1/2 cyan, 2/3 blue, 5/6 magenta. Within each sixth one component ramps linearly,
			/// e.g. h = 0.25 gives r = 0.5, g = 1, b = 0.
			/// </summary>
			internal void SetHue(float h)
			{
				mHue = h;
				float r, g, b;

				if (mHue < hy)
				{
					r = 1.0f;
					g = Utils.Lerp(0.0f,1.0f,mHue / hy);
					b = 0.0f;
				}
				else if (mHue >= hy && mHue < hg)
				{
					r = Utils.Lerp(1.0f, 0.0f,(mHue - hy) / hy);
					g = 1.0f;
					b = 0.0f;
				}
				else if (mHue >= hg && mHue < hc)
				{
					r = 0.0f;
					g = 1.0f;
					b = Utils.Lerp(0.0f, 1.0f,(mHue - hg) / hy);
				}
				else if (mHue >= hc && mHue < hb)
				{
					r = 0.0f;
					g = Utils.Lerp(1.0f, 0.0f,(mHue - hc) / hy);
					b = 1.0f;
				}
				else if (mHue >= hb && mHue < hm)
				{
					r = Utils.Lerp(0.0f,1.0f,(mHue - hb)/hy);
					g=0.0f;
					b=1.0f;
				}
				else
				{
					r = 1.0f;
					g = 0.0f;
					b = Utils.Lerp(1.0f,0.0f,(mHue - hm) / hy);
				}

				mColour = new ColorF(r, g, b, 1.0f);
			}
		}
	}
}
