using Jalromex;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// Combined herbal/tree/annual information.
	/// Occupies about 1/4 of a map tile.
	/// </summary>
	public class WDBI_Plant : WorldDatabaseItem
	{
		/// <summary>
		/// Each plant owns its own affinity record; Commonness is stored there instead of in a
		/// field here.
		/// </summary>
		protected PlacementAffinityInfo mAffInfo = new PlacementAffinityInfo();
		public float LimitedSpread;   // if NumOffspring=0, this specifies number of steps 
		// missed out in propagation.
		public bool UseInScatterStep = true;
		public int SpreadDistance = 5; // generational distance over which plant can spread
		public int NumOffspring = 1;

		public WDBI_Plant( string name ) : base( name ) { }

		/// <summary>
		/// 0 = Never place; 1 = Always place
		/// </summary>
		public float Commonness
		{
			get
			{
				return mAffInfo.Commonness;
			}
			set
			{
				mAffInfo.Commonness = value;
			}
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
		/// NB: not a thread-safe save/restore method
		/// </summary>
		public void SetSpecficTerrainAffs( string names ) {
			mAffInfo.SetSpecficTerrainAffs( names );
		}

		/// <summary>
		/// Returns the local placement affinity.
		/// </summary>
		public virtual float GetStrengthAt( MapTile mt ) {
			// Only herbs apply forest affinities; trees and other plants ignore them.
			return mAffInfo.GetStrengthAt( mt, this is WDBI_Herb );
		}
	}
}
