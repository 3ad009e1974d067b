using System;
using System.Linq;

namespace Proteus.World
{
	/// <summary>
	/// Base record for every scripted world item. Names are the dictionary keys in WorldDatabase.
	/// </summary>
	public class WorldDatabaseItem
	{
		public string Name;
		public float DrawDistance;
		public bool[] HideInSeasons = new bool[4];
		public float CollisionRadius = 0.25f;
		public string SoundCue;
		public bool IncludeInWorldBuild = true;
		public float DoubleCircleSeparation;
		public bool BlocksRoads;
		/// <summary>
		/// Any non-zero value caps how many instances OnInstantiation counts before
		/// InstanceLimitReached turns true.
		/// </summary>
		public int MaxInstances; // 0 = infinite
		public WorldDatabaseItem( string name ){
			Name = name;
		}

		/// <summary>
		/// Splits a ';'-separated list as written; entries are not trimmed, so "a; b" yields " b".
		/// </summary>
		public static string[] Parse( string names ) {
			return names.Split( new char[] { ';' } );
		}

		/// <summary>
		/// Season names not in the list are hidden. The match is case-insensitive but exact, so
		/// "spring;summer" hides autumn and winter.
		/// </summary>
		public void SetSeasons( string str ) {
			string[] seasons = str.ToLower().Split( new char[] { ';' } );
			HideInSeasons[0] = !seasons.Contains( "spring" );
			HideInSeasons[1] = !seasons.Contains( "summer" );
			HideInSeasons[2] = !seasons.Contains( "autumn" );
			HideInSeasons[3] = !seasons.Contains( "winter" );
		}

		/// <summary>
		/// True only if some season is visible for both items.
		/// </summary>
		internal bool OverlapsSeasons( WorldDatabaseItem other ) {
			for( int i = 0; i < 4; i++ ) {
				if( HideInSeasons[i] || other.HideInSeasons[i] ) {
					continue;
				}
				return true;
			}
			return false;
		}

		int mCurrentInstances;
		/// <summary>
		/// Signals that a new instance of the DatabaseItem is in play, and does a count 
		/// check.
		/// </summary>
		/// <returns>True if limit has been reached (i.e., no new instances are to be created.</returns>
		public bool OnInstantiation(){
			++mCurrentInstances;
			return InstanceLimitReached();
		}

		public void ResetInstanceLimit() {
			mCurrentInstances = 0;
		}

		public bool InstanceLimitReached() {
			if( MaxInstances == 0 ) {
				return false;
			}
			// With MaxInstances 3, the third call to OnInstantiation returns true.
			return mCurrentInstances >= MaxInstances;
		}
	}

	/// <summary>
	/// Works out how strongly a tile suits an item, from a terrain list, soil affinities or
	/// neither.
	/// </summary>
	public class PlacementAffinityInfo
	{
		public float Commonness;

		public enum SoilAffinityType { Moisture = 0, Thickness = 1, Acidity = 2, Temperature = 3 }
		float[] mTreeAffinity = new float[2];
		float[,] mSoilAffinities;
		string[] mTerrains;

		/// <summary>
		/// [0] = outside forests
		/// [1] = inside forests
		/// </summary>
		public void SetTreeAffs( float a0, float a1 ) {
			mTreeAffinity[0] = a0;
			mTreeAffinity[1] = a1;
		}

		/// <summary>
		/// [0][0] = wetness = .5
		/// [0][1] = dryness = .5
		/// [1][0] = deep = .5
		/// [1][1] = thin = .5
		/// [2][0] = limey = .5
		/// [2][1] = acidic = .5
		/// [3][0] = mild = .5
		/// [3][1] = wildtemp = .5
		/// Matching soil types with either strength of 1 will guarantee placement. 
		/// Ie, plants that should be on wet soil have a wet affinity of 1, while plants that
		/// actively avoid very wet soil have a wet affinity of .9.
		/// </summary>
		public void SetSoilAffs( string affStr ) {
			mSoilAffinities = new float[4, 2];

			char[] sep = new char[] { ',' };
			// Expects four "a,b" pairs separated by spaces and an optional fifth commonness value,
			// e.g. "1,0.5 0.5,0.5 1,1 0.9,1 2". Fewer pairs throw.
			string[] splits = affStr.Split( new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries );
			for( int i = 0; i < 4; i++ ) {
				string[] sp = splits[i].Split( sep );
				for( int j = 0; j < 2; j++ ) {
					// float.Parse uses the current culture, so a locale with comma decimals
					// misreads these values.
					mSoilAffinities[i, j] = float.Parse( sp[j] );
				}
			}

			if( splits.Length == 5 ) {
				Commonness = float.Parse( splits[4] );
			}
			else {
				// Without a fifth value, an unset commonness defaults to 1, but a value set
				// earlier is kept.
				if( Commonness == 0.0f ) {
					Commonness = 1.0f;
				}
			}
		}

		internal float GetStrengthAt( MapTile mt, bool useTreeAffs ) {
			float strength = 0.0f;

			// A terrain list takes priority and gives 1 or 0, ignoring soil affinities entirely.
			if( mTerrains != null ) {
				strength = mTerrains.Contains( mt.Terrain ) ? 1 : 0;
			}
			else if( mSoilAffinities == null ) {
				strength = 1.0f;
			}
			else {
				// this will need overhaul if and when we add non-soil placement affinities (like
				// annuals on paving or concrete).
				if( !mt.Terrain.StartsWith( "soil" ) ) {
					strength = 0f;
					return strength;
				}

				strength = 1.0f;

				// Each soil axis picks column 0 when the tile has that trait and column 1 when it
				// lacks it. The four factors multiply, e.g. 1*0.5*1*0.9 = 0.45.
				strength *= mSoilAffinities[0, mt.IsWetSoil() ? 0 : 1];
				strength *= mSoilAffinities[1, mt.IsDeepSoil() ? 0 : 1];
				strength *= mSoilAffinities[2, mt.IsLimeySoil() ? 0 : 1];
				strength *= mSoilAffinities[3, mt.IsMildSoil() ? 0 : 1];
			}

			// plants and critters with forest affinities
			if( useTreeAffs ) {
				// Tree affinity uses index 1 inside forests and 0 outside; both default to 0, so
				// an item that never set them scores zero here.
				strength *= mTreeAffinity[mt.IsInForest() ? 1 : 0];
			}
			return strength;
		}

		/// <summary>
		/// NB: not a thread-safe save/restore method
		/// </summary>
		internal void SetSpecficTerrainAffs( string names ) {
			// Once set, this list overrides any soil affinities in GetStrengthAt.
			mTerrains = WorldDatabaseItem.Parse( names );
		}
	}
}
