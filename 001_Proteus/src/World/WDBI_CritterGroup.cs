using System;
using System.Collections.Generic;
using System.Linq;

namespace Proteus.World
{
	/// <summary>
	/// Because a biome is the keyvalue of the progressive dictionary of nature items, using the
	/// character name in CharacterInit.xml is the only way to get around the possibility
	/// of multiple critter-groups.
	/// </summary>
	public class WDBI_CritterGroup : WorldDatabaseItem
	{
		public string ColorName = "gen_tint";
		public string CritterClass; // name of class/proto
		public string CritterSubInfo; // info for Critter() constructor
		public string SoundCueName;
		public int SongType;      // 0=low frog
		public float SongRhythm = 1.0f;
		public bool AllowAiDirectorRedistibution = true; // only "allowed" works in CritterGroup
		public bool IgnoreLighting;

		/// <summary>
		/// SetCount(n) sets min and max to the same value; the two-argument form does not check
		/// that min &lt;= max.
		/// </summary>
		private int mMin = 1;
		private int mMax = 1;
		public float MinAltitude;

		private string[] mHerbAffinities;
		private string[] mTreeAffinities;

		public float MaxAltitude = 1000f;
		public bool RequiresTree;
		public bool RequiresNectar;
		public float PlacementScore = 1.0f;

		private PlacementAffinityInfo mAffInfo = new PlacementAffinityInfo();

		public WDBI_CritterGroup( string name ) : base( name ) { }

		public int Min
		{
			get { return mMin; }
		}

		public int Max
		{
			get { return mMax; }
		}

		public void SetCount( int count ) {
			mMin = mMax = count;
		}

		public void SetCount( int min, int max ) {
			mMin = min;
			mMax = max;
		}

		public void SetHerbAffinities( string names ) {
			mHerbAffinities = WorldDatabaseItem.Parse( names );
		}

		public void SetTreeAffinities( string names ) {
			mTreeAffinities = WorldDatabaseItem.Parse( names );
		}

		/// <summary>
		/// NB: not a thread-safe save/restore method
		/// </summary>
		public void SetTerrains( string names ) {
			mAffInfo.SetSpecficTerrainAffs( names );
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
			mAffInfo.SetSoilAffs( affStr );
		}

		/// <summary>
		/// Implemented so that a varied suite of tiles always gets critters, but tiles with just one
		/// terrain will tend towards the lower counts.
		/// Takes no account of other CritterGroups added to the tile.
		/// </summary>
		internal float GetPlacementScore( MapTile t ) {
			// A null tile scores 0 instead of throwing.
			if( t == null ) {
				return 0;
			}

			List<string> herbs = t.HerbNames;
			string tree = t.TreeName;
			string terrain = t.Terrain;
			float alt = t.GetCentrePos().Z;

			float score = PlacementScore;

			// borrow the PlacementAffinityInfo instance from the plant class.
			float strength = mAffInfo.GetStrengthAt( t, false );
			score *= strength;


			// if we require specific herb affinities (only for fixed locations, i believe)
			score *= mHerbAffinities != null && !CheckHerbAffinity( herbs ) ? 0 : 1;
			// The altitude range is inclusive at both ends.
			score *= ( alt >= MinAltitude && alt <= MaxAltitude ) ? 1 : 0;

			if( RequiresTree ) {
				// RequiresTree needs SetTreeAffinities to have been called, since MatchAnyTree
				// reads mTreeAffinities.
				score *= MatchAnyTree( tree ) ? 1 : 0;
			}

			if( RequiresNectar && !CheckNectar( t ) ) {
				score = 0;
			}

			return score;
		}

		private bool CheckNectar( MapTile t ) {
			List<string> herbs = t.GetNeighbouringHerbs();
			foreach( string herb in herbs ) {
				// Every neighbouring herb name must resolve to a WDBI_Herb; any other result makes
				// h null.
				WDBI_Herb h = t.World.WorldDatabase.GetItem( herb ) as WDBI_Herb;
				// Nectar is checked for summer only (index 1), whatever the current season.
				int season = 1;
				if( h.HasNectar( season ) ) {
					return true;
				}
			}
			return false;
		}

		private bool CheckHerbAffinity( List<string> herbs ) {
			IList<string> affs = mHerbAffinities;
			foreach( string herb in herbs ) {
				if( affs.Contains( herb ) ) {
					return true;
				}
			}
			return false;
		}

		private bool MatchAnyTree( string tree ) {
			return mTreeAffinities.Contains( tree );
		}

		private bool MatchAnyTree( List<string> trees ) {
			foreach( string t in trees ) {
				if( MatchAnyTree( t ) ) {
					return true;
				}
			}
			return false;
		}
	}
}
