/*
 * Blends named palettes into the manager's colours in two sets. Replace palettes lerp a colour
 * toward their combination, and add palettes' weighted sum is added on top. InitPalette registers
 * a channel per name, and SetPaletteTarget and ReduceAll set each channel's target level. Every
 * Update steps levels toward targets and rebuilds the combined CLUT for each set, and DoModify
 * then reads the entry with the same name from those combined CLUTs. InitPalette must run for a
 * channel before SetPaletteTarget names it.
 */
using System;
using System.Collections.Generic;
using Jalromex;
using Jalromex.Core;

namespace Proteus.World
{
	/// <summary>
	/// Provides the capability to blend multiple <see cref="Clut"/> instances as an effect
	/// on the final CLUT derived from a <see cref="ClutManager"/>.
	/// </summary>
	internal class ClutEffect_ReplacementPalette : ClutEffect
	{
		public ClutEffect_ReplacementPalette(ClutManager cm)
			: base(cm)
		{
		}

		public enum PalType { Replace, Add };
		Clut mCombinedReplaceClut;
		Clut mCombinedAddClut;

		/// <summary>
		/// Entries with an Objects or Terrain bit pass through unchanged.
		/// </summary>
		ClutEntry.Category mExcludedCategories = ClutEntry.Category.Objects | ClutEntry.Category.Terrain;

		private class PalInfo
		{
			Clut mPalette;
			float mLevel;
			float mTarget;

			public Clut Palette { get { return mPalette; } }
			public float Level { get { return mLevel; } }
			public float Target { set { mTarget = value; } }

			public PalInfo(Clut pal)
			{
				mPalette = pal;
			}

			/// <summary>
			/// Updates <see cref="Level"/> toward <see cref="Target"/> at a rate of <see cref="speed"/>.
			/// </summary>
			public void Update(float time, float speed)
			{
				Utils.StepTowards(ref mLevel, mTarget, speed, time);
			}
		};

		Dictionary<string, PalInfo> mRepPalettes = new Dictionary<string, PalInfo>();
		Dictionary<string, PalInfo> mAddPalettes = new Dictionary<string, PalInfo>();

		/// <summary>
		/// Highest replace-channel level from the last rebuild that had any level above zero. It
		/// scales how far DoModify moves toward the replacement colour.
		/// </summary>
		float mAverageBlendFactor;

		protected override ColorF DoModify(ColorF litColour, ClutEntry ce)
		{
			if ((ce.Cat & mExcludedCategories) != 0)
				return litColour;

			mClutManager.CheckVersusSnapshot();
			ColorF modifiedColour = litColour;

			if (mCombinedReplaceClut != null && mRepPalettes.Count > 0)
			{
				ClutEntry repEntry = mCombinedReplaceClut.GetEntry(ce.Name);
				ColorF repColour = repEntry.Color;
				// Example: levels of 0.3 and 0.8 give a blend factor of 0.8. At EffectScale 0.5
				// the colour then moves 40% of the way from the lit colour to the combined
				// replacement.
				modifiedColour = Utils.Lerp(EffectScale * this.mAverageBlendFactor, 0.0f, 1.0f, litColour, repColour);
				modifiedColour.Clamp();
			}

			if (mCombinedAddClut != null && mAddPalettes.Count > 0)
			{
				ClutEntry addEntry = mCombinedAddClut.GetEntry(ce.Name);
				ColorF addColour = addEntry.Color;
				// The additive colour is scaled by EffectScale on RGB only, keeping its alpha,
				// before it is added and clamped.
				addColour.MultiplyExceptAlpha(EffectScale);
				modifiedColour += addColour;
				modifiedColour.Clamp();
			}
			mClutManager.CheckVersusSnapshot();

			return modifiedColour;
		}

		public override void Update(float time, GameWorld world)
		{
			mClutManager.CheckVersusSnapshot();
			base.Update(time, world);
			UpdateAndCombinePalettes(mCombinedReplaceClut, mRepPalettes, true, time);
			UpdateAndCombinePalettes(mCombinedAddClut, mAddPalettes, false, time);
			mClutManager.CheckVersusSnapshot();
		}

		/// <summary>
		/// Rebuilds combinedClut in place. It clears the CLUT to black, steps every channel's
		/// level, and adds each palette whose level is above zero, weighted by that level. For the
		/// replace set it then applies DivideColours and records the largest level. If every level
		/// is zero, nothing is added and the combined colours stay black.
		/// </summary>
		private void UpdateAndCombinePalettes(Clut combinedClut, Dictionary<string, PalInfo> componentPalettes, bool average, float time)
		{
			if (combinedClut != null && componentPalettes.Count > 0)
			{
				combinedClut.SetAllToBlack();
				combinedClut.ResetSumTotals();

				float maxBlendFactor = 0;
				float curBlendFactor;

				foreach (var kvp in componentPalettes)
				{
					kvp.Value.Update(time, InterpSpeed);
					curBlendFactor = kvp.Value.Level;
					if (curBlendFactor > 0.0f)
					{
						combinedClut.AddClut(kvp.Value.Palette, curBlendFactor, false);
						maxBlendFactor = Math.Max(curBlendFactor, maxBlendFactor);
					}
				}

				if(maxBlendFactor > 0.0f)
				{
					if (average)
					{
						combinedClut.DivideColours();
						this.mAverageBlendFactor = maxBlendFactor;
					}
				}

				combinedClut.ClampAllColours();
			}
		}

		/// <summary>
		/// A channelName that is already registered keeps its first palette. The combined CLUT for
		/// each type is created once, from the palette of the first channel initialised with that
		/// type.
		/// </summary>
		internal void InitPalette(string channelName, string palName, PalType type)
		{
			if (type == PalType.Add)
			{
				if (!mAddPalettes.ContainsKey(channelName))
				{
					mAddPalettes[channelName] = new PalInfo(mClutManager.GetClut(palName));
				}
				if (mCombinedAddClut == null)
				{
					mCombinedAddClut = new Clut("add");
					mCombinedAddClut.Set(mClutManager.GetClut(palName));
				}
			}
			else if (type == PalType.Replace)	
			{
				if (!mRepPalettes.ContainsKey(channelName))
				{
					mRepPalettes[channelName] = new PalInfo(mClutManager.GetClut(palName));
				}
				if (mCombinedReplaceClut == null)
				{
					mCombinedReplaceClut = new Clut("rep");
					mCombinedReplaceClut.Set(mClutManager.GetClut(palName));
				}
			}
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for a channel name never passed to
		/// InitPalette.
		/// </summary>
		internal void SetPaletteTarget(string channelName, float level, PalType type)
		{
			if (type == PalType.Add)
			{
				mAddPalettes[channelName].Target = level;
			}
			else if (type == PalType.Replace)
			{
				mRepPalettes[channelName].Target = level;
			}
		}

		///<param name="except">A channel name whose palette contribution is not reduced.</param>
		internal void ReduceAll(string except)
		{
			ReduceAll(mAddPalettes, except);
			ReduceAll(mRepPalettes, except);
		}

		/// <summary>
		/// Only targets change here. Levels fall toward zero at InterpSpeed over later Updates.
		/// </summary>
		private void ReduceAll(Dictionary<string, PalInfo> palettes, string except)
		{
			foreach (var kvp in palettes)
			{
				if (kvp.Key != except)
					kvp.Value.Target = 0.0f;
			}
		}
	}
}
