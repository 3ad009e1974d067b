/*
 * Holds the settings for generating a world: size, seed, cloud and rain switches, population and
 * geography flags, palette name, time-of-day and terrain-paint tables, and the seasonal feature
 * flags. Construction fixes the size, draws a first seed and reads the current clock for the
 * seasonal flags. The internal methods step through settings: a new random seed, the next size in
 * the doubling cycle, a colour-map toggle, or copying the seed to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

using Jalromex.Core;

namespace Proteus.World
{
	public class WorldInitData
	{
		private WwRandom mRandom = new WwRandom();

		/// <summary>
		/// These bounds are used only by CycleSize; the constructor and the WorldSize setter accept
		/// any value.
		/// </summary>
		int minWorldSize = 64;
		int maxWorldSize = 128;

		private bool mColourMapRegions;
		public bool ColourMapRegions {
			get { return mColourMapRegions; }
			set { mColourMapRegions = value; }
		}
		private bool mEnableCloudLayer = true;
		public bool EnableCloudLayer {
			get { return mEnableCloudLayer; }
			set { mEnableCloudLayer = value; }
		}
		private bool mEnableRain = true;
		public bool EnableRain {
			get { return mEnableRain; }
			set { mEnableRain = value; }
		}

		private float mCloudLayerHeight = 5.5f;

		private bool mFullScreen;
		public bool FullScreen {
			get { return mFullScreen; }
			set { mFullScreen = value; }
		}

		private int mWorldSize;
		public float CloudLayerHeight {
			get { return mCloudLayerHeight; }
			set { mCloudLayerHeight = value; }
		}
		public int WorldSize {
			get { return mWorldSize; }
			set { mWorldSize = value; }
		}
		private int mWorldSeed;
		public int WorldSeed {
			get { return mWorldSeed; }
			set { mWorldSeed = value; }
		}
		public bool WorldWildness { get; set; }
		private EasterEggs mEasterEggs;
		public EasterEggs EasterEggs {
			get { return mEasterEggs; }
		}

		// Both these flags are true by default.
		// If one or the other is false, then turning both off means 
		// - no roads
		// - no trees
		// - no grass
		// all the rest proceeds as normal.

		private bool mPopulated = true;
		public bool Populated {
			get { return mPopulated; }
			set { mPopulated = value; }
		}
		private bool mBalancedGeography = true;
		public bool BalancedGeography {
			get { return mBalancedGeography; }
			set { mBalancedGeography = value; }
		}

		private string mPaletteFilename = "allinone";
		public string PaletteFilename {
			get { return mPaletteFilename; }
			set { mPaletteFilename = value; }
		}

		private Dictionary<string, TimeOfDay> mTimeOfDayTable = new Dictionary<string, TimeOfDay>();
		public Dictionary<string, TimeOfDay> TimeOfDayTable {
			get { return mTimeOfDayTable; }
		}
		public void AddTimeOfDay( TimeOfDay tod ) {
			// Dictionary.Add throws on a repeated name, so each time-of-day name may be added
			// once.
			mTimeOfDayTable.Add( tod.Name, tod );
		}

		public void AddTerrainPaintData( TerrainPaintData tpd ) {
			mTerrainPaintDataTable.Add( tpd.Name, tpd );
		}
		public TerrainPaintData GetTPD( string name ) {
			// Throws KeyNotFoundException for a name that was never added.
			return mTerrainPaintDataTable[name];
		}
		private Dictionary<string, TerrainPaintData> mTerrainPaintDataTable = new Dictionary<string, TerrainPaintData>();

		public WorldInitData( int size ) {
			mWorldSize = size;
			NextSeed();
			// The clock is read once, here, so the flags do not change if the program runs past a
			// season boundary.
			mEasterEggs = new EasterEggs( DateTime.Now );
		}

		internal void NextSeed() {
			mWorldSeed = mRandom.Next();
		}

		/// <summary>
		/// Doubling with wraparound: 64 goes to 128, then 256 exceeds the maximum and resets to 64.
		/// A size off the doubling steps, such as 100, goes to 200 and then resets to 64.
		/// </summary>
		internal void CycleSize() {
			mWorldSize *= 2;
			if( mWorldSize > maxWorldSize ) {
				mWorldSize = minWorldSize;
			}
		}

		internal void CopySeed() {
			// Passing true asks Windows Forms to keep the copied text on the clipboard after the
			// program exits.
			Clipboard.SetDataObject( mWorldSeed.ToString(), true );
		}

		internal void ToggleColourMapRegions() {
			mColourMapRegions = !mColourMapRegions;
		}

		internal void Finalise() {
		}
	}
}
