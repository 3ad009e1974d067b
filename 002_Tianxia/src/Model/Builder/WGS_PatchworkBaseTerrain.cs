/*
 * Builds the base landscape over many DoStep calls as a state machine that moves through its State
 * values in order and returns true only once End is reached. A first SpreadingRegionSystem cuts
 * the world into patches, which are given water, plains or hills and then refined into lakes and
 * hill subtypes. Heights are then raised by growing a second region system out from a mask, once
 * from the water regions for the base land and then once per hill region for mountains, turning
 * each tile's growth iteration count into height. Growth is spread across calls in batches of
 * WorldBuilder.mIterationsPerFrame.
 */
using System.Collections.Generic;
using Tianxia.Model;
using Jalromex.Core;
using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
	public class WGS_PatchworkBaseTerrain : WorldGenStep
	{
		SpreadingRegionSystem mPatchworkRegions;
		bool mBaseHeightMapBuildStarted;
		SpreadingRegionSystem mHeightmapBuilderRegions;
		/// <summary>
		/// Filled on the first BuildMountainRanges call; null means the hill list has not been
		/// gathered yet.
		/// </summary>
		List<int> mHillRegionIdsLeftToBuild;
		int mHillRegionIdInProgress = -1;
		WGS_PatchworkBaseTerrain.State mCurrentState;
		WGS_PatchworkBaseTerrain.RegionStyle mRegionStyle;
		
		public List<SpreadingRegion> Regions
		{
			get { return mPatchworkRegions.Regions; }
		}
		
		private enum State
		{
			InitBaseRegions,
			GrowBaseRegions,
			AssignTerrainToRegions,
			AgglomerateLandRegions,
			MakeLakesAndRegionTypes,
			BuildHeightmapBase,
			BuildMountainRanges,
			End
		}
		
		enum RegionStyle
		{
			GrowingBlobs,
			PackedCircles
		}

		public WGS_PatchworkBaseTerrain(bool useCirclePacking)
		{
			if (useCirclePacking)
				mRegionStyle = RegionStyle.PackedCircles;
			else
				mRegionStyle = RegionStyle.GrowingBlobs;
		}

		public override bool DoStep(World world)
		{
			State state = mCurrentState;
			switch(state)
			{
				case State.InitBaseRegions:
					mPatchworkRegions = new SpreadingRegionSystem(world);
					
					if (mRegionStyle == RegionStyle.GrowingBlobs)
					{
						mPatchworkRegions.MaxWeight = 8;// getting bigger just looks bleh
						int numRegions = DetermineNumRegions(world);
						mPatchworkRegions.SeedRegions(numRegions);
					}
					else // packed circles
					{
						float radius = 10;
						mPatchworkRegions.SeedRegionsAsRegularPackedCircles(radius);
					}
					
					mCurrentState++;
					break;
					
				case State.GrowBaseRegions:
					if (mPatchworkRegions.GrowthFinished)
						mCurrentState++;
					else
						mPatchworkRegions.Grow(WorldBuilder.mIterationsPerFrame);
					break;
					
				case State.AssignTerrainToRegions:
					mPatchworkRegions.FinaliseGrowth();

					foreach (SpreadingRegion region in mPatchworkRegions.Regions)
					{
						// Regions touching the world edge always start as water; each inner region
						// becomes plains or hills with even odds.
						if (region.OnEdge)
							region.Data = new GeographicRegionData(GeographicRegionData.Terrain.Water);
						else
						{
							bool plains = world.RNG.RandomBool();
							if (plains)
								region.Data = new GeographicRegionData(GeographicRegionData.Terrain.Plains);
							else
								region.Data = new GeographicRegionData(GeographicRegionData.Terrain.Hills);
						}
					}

					mCurrentState++;
					break;
					
				case State.AgglomerateLandRegions:
					mCurrentState++;
					break;
					
				case State.MakeLakesAndRegionTypes:
					// MakeLakes must run first, because it counts neighbours whose terrain is
					// exactly Hills, and SetSpecificTerrainTypes turns those into hill subtypes.
					MakeLakes();
					SetSpecificTerrainTypes();

					mCurrentState++;
					break;
					
				case State.BuildHeightmapBase:
					if (BuildHeightmapBase(world))
						mCurrentState++;
					break;

				case State.BuildMountainRanges:
					if (BuildMountainRanges(world))
						mCurrentState++;
					break;
					
				case State.End:
				default:
					return true;// done
			}

			return false;
		}

		private void AgglomerateRegions()
		{
			bool found;
			do
			{
				found = false;
				foreach (SpreadingRegion region in mPatchworkRegions.Regions)
				{
					foreach (SpreadingRegion neighbour in region.Neighbours)
					{
						// Absorbing changes the region lists being walked, so the scan restarts
						// from the top after each merge and repeats until no neighbouring pair
						// shares a terrain.
						if (GetTerrain(region) == GetTerrain(neighbour))
						{
							region.Absorb(neighbour);
							found = true;
							break;						
						}
					}
					if (found)
						break;
				}
			}
			while(found);
			
			mPatchworkRegions.CalculateEdgeRegions();
		}

		private void SetSpecificTerrainTypes()
		{
			foreach (SpreadingRegion region in mPatchworkRegions.Regions)
			{
				GeographicRegionData.Terrain t = GetTerrain(region);
				if (t == GeographicRegionData.Terrain.Hills)
				{
					// Each hill region gets one of three subtypes with equal odds.
					int type = mPatchworkRegions.RNG.Next(3);
					if (type == 0)
						SetTerrain(region, GeographicRegionData.Terrain.Hills_Glacial);
					else if (type == 1)
						SetTerrain(region, GeographicRegionData.Terrain.Hills_Mesas);
					else if (type == 2)
						SetTerrain(region, GeographicRegionData.Terrain.Hills_Rolling);
				}
				else if (t == GeographicRegionData.Terrain.Plains)
				{

				}
				else if (t == GeographicRegionData.Terrain.Water)
				{
					// Only regions still holding plain Water reach here; lakes made by MakeLakes
					// already hold Water_Fresh and keep it.
					if (region.OnEdge)
						SetTerrain(region, GeographicRegionData.Terrain.Water_Salt);
					else
						SetTerrain(region, GeographicRegionData.Terrain.Water_Fresh);
				}
			}
		}

		private void MakeLakes()
		{
			foreach (SpreadingRegion region in mPatchworkRegions.Regions)
			{
				if (GetTerrain(region) == GeographicRegionData.Terrain.Plains)
				{
					List<SpreadingRegion> neighbours = region.Neighbours;
					int numPlains = 0;
					int numHills = 0;
					int numOthers = 0;
					foreach (SpreadingRegion n in neighbours)
					{
						if (GetTerrain(n) == GeographicRegionData.Terrain.Hills)
							numHills++;
						else if (GetTerrain(n) == GeographicRegionData.Terrain.Plains)
							numPlains++;
						else
							numOthers++;
					}

					// A plains region becomes a lake only when every neighbour is Hills; one with
					// no neighbours also matches, since 0 equals 0. A neighbour already turned
					// into a lake earlier in this loop counts as other and blocks the change.
					if (numHills == neighbours.Count)
						SetTerrain(region, GeographicRegionData.Terrain.Water_Fresh);
				}
			}
		}

		private void SetTerrain(SpreadingRegion reg, GeographicRegionData.Terrain terrain)
		{
			((GeographicRegionData)reg.Data).MyTerrain = terrain;
		}

		private static GeographicRegionData.Terrain GetTerrain(SpreadingRegion reg)
		{
			return ((GeographicRegionData)reg.Data).MyTerrain;
		}

		static int DetermineNumRegions(World world)
		{
			int method = 0;
			if (method == 0)
			{
				// number of start points depending on size of world
				int divisor = 50;
				// Integer division. Example: a 100 by 80 world gives 10 + 8000 / 50 = 170 regions.
				int regions = 10 + ((world.Width * world.Height) / divisor);
				return regions;
			}
			else
			{
				int fitNSpreaders = System.Math.Max(world.Width, world.Height) / 3;
				return fitNSpreaders;
			}
		}

		public override ColorF GetBuildInfoColour(int x, int y)
		{
			if (mPatchworkRegions != null)
				return mPatchworkRegions.GetTileColour(x, y);
			else
				return new ColorF((float)0.0, 0f, 0f, 0f);
		}

		public override string GetName()
		{
			// Includes the current state so progress shows in the step name.
			return "Patchwork:" + mCurrentState.ToString();
		}

		private bool BuildHeightmapBase(World world)
		{
			// Setup runs only on the first call; later calls resume growth.
			if (!mBaseHeightMapBuildStarted)
			{
				mBaseHeightMapBuildStarted = true;
				
				mHeightmapBuilderRegions = new SpreadingRegionSystem(world);
				// The new system is masked by the water regions before it is seeded.
				mHeightmapBuilderRegions.Mask = BuildMaskFromWater(mPatchworkRegions.Regions);
				mHeightmapBuilderRegions.SeedRegionsNextToMask(1, true);

				Utils.Assert(mHeightmapBuilderRegions.Regions.Count > 0);
			}
			
			if (mHeightmapBuilderRegions.GrowthFinished)
			{
				mHeightmapBuilderRegions.FinaliseGrowth();

				float heightScalar = 0.5f;
				// Only region 0 of the builder system is turned into height, and each tile gains
				// half its iteration count; for example, a count of 12 adds 6.
				MakeHeightFromIterCounts(world, heightScalar, mHeightmapBuilderRegions.Regions[0]);
				return true;
			}
			else
			{
				mHeightmapBuilderRegions.Grow(WorldBuilder.mIterationsPerFrame);
				return false;
			}
		}
		
		private void MakeHeightFromIterCounts(World world, float heightScalar, SpreadingRegion region)
		{
			float maxIterCount = FindMaxIteration(region);
			// The maximum serves only as a guard: when every recorded count is zero, or the region
			// has no internal tiles, heights stay as they are.
			if (maxIterCount > 0)
			{
				foreach (Vector2i tilePos in region.InternalTiles)
				{
					float iterCount = mHeightmapBuilderRegions.GetIterCountAtTile(tilePos);
					float height = iterCount * heightScalar;
					
					// Heights are added, so this stacks on the base pass and on earlier hill
					// regions.
					world.Terrain.TerrainTile(tilePos).Height += height;
				}
			}
		}

		private float FindMaxIteration(SpreadingRegion region)
		{
			float maxIterCount = 0;
			foreach (Vector2i tilePos in region.InternalTiles)
			{
				float iterCount = mHeightmapBuilderRegions.GetIterCountAtTile(tilePos);
				maxIterCount = System.Math.Max(maxIterCount, iterCount);
			}
			return maxIterCount;
		}

		private bool[,] BuildMaskFromWater(List<SpreadingRegion> regions)
		{
			List<int> regionIds = new List<int>();

			foreach (SpreadingRegion region in regions)
			{
				GeographicRegionData.Terrain t = GetTerrain(region);
				// All three water values are checked; by this stage lakes are Water_Fresh and edge
				// seas are Water_Salt.
				if (t == GeographicRegionData.Terrain.Water
				    || t == GeographicRegionData.Terrain.Water_Fresh
				    || t == GeographicRegionData.Terrain.Water_Salt)
				{
					regionIds.Add(region.Id);
				}
			}

			bool[,] mask = mPatchworkRegions.BuildMaskFromRegions(regionIds, false);
			return mask;
		}
		
		private bool GrowAndIncreaseHeightMap(World world, SpreadingRegionSystem regionSystem, int iterations, float slope)
		{
			// Each iteration grows one step and then raises every internal tile of every region by
			// slope, so tiles that are inside longer rise more. Example: 3 iterations with slope
			// 0.2 add 0.6 to a tile included from the first step. The loop stops early if growth
			// finishes, and the method returns whether it has.
			for (int iter = 0; iter < iterations; iter++)
			{
				if (regionSystem.GrowthFinished)
					break;

				regionSystem.Grow(1);
				
				foreach (SpreadingRegion region in regionSystem.Regions)
				{
					foreach(Vector2i tilePos in region.InternalTiles)
						world.Terrain.TerrainTile(tilePos).Height += slope;
				}
			}

			return regionSystem.GrowthFinished;
		}

		private bool BuildMountainRanges(World world)
		{
			// Hill ids are gathered once, after the hill subtypes have been set, so all four hill
			// values are matched.
			if (mHillRegionIdsLeftToBuild == null)
			{
				mHillRegionIdsLeftToBuild = new List<int>();

				foreach (SpreadingRegion r in mPatchworkRegions.Regions)
				{
					GeographicRegionData.Terrain t = GetTerrain(r);
					if (t == GeographicRegionData.Terrain.Hills
					    || t == GeographicRegionData.Terrain.Hills_Glacial
					    || t == GeographicRegionData.Terrain.Hills_Rolling
					    || t == GeographicRegionData.Terrain.Hills_Mesas)
					{
						mHillRegionIdsLeftToBuild.Add(r.Id);
					}
				}
			}
			
			// An id of -1 means no hill region is being built, so any region id, including 0, is
			// grown.
			if (mHillRegionIdsLeftToBuild.Count > 0 || mHillRegionIdInProgress != -1)
			{
				if (mHillRegionIdInProgress == -1)
				{
					// The next hill region is taken from the front of the list and gets a fresh
					// builder system masked by that one region.
					mHillRegionIdInProgress = mHillRegionIdsLeftToBuild[0];
					mHillRegionIdsLeftToBuild.RemoveAt(0);

					mHeightmapBuilderRegions = new SpreadingRegionSystem(world);
					mHeightmapBuilderRegions.Mask = mPatchworkRegions.BuildMaskFromRegion(mHillRegionIdInProgress, true);
					mHeightmapBuilderRegions.SeedRegionsNextToMask(1, true);
					Utils.Assert(mHeightmapBuilderRegions.Regions.Count > 0);
				}
				
				if (mHeightmapBuilderRegions.GrowthFinished)
				{
					mHeightmapBuilderRegions.FinaliseGrowth();
					
					SpreadingRegion maxReg = mHeightmapBuilderRegions.GetRegionFromId(0);
					// Each hill region gets its own random height scale between 0.5 and 1.5, so
					// ranges differ in height.
					float heightScalar = world.RNG.RandomInRange(0.5f, 1.5f);
					MakeHeightFromIterCounts(world, heightScalar, maxReg);
					
					// Clearing the id lets the next call start the following hill region.
					mHillRegionIdInProgress = -1;
				}
				else
					mHeightmapBuilderRegions.Grow(WorldBuilder.mIterationsPerFrame);

				return false;
			}

			// Reached only when the list is empty and no region is in progress.
			return true;
		}
	}
}
