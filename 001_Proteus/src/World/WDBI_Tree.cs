/*
 * Tree entry: trunk model or procedural trunk data, foliage and bare-canopy sprites, and the
 * foliage layout parameters, plus a list of colour names to choose from.
 */
using System.Collections.Generic;
using System.Linq;

using Jalromex.Animationery;

namespace Proteus.World
{
	/// <summary>
	/// Since trees occupy a whole map tile, Affinities are treated somewhat differently from
	/// a WDBI_Herb.
	/// </summary>
	public class WDBI_Tree : WDBI_Plant
	{
		public string TrunkModel;

		public PgTrunkInitData PgTrunkInitData;
		public AnimInitData FoliageSprites;
		public AnimInitData BareCanopySprites;

		public float FoliageScale = 1;
		public float FoliageCentreHeight;
		public float FoliageCentreHeightVariation;
		public float FoliageMinRad;
		public float FoliageMaxRad;
		public float FoliageHeightVariation;
		public int FoliageCount;
		public List<string> FoliageColourOptions = new List<string>();
		public bool ShedsLeaves;
		public bool ShedsBlossom;
		public bool LosesLeavesInWinter;
		public bool IsGiant;
		public float HeightCompetitionScalar;

		public WDBI_Tree( string name ) : base( name ) { }

		/// <summary>
		/// No duplicate check, so adding a colour twice leaves it in the list twice.
		/// </summary>
		public void AddFoliageColourOption( string colorName ) {
			FoliageColourOptions.Add( colorName );
		}
	}
}
