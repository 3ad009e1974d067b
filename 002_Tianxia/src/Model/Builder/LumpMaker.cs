/*
 * Builds a smoothed layer of height offsets from a region system's growth stamps and adds it onto
 * a terrain's tile heights. The constructor scans every tile for the highest iteration stamp,
 * which becomes the cap unless WithMaxIter replaces it. Generate fills a temporary array and
 * box-blurs it once. WriteToTerrain then adds each offset times the height scalar.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;


namespace Tianxia.Model.Builder
{
	public class LumpMaker
	{
		#region Data

		private int mWidth;
		private int mHeight;

		private SpreadingRegionSystem mSrcRegionSys;
		
		/// <summary>
		/// Stays 0 when no tile has a positive stamp, since empty tiles report -1 and the scan
		/// starts at 0.
		/// </summary>
		private float mMaxIter = -1.0f;

		private float mHeightScalar;

		/// <summary>
		/// Temp two dimensional array of height offsets.  Each index contains the number of a particular generation
		/// for which region the index sits in.  At the end of the algorithn, we resolve these into actual world
		/// heights.
		/// </summary>
		private float[,] mTempHeightOffsets;
		
		#endregion
		#region Initialisation

		public LumpMaker(World world, SpreadingRegionSystem srcRegionSystem, float heightScalar)
		{
			mWidth = world.Width;
			mHeight = world.Height;
			mSrcRegionSys = srcRegionSystem;
			mHeightScalar = heightScalar;

			mMaxIter = FindMaxIteration();
		}

		public LumpMaker(int width, int height, SpreadingRegionSystem srcRegionSystem, float heightScalar)
		{
			mWidth = width;
			mHeight = height;
			mSrcRegionSys = srcRegionSystem;
			mHeightScalar = heightScalar;

			mMaxIter = FindMaxIteration();
		}

		/// <summary>
		/// Replaces the scanned cap and returns this so it can be chained. A value of 0 or less
		/// makes Generate do nothing.
		/// </summary>
		public LumpMaker WithMaxIter(int maxIter)
		{
			mMaxIter = maxIter;
			return this;
		}

		public void GenerateAndWrite(Terrain terrain)
		{
			Generate();
			WriteToTerrain(terrain);
		}

		#endregion
		#region Main Algorithm

		public void Generate()
		{
			// With no positive cap the array is never built, so WriteToTerrain leaves the terrain
			// as it was.
			if (mMaxIter > 0) {
				mTempHeightOffsets = new float[mWidth, mHeight];
				for (int x = 0; x < mWidth; ++x) {
					for (int y = 0; y < mHeight; ++y) {
						Vector2i testPos = new Vector2i(x, y);

						if (mSrcRegionSys.PosIsMasked(x, y)) {
							mTempHeightOffsets[x, y] = 0;
						}
						else if (mSrcRegionSys.GetRegionAtTile(testPos) != null) {
							float iter = (float)mSrcRegionSys.GetIterCountAtTile(testPos);
							// Stamps above the cap are flattened to it, e.g. a stamp of 7 with a
							// cap of 5 gives 5.
							iter = Math.Min( iter, mMaxIter);
							mTempHeightOffsets[x, y] = iter;
						}
						else {
							// Unmasked tiles that no region claimed are given the full cap, so
							// they sit at the top of the lump.
							mTempHeightOffsets[x, y] = mMaxIter;
						}
					}
				}

				SmoothLump();
			}
		}

		private void SmoothLump()
		{
			float[,] newArray = new float[mWidth, mHeight];

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					// The mask is ignored here, so masked zeros still pull their neighbours down.
					List<Vector2i> neighs = mSrcRegionSys.CreateNeighbourPositions(new Vector2i(x, y), true, false);
					
					float newHeight = mTempHeightOffsets[x, y];
					foreach (Vector2i pos in neighs) {
						newHeight += mTempHeightOffsets[pos.X, pos.Y];
					}
					
					// Edge tiles have fewer neighbours. A corner averages only four values, so 0,
					// 2, 2 and 4 give 2.
					newHeight = newHeight / (neighs.Count + 1);

					newArray[x, y] = newHeight;
				}
			}
			// Results go into a fresh array so each average reads only unblurred values.
			mTempHeightOffsets = newArray;
		}

		#endregion

		#region Finalise

		private void WriteToTerrain(Terrain terrain)
		{
			if (mTempHeightOffsets != null) {
				for (int x = 0; x < mWidth; ++x) {
					for (int y = 0; y < mHeight; ++y) {
						terrain.TerrainTile(x, y).Height += mTempHeightOffsets[x, y] * mHeightScalar;
					}
				}
			}
		}

		#endregion

		#region Helpers

		private float FindMaxIteration()
		{
			float maxIterFound = 0;

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					Vector2i testPos = new Vector2i(x, y);

					float iterCount = (float)mSrcRegionSys.GetIterCountAtTile(testPos);
					maxIterFound = Math.Max(maxIterFound, iterCount);
				}
			}

			return maxIterFound;
		}

		#endregion
	}
}
