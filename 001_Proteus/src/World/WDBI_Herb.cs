/*
 * Extends the plant entry with the data needed to scatter herbs: sprites for each season and for
 * the trampled state, per-tile density with random variance, clumping, and per-season nectar
 * flags. Nectar can be set explicitly or derived from the seasons in which the herb is shown, and
 * GetNumOnTile uses the density fields to decide how many instances go on one tile.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Jalromex;
using Jalromex.AI;
using Jalromex.Core;
using Jalromex.Animationery;

namespace Proteus.World
{
	/// <summary>
	/// Herbs occupy less than half a tile, so they're better generated more frequently than
	/// trees.
	/// </summary>
	public class WDBI_Herb : WDBI_Plant
	{
		public string ColorName = "gen_tint";
		public AnimInitData StemSprite;
		public AnimInitData TrampledSprite;
		public float TrampleTime = 60.0f;
		public int Density = 3; // in #/ 32-square tile
		public int DensityVariance = 1;
		public bool GrowsInClumps;  // looser/sparser if true
		public float ClumpRadius = 0.5f; // if GrowsInClumps
		public bool HalfUnderground;
		public Dictionary<int, AnimInitData> mSeasonSprites;

		public bool InhibitsTrees;

		public WDBI_Herb( string name )
			: base( name ) {
			NumOffspring = 5;
		}

		/// <summary>
		/// spring [0]...winter [3]
		/// </summary>
		public void SetSeasonSprites( AnimInitData spr, AnimInitData sum, AnimInitData aut, AnimInitData win ) {
			// Replaces any previous table; a null argument leaves that season's key absent, so
			// readers must allow for missing keys.
			mSeasonSprites = new Dictionary<int, AnimInitData>();
			if( spr != null ) {
				mSeasonSprites[0] = spr;
			}
			if( sum != null ) {
				mSeasonSprites[1] = sum;
			}
			if( aut != null ) {
				mSeasonSprites[2] = aut;
			}
			if( win != null ) {
				mSeasonSprites[3] = win;
			}
		}

		bool[] mNectarBits = new bool[4];

		/// <summary>
		/// Reads HideInSeasons, so SetSeasons must run first for this to match the visible seasons;
		/// otherwise all four flags come out true.
		/// </summary>
		public void SetNectarBySeasons() {
			for( int i = 0; i < 4; i++ ) {
				mNectarBits[i] = !HideInSeasons[i];
			}
		}

		public void SetNectar(int sp, int su, int au, int wi) {
			mNectarBits[0] = sp != 0;
			mNectarBits[1] = su != 0;
			mNectarBits[2] = au != 0;
			mNectarBits[3] = wi != 0;
		}
		
		public void SetTreeAffs( float a0, float a1 ) {
			mAffInfo.SetTreeAffs( a0, a1 );
		}

		internal bool HasNectarEver() {
			return mNectarBits[0] || mNectarBits[1] || mNectarBits[2] || mNectarBits[3];
		}

		/// <summary>
		/// The season index follows SetNectar's argument order, 0 being spring through 3 being
		/// winter.
		/// </summary>
		internal bool HasNectar( int season ) {
			return mNectarBits[season];
		}

		/// <summary>
		/// Example: Density 1 and DensityVariance 2 can give 1 plus a negative offset, which the
		/// clamp lifts back to 1. When the variance is zero or negative, Density is returned as is,
		/// even if it is zero.
		/// </summary>
		internal int GetNumOnTile( WwRandom rng ) {
			if( DensityVariance > 0 ) {
				int n = Density + rng.Next( -DensityVariance, DensityVariance + 1 );
				n = System.Math.Max( 1, n );
				return n;
			}
			return Density;
		}
	}
}
