using System;

using Jalromex.Maths;
using Jalromex.Core;


namespace Tianxia.Model.Builder
{
	// This class is a wrapper for a DiamondSquareGrid.  The grid is set up using the parameters that this 
	// class is constructed with, and then the grid is fired off to build a heightmap.
	public class WGS_DiamondSquareTerrain : WorldGenStep
	{
		#region Data

		/// <summary>
		/// This controls the height scale of the entire plasma layer.
		/// </summary>
		private float mHeightScale; 


		private float mError;
		private float mErrorReduction;
		private int mSizeExponent;
		private DiamondSquareGrid mDSGrid;

		#endregion
		#region Initialisation

		public WGS_DiamondSquareTerrain(float heightScale, float error, float errorReduction)
		{
			mHeightScale = heightScale;
			mError = error;
			mErrorReduction = errorReduction;
		}

		#endregion
		#region WorldGenStep main methods

		/// <summary>
		/// The work is done only on the first call. Later calls reuse the grid, return true and
		/// leave the terrain unchanged.
		/// </summary>
		public override bool DoStep(World world)
		{
			if (mDSGrid == null) {
				mSizeExponent = 1;
				int maxDim = Math.Max(world.Width, world.Height);

				// Picks the smallest exponent with 2^exp >= the larger world dimension, so the
				// grid of 2^exp+1 covers every tile. A width of 100 gives exponent 7 and a grid of
				// 129.
				while( Math.Pow(2, mSizeExponent) < maxDim ) {
					mSizeExponent++;
				}

				mDSGrid = new DiamondSquareGrid(mSizeExponent, mError, mErrorReduction, world.RNG);
				// The constructor has already run the algorithm. This second run uses an error
				// that has already been reduced and only fills null slots, so no heights change.
				mDSGrid.Run();

				// Ok, now lets copy our heights out of this DSGrid and into the terrain
				int blank = 0;
				int many = 0;
				foreach (TerrainTile tile in world.Terrain) {
					DiamondSquareGridTile dsTile = mDSGrid.GetTile(tile.X, tile.Y);
					float dsgHeight = dsTile.Height;
					
					if (dsgHeight == 0)
						blank ++;
					else 
						many ++;
					
					// The DS height is added to the existing height, so terrain from earlier steps
					// is kept.
					tile.Height += dsgHeight * mHeightScale;
				}
			}

			return true;
		}

		public override string GetName()
		{
			return "DiamondSquare";
		}

		#endregion
	}
}
