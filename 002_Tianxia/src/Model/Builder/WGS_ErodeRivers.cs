/*
 * Erodes terrain along simulated water flow for a set number of passes, one pass per DoStep call.
 * Each pass traces one unit of water from every tile downhill to the sea and records on each tile
 * how much water left it and in which directions. It then lowers each land tile using that runoff,
 * measured against a snapshot of heights taken before any tile changes. Downhill choices sort
 * neighbours by height through DownflowComparer and pick at random among near-ties.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
	public class WGS_ErodeRivers : WorldGenStep
	{
		int mIterations;
		World mWorld;
		
		public WGS_ErodeRivers(int iterations)
		{
			mIterations = iterations;
		}
		
		public override bool DoStep(World world)
		{
			mWorld = world;
			DoOneIteration();
			mIterations--;
			// Returns true once the count reaches zero; a count of zero or less at construction
			// still runs one pass.
			return mIterations <= 0;
		}

		private class RunoffData
		{
			float mWaterQuantity;
			public Vector2f mFlowDir;
			
			public float WaterQuantity { get { return mWaterQuantity; } }
			
			internal void AddRunoff(float volume, Vector2f dir)
			{
				mWaterQuantity += volume;
				mFlowDir += dir;
			}
			
			public Vector2f NormalisedFlow
			{
				get
				{
					Vector2f flow = mFlowDir;
					
					if (!flow.IsZero())
						flow.Normalize();
					
					return flow;
				}
			}
		}

		private void DoOneIteration()
		{
			// Runoff is rebuilt from empty each pass, so water totals never carry over between
			// passes.
			RunoffData[,] runoffArray = new RunoffData[mWorld.Width, mWorld.Height];
			for (int x = 0; x < mWorld.Width; x++)
			{
				for (int y = 0; y < mWorld.Height; y++)
				{
					runoffArray[x, y] = new RunoffData();
				}
			}

			foreach (TerrainTile tile in mWorld.Terrain)
				FlowFromTileToSea(runoffArray, tile, 1);

			// The snapshot makes every tile compare against pre-erosion downstream heights,
			// whatever order the tiles are eroded in; water tiles read as sea level.
			float[,] terrainCopy = mWorld.Terrain.ExportHeights();
			foreach (TerrainTile tile in mWorld.Terrain)
			{
				float erosion = CalcErosion(tile, terrainCopy, runoffArray[tile.X, tile.Y]);
				Utils.Assert(erosion >= 0);
				tile.Height -= erosion;
			}
		}

		private float CalcErosion(TerrainTile t, float[,] tempTerrain, RunoffData runoffData)
		{
			Vector2f flowDir = runoffData.NormalisedFlow;
			
			if (!flowDir.IsZero())
			{
				// erosion occurs only when we flow downhill
				TerrainTile downstream = (TerrainTile)mWorld.Terrain.GetNeighbourInDir(t, flowDir);
				float heightDownstream = tempTerrain[downstream.X, downstream.Y];
				// A negative value means the downstream neighbour is lower. Example: height 5 and
				// downstream 4.95 give -0.05, so erosion is capped at 0.05 and the tile stops
				// level with its neighbour.
				float heightSlope = heightDownstream - t.Height;
				
				if (heightSlope < 0)
				{
					float maxSlopeAtErosion = 10;
					float maxErosionAmt = 0.1f;
					// More accumulated water gives more erosion; Utils.Lerp is given quantity
					// bounds of 0 to 10 and output bounds of 0 to maxErosionAmt.
					float erosion = Utils.Lerp(runoffData.WaterQuantity, 0, maxSlopeAtErosion, 0, maxErosionAmt, true);
					
					// a terrain tile shouldn't erode below the level of its downstream neighbour
					Utils.Clamp(ref erosion, -1, -heightSlope);
					return erosion;
				}
				else
					return 0;
			}
			else
				return 0;
		}
		
		private void FlowFromTileToSea(RunoffData[,] runoffArray, TerrainTile startTile, float volume)
		{
			TerrainTile currentTile = startTile;
			List<TerrainTile> routeSoFar = new List<TerrainTile>();
			routeSoFar.Add(currentTile);

			int count = 0;
			// Stops on reaching a non-land tile, or when no neighbour can take the flow, in which
			// case null is appended to the route and ends the loop.
			while (currentTile != null && mWorld.TerrainIsLand(currentTile.X, currentTile.Y))
			{
				TerrainTile flowToTile = FindTileToFlowTo(routeSoFar, currentTile);

				if (flowToTile != null)
				{
					Vector2f dirToFlowTo = currentTile.DirectionTo(flowToTile);
					runoffArray[currentTile.X, currentTile.Y].AddRunoff(volume, dirToFlowTo);
				}

				// Example: after 100 steps a unit of water has shrunk to about 0.37.
				volume *= 0.99f;// water is lost on its journey downstream

				currentTile = flowToTile;
				routeSoFar.Add(currentTile);
				count++;
			}
		}

		private TerrainTile FindTileToFlowTo(List<TerrainTile> routeSoFar, TerrainTile currentTile)
		{
			// find lower neighbours
			List<Tile> neighbours = mWorld.Terrain.GetNeighbours(currentTile, null);
			// Tiles already on this route are dropped so the water cannot loop back.
			for (int i = neighbours.Count - 1; i >= 0; i--)
			{
				if (routeSoFar.Contains((TerrainTile)neighbours[i]))
					neighbours.RemoveAt(i);
			}

			if (neighbours.Count == 0)
				return null;

			// sort neighbours by priority for flowing into
			DownflowComparer comparer = new DownflowComparer(mWorld);
			neighbours.Sort(comparer);

			// pick randomly from tiles near the bottom of the slope 
			float errorFraction = 0.0005f;
			TerrainTile tile = PickLowScoringTile(neighbours, comparer, errorFraction);

			// since we can't "flow" uphill, return null if all of the neighbours are higher than us
			float currentTileHeight = currentTile.Height;
			float targetTileHeight = tile.Height;
			// Equal height is accepted, so water can cross flat ground; the route list stops it
			// from turning back.
			if (targetTileHeight <= currentTileHeight)
				return tile;
			else
				return null;
		}

		private TerrainTile PickLowScoringTile(List<Tile> possibles, DownflowComparer comparer, float errorFraction)
		{
			float lowestScore = comparer.CalcDownflowScore(possibles[0]);
			int indexOfLastScoreToBeat = 0;
			// Example: a lowest height of 20 gives a margin of 0.01, so every neighbour up to
			// 20.01 is a candidate. The list is sorted, so the candidates form a prefix ending at
			// indexOfLastScoreToBeat.
			float thresholdScore = lowestScore * errorFraction;
			for (int i = 0; i < possibles.Count; i++)
			{
				Tile t = possibles[i];
				float score = comparer.CalcDownflowScore(t);
				if (score <= lowestScore + thresholdScore)
					indexOfLastScoreToBeat = i;
			}

			int randomIndex;
			if (indexOfLastScoreToBeat == 0)
				randomIndex = 0;
			else
				randomIndex = mWorld.RNG.Next(indexOfLastScoreToBeat + 1);
			TerrainTile tile = (TerrainTile)possibles[randomIndex];

			return tile;
		}

		public override string GetName()
		{
			return "ErodeRivers";
		}
	}
	
	class DownflowComparer : IComparer<Tile>
	{
		World mWorld;
		
		public DownflowComparer(World world)
		{
			mWorld = world;
		}
		
		public int Compare(Tile t1, Tile t2)
		{
			float score1 = CalcDownflowScore(t1);
			float score2 = CalcDownflowScore(t2);
			
			int compare = score1.CompareTo(score2);		// smaller = movedown
			return compare;
		}
		
		public float CalcDownflowScore(Tile t1)
		{
			TerrainTile terTile1 = (TerrainTile)t1;
			return terTile1.Height;
		}
		
	}
}
