/*
 * Holds the named colour tables (cluts) and a main table that drawing reads from. The constructor
 * builds the effect chain and opens the palette bitmap. It then runs a Lua script that calls back
 * into AddClut, AllInOnePaletteEntry and SetClut to fill the table, after which it frees the
 * bitmap and snapshots the base colours. SetClut and SetLerpedClut copy or blend named tables into
 * the main one. GetColor serves colours from a cache, each lit by the general tint and passed
 * through the active effects. Update invalidates the cache every frame, so colours are rebuilt
 * lazily on the first GetColor that follows.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{
	public class ClutManager
	{
		public delegate void OnClutChangeEvent();
		
		/// <summary>
		/// Raised only by SetLerpedClut; SetClut does not raise it.
		/// </summary>
		public OnClutChangeEvent OnClutChange;
		
		/// <summary>
		/// The palette is a grid of 16×16 cells, each 16×16 pixels. The general tint sits at local
		/// pixel (15,0) of a cell.
		/// </summary>
		const int paletteGridX = 16;
		const int paletteGridY = 16;
		const int generalTintX = 15;
		const int generalTintY = 0;
		
		// This is the only clut used directly for drawing stuff...
		// the others simply get written into it
		private Clut			mMainClut;

		private Jalromex.Filing.TextureHandle		mCurrentPaletteTextureHandle;
		private SdlDotNet.Graphics.Surface	mCurrentPaletteSurface;
		
		private Dictionary <string,
					Clut>		mClutTable = new Dictionary<string,
											Clut>();
		
		private int					mSeason;
		private int					mColorWildness = -1;
		private	ClutEffect_HueShifter		mHueShifter;
		private ClutEffect_HueOscillators	mHueOscillator;
		private ClutEffect_AdditiveLight	mAdditiveLight;
		private ClutEffect_ReplacementPalette	mReplacementPalette;
		
		
		internal ClutEffect_HueShifter HueShifter { get { return mHueShifter; } }
		internal ClutEffect_HueOscillators HueOscillator { get { return mHueOscillator; } }
		internal ClutEffect_AdditiveLight AdditiveLight { get { return mAdditiveLight; } }
		internal ClutEffect_ReplacementPalette ReplacementPalette { get { return mReplacementPalette; } }
		
		private ClutEffect[]		mEffects;
		
		private Dictionary <string,
					Dictionary <string, ColorF>> snap;
		
		private bool				mColourCacheValid;
		private ColorF				mTintIncludingCurrentAdditive;
		
		private WwRandom			tempRNG = new WwRandom();
		
		public	ClutManager (int season,
							 string paletteFilename,
							 int colorWildness)
		{
			// Chooses which pair of colour channels AllInOnePaletteEntry swaps. Any value other
			// than 0, 1 or 2, including the default −1, leaves colours as they are.
			mColorWildness = colorWildness;
			
			// Order is important here because of interdependencies of the clut colours...
			mEffects = new ClutEffect[]
			{
				mReplacementPalette = new ClutEffect_ReplacementPalette(this),
				mAdditiveLight = new ClutEffect_AdditiveLight(this),
				mHueOscillator = new ClutEffect_HueOscillators(this),
				mHueShifter = new ClutEffect_HueShifter(this),
			};
				
				
			mSeason = season;

			mMainClut = new Clut ("main");
			
			string	paletteFullPath = "palette/" + paletteFilename + ".png";
		
			SetPaletteBitmap (paletteFullPath);
			
			LuaHelper.InitLua (this, LuaRegistration, "Resources/scripts/clut.lua");
			
			// The palette surface is only needed while the Lua script runs. After this point
			// AllInOnePaletteEntry can no longer read pixels.
			FreeBitmap ();
			
			snap = SnapshotCluts ();
		}

		
		private void FreeBitmap()
		{
			mCurrentPaletteSurface = null;
			mCurrentPaletteTextureHandle.Unload();
		}
		
		
		public void SetClut(string name)
		{
			// Copies the named table into the main clut without raising OnClutChange. An unknown
			// name throws KeyNotFoundException.
			mMainClut.Set (mClutTable[name]);
		}
		
		public Clut GetClut(string name)
		{
			return mClutTable[name];
		}
		
		private void UpdateColourCache()
		{
			if (mColourCache == null)
			{
				mColourCache = new Dictionary<string, ColorF>();
			}
			
			// The tint is worked out first, through the replacement palette and additive light
			// only and whatever their EffectScale, because every GetColorWorker call below
			// multiplies by it.
			ClutEntry tintEntry = mMainClut.GetEntry("gen_tint");
			
			mTintIncludingCurrentAdditive = tintEntry.Color;
			mReplacementPalette.Modify (ref mTintIncludingCurrentAdditive, tintEntry);
			mAdditiveLight.Modify (ref mTintIncludingCurrentAdditive, tintEntry);
			
			var colourNames = mMainClut.GetColourNames();
			foreach (var cn in colourNames)
			{
				mColourCache[cn] = GetColorWorker (cn);
			}
			
			mColourCacheValid = true;
		}
		
		public void InvalidateColourCache()
		{
			mColourCacheValid = false;
		}
		
		private Dictionary<string, ColorF>	mColourCache = new Dictionary <string,
																	ColorF>();
		
		
		/// <summary>
		/// Lights the entry's colour and then applies each effect whose scale is above zero, in
		/// array order. The order of the array therefore decides the result.
		/// </summary>
		public ColorF GetColorWorker(string name)
		{
			ClutEntry	ce = mMainClut.GetEntry (name);
			ColorF		col = GetLitColour (ce);
			for (int i = 0; i < mEffects.Length; i++)
			{
				if (mEffects[i].EffectScale > 0f)
				{
					mEffects[i].Modify (ref col, ce);
				}
			}

			return col;
		}
		
		private ColorF GetLitColour(ClutEntry ce)
		{
			// An entry with LightingAffect 0 keeps its base colour. At 1 it is multiplied by the
			// full tint, and at 0.5 by a colour halfway between white and the tint.
			ColorF	res = ce.Color;
			
			if (ce.LightingAffect > 0f)
			{
				ColorF tint = Utils.Lerp (ce.LightingAffect, 0, 1, ColorF.White, mTintIncludingCurrentAdditive, true);
				res *= tint;
			}
			
			return res;
		}
		
		public ColorF GetColor(string name)
		{
			if (!mColourCacheValid)
			{
				UpdateColourCache ();
			}
			
			// A name that is not in the main clut throws KeyNotFoundException.
			return this.mColourCache[name];
		}

		public void SetLerpedClut(string nameA, string nameB, float fractionOfB)
		{
			mMainClut.Lerp (mClutTable[nameA], mClutTable[nameB], fractionOfB);
			NotifyOfChange();
		}
		
		private void NotifyOfChange()
		{
			if (OnClutChange != null)
			{
				OnClutChange();
			}
		}

		public void LuaRegistration(object target, LuaInterface.Lua lua)
		{
			LuaHelper.RegisterType (lua, "Jalromex.Core.ColorF");
			LuaHelper.RegisterType (lua, "Proteus.World.Clut");
			LuaHelper.RegisterType (lua, "Proteus.World.ClutEntry");
			
			LuaHelper.RegisterFunction (lua, this, "AddClut");
			LuaHelper.RegisterFunction (lua, this, "AllInOnePaletteEntry");
			LuaHelper.RegisterFunction (lua, this, "SetClut");
			
			// GetSeason is bound through reflection directly on the Lua object, unlike the
			// functions registered through LuaHelper.
			lua.RegisterFunction("GetSeason", this, this.GetType().GetMethod("GetSeason"));
		}
		
		public int GetSeason()
		{
			return mSeason;
		}
		
		public void AddClut(Clut newClut)
		{
			// Adding a name that is already present throws ArgumentException.
			mClutTable.Add (newClut.Name, newClut);
		}
		
		public void SetPaletteBitmap(string paletteFileName)
		{
			mCurrentPaletteTextureHandle = Jalromex.Filing.TextureLoader.Instance.Load("resources/bitmaps/" + paletteFileName);
			mCurrentPaletteSurface = Jalromex.Filing.TextureLoader.Instance.GetTexture (mCurrentPaletteTextureHandle);
		}
		
		public ColorF AllInOnePaletteEntry(int cellX, int cellY, int localX, int localY)
		{
			// Called back by LUA
			
			// localX ,localY are relative to this cell (which has dimensions of paletteGridX,paletteGridY
			
			ColorF	c = GetPaletteColour(cellX, cellY, localX, localY);
			
			// Randomnise each entry if you want:
			float	temp;
			
			// Swaps one pair of channels. For example, case 0 turns (0.2, 0.5, 0.9) into (0.5,
			// 0.2, 0.9).
			switch(mColorWildness)
			{
			case 0:
				temp = c.R;
				c.R = c.G;
				c.G = temp;
				break;
			case 1:
				temp = c.B;
				c.B = c.G;
				c.G = temp;
				break;
			case 2:
				temp = c.R;
				c.R = c.B;
				c.B = temp;
				break;
			}
			
			// A pure black entry is replaced by the pixel at the same local position in the cell
			// at column 4 of the same row.
			if (c.R == 0 && c.G == 0 && c.B == 0)
			{
				GetPaletteColour (cellX, cellY, generalTintX, generalTintY);
				GetPaletteColour (paletteGridX / 4, cellY, generalTintX, generalTintY);
				ColorF	cXHue = GetPaletteColour (paletteGridX / 4, cellY, localX, localY);
			
				c = cXHue;
			}
			
			return c;
		}

		private ColorF	GetPaletteColour(int cellX, int cellY, int localX, int localY)
		{
			// For example, cell (2,3) with local (5,7) reads pixel (37,55).
			int	globalX = (cellX * paletteGridX) + localX;	// x = 0..255
			int	globalY = (cellY * paletteGridY) + localY;	// y = 0..255

			ColorF	c = ColorF.ColorToColorF (mCurrentPaletteSurface.GetPixel (new System.Drawing.Point (globalX, globalY)));
			
			return c;
		}
		
		int	cycleIndex = 0;
		
		internal void RandomClut()
		{
			string[]	keys = new string[mClutTable.Keys.Count];
			
			mClutTable.Keys.CopyTo(keys, 0);
			// The table is cycled in key order rather than picked at random, so the first call
			// selects index 1. An empty table makes the modulo throw DivideByZeroException.
			cycleIndex = (cycleIndex + 1) % keys.Length;
			string	key = keys[cycleIndex];
			SetClut(key);
		}

		public void DebugDraw()
		{
		}
		
		private void DebugDrawClut(Clut clut, int xPix, ref int yPix)
		{
			ClutEntry ce = clut.GetEntry ("cloud_above"); 
			Jalromex.Debugging.DebugText.DrawString (clut.Name, new Vector2i(xPix, yPix), ce.BaseColor.GetColor ());
			yPix += 10;
		}

		internal void SetTimePeriodPalettes(Intensity[] intensities)
		{
			// Two entries blend from the first tag to the second by the second one's amount. Any
			// other count uses only the first entry, so an empty array throws.
			if (intensities.Length == 2)
			{
				SetLerpedClut (intensities[0].colorTag, intensities[1].colorTag, intensities[1].amount);
			}
			else
			{
				SetClut (intensities[0].colorTag);
			}
		}
		
		public void StartOscillators(WwRandom rng, float amplitude, float minPeriod, float maxPeriod, bool variableComponents = true)
		{
			mHueOscillator.Set (rng, amplitude, minPeriod, maxPeriod, variableComponents);
		}
		
		private void UpdateEffect(float time, GameWorld world)
		{
			// Update oscillator location based on divine effect....
			if (world != null && world.DivineAdministrator.Active)
			{
				float	shiftAmount = world.DivineAdministrator.GetEffect (DivEff.HueShiftOnOff);
				mHueShifter.EffectScaleTarget = shiftAmount;
				
				float	oscAmount = world.DivineAdministrator.GetEffect (DivEff.ColourOscillatorOnOff);
				
				// Oscillators are restarted with fresh random parameters only when they are fully
				// off and the effect asks for them, so ones already running keep their phases.
				if (mHueOscillator.EffectScale == 0 && oscAmount > 0)
				{
					StartOscillators (world.RNG, 1, 5, 15, true);
				}
				mHueOscillator.EffectScaleTarget = oscAmount;
			}
			
			for (int i = 0; i < mEffects.Length; i++)
			{
				mEffects[i].Update(time, world);
			}
		}
		
		public void ResetAllEffects()
		{
			for (int i = 0; i < mEffects.Length; i++)
			{
				mEffects[i].Reset ();
			}
		}
		
		// Response to season change, for instance
		public void OnSeasonChange()
		{
			ResetAllEffects ();
		}
		
		internal void Update(float time, GameWorld world)
		{
			// Invalidating before the effects update makes the next GetColor rebuild the cache
			// from this frame's effect state.
			InvalidateColourCache ();
			UpdateEffect(time, world);
		}
		
		internal List<string> GetAllColourNames(string prefix)
		{
			List<string> result = new List<string>();
			
			// Names are read from the "noon" clut, which must exist or GetClut throws.
			foreach (var name in GetClut ("noon").GetColourNames())
			{
				if (name.StartsWith (prefix))
				{
					result.Add (name);
				}
			}
			
			return result;
		}
		
		internal Dictionary<string, Dictionary <string, ColorF>> SnapshotCluts()
		{
			Dictionary<string, Dictionary <string, ColorF>> audit = new Dictionary <string,
														Dictionary <string, ColorF>>();

			foreach (var cluts in mClutTable)
			{
				var clut = cluts.Value;
				foreach (string colName in clut.GetColourNames())
				{
				
					if (!audit.ContainsKey (cluts.Key))
					{
						audit[cluts.Key] = new Dictionary<string, ColorF>();
					}
					
					// Records each clut's base colours by colour name. A clut with no colours gets
					// no entry at all.
					audit[cluts.Key][colName] = clut.GetEntry (colName).BaseColor;
				}
			}

			return audit;
		}
		
		internal void CheckVersusSnapshot()
		{
		}
		
	}
}
