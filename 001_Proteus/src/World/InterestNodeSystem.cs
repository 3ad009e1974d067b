using System.Collections.Generic;
using Jalromex.AI;
using Jalromex.Core;
using Jalromex.Maths;
using Tianxia.Model.Builder;

namespace Proteus.World
{
	/// <summary>
	/// Decides which land regions hold which interest node, then builds each node's objects on
	/// its region's tiles. GameWorld has already made the omphalos a Circle and its neighbours
	/// StoneAvenues; the other kinds are scored and assigned here, first up to each kind's
	/// desired minimum (best score first), then by chance up to its maximum.
	/// Building names (database items): seasonGate, circleStone, avenueStone, house, tower,
	/// cairn, memorial, spiritStatue, bonfire, xmasTree; herb uniqueflower_grave; critters
	/// bee_hive. Names the database lacks are skipped.
	/// </summary>
	public class InterestNodeSystem
	{
		/// <summary>
		/// Set for testing one kind: every suitable region gets it, and no avenues are laid.
		/// </summary>
		public static InterestNodeType DebugNodeType = InterestNodeType.None;

		const int CircleStones = 8;
		const float CircleRadius = 2f;
		const int AvenueStonesEachSide = 3;
		const float AvenueSpacing = 1.5f;
		const int SpiritStatues = 5;
		const float SpiritRadius = 1.2f;
		const int Graves = 4;

		WwRandom mRNG;
		GameWorld mWorld;
		List<InterestNodeConstructionInfo> mInfoList = new List<InterestNodeConstructionInfo>();
		Dictionary<InterestNodeType, InterestNodeConstructionInfo> mInfos = new Dictionary<InterestNodeType, InterestNodeConstructionInfo>();

		public InterestNodeSystem(WwRandom rng, bool wild, EasterEggs easterEggs)
		{
			mRNG = rng;
			// Wild worlds may hold one more of the stranger kinds.
			int extra = wild ? 1 : 0;

			// Primary terminals are joined pairwise by roads, secondary ones to the nearest road.
			// A road clears the objects of the central tile it starts from, so terminals build
			// round a paved central tile.
			AddInfo(InterestNodeType.Hut, ScoreLowland, BuildHut, 1, 2, RoadTerminal.Primary);
			AddInfo(InterestNodeType.BlankPathTerminal, ScoreDistant, null, 1, 2, RoadTerminal.Primary);
			AddInfo(InterestNodeType.GhostTower, ScoreDistant, BuildTower, 2, 2 + extra, RoadTerminal.None);
			AddInfo(InterestNodeType.GiantTree, ScoreForest, BuildGiantTree, 1, 1, RoadTerminal.None);
			AddInfo(InterestNodeType.Graveyard, ScoreLowland, BuildGraveyard, 1, 1, RoadTerminal.Secondary);
			AddInfo(InterestNodeType.Cairn, ScorePeak, BuildCairn, 1, 2 + extra, RoadTerminal.None);
			AddInfo(InterestNodeType.SpiritGroup, ScoreHighland, BuildSpiritGroup, 1, 1 + extra, RoadTerminal.None);
			AddInfo(InterestNodeType.Bonfire, ScoreLowland, BuildBonfire, 1, 1, RoadTerminal.None);
			if (easterEggs.CheckAny(EasterEggs.PossibleFlags.XmasTree))
			{
				AddInfo(InterestNodeType.ChristmasTree, ScoreForest, BuildChristmasTree, 1, 1, RoadTerminal.None);
			}
			// Set by GameWorld round the omphalos, so not scored. No road starts on the gate.
			AddInfo(InterestNodeType.Circle, null, BuildCircle, 0, 0, RoadTerminal.None);
			AddInfo(InterestNodeType.StoneAvenue, null, BuildAvenue, 0, 0, RoadTerminal.None);
		}

		void AddInfo(InterestNodeType type, InterestNodeScorer scoreFn, InterestNodeBuilder buildFn, int desiredMin, int max, RoadTerminal rt)
		{
			InterestNodeConstructionInfo info = new InterestNodeConstructionInfo(type, scoreFn, buildFn, desiredMin, max, rt);
			mInfoList.Add(info);
			mInfos[type] = info;
		}

		internal InterestNodeConstructionInfo GetInfo(InterestNodeType type)
		{
			InterestNodeConstructionInfo info;
			mInfos.TryGetValue(type, out info);
			return info;
		}

		public void DetermineNodes(GameWorld world)
		{
			mWorld = world;

			if (DebugNodeType != InterestNodeType.None)
			{
				InterestNodeConstructionInfo debugInfo = GetInfo(DebugNodeType);
				foreach (GameWorldRegion gwr in world.GameWorldRegions.Values)
				{
					if (debugInfo != null && IsFree(gwr) && (debugInfo.ScoreFunction == null || debugInfo.ScoreFunction(gwr) > 0))
					{
						debugInfo.AssignToRegion(gwr);
					}
				}
				return;
			}

			foreach (InterestNodeConstructionInfo info in mInfoList)
			{
				while (info.ScoreFunction != null && info.NotYetReachedMinimum())
				{
					GameWorldRegion best = null;
					float bestScore = 0;
					foreach (GameWorldRegion gwr in world.GameWorldRegions.Values)
					{
						if (!IsFree(gwr)) continue;
						float score = info.ScoreFunction(gwr);
						if (score > bestScore)
						{
							best = gwr;
							bestScore = score;
						}
					}
					if (best == null) break;
					info.AssignToRegion(best);
				}
			}

			foreach (InterestNodeConstructionInfo info in mInfoList)
			{
				while (info.ScoreFunction != null && !info.AlreadyUsedUp() && mRNG.RandomBool())
				{
					RouletteWheel<GameWorldRegion> wheel = new RouletteWheel<GameWorldRegion>(mRNG);
					foreach (GameWorldRegion gwr in world.GameWorldRegions.Values)
					{
						if (!IsFree(gwr)) continue;
						float score = info.ScoreFunction(gwr);
						if (score > 0)
						{
							wheel.AddSlice(gwr, score);
						}
					}
					if (wheel.NumSlices() == 0) break;
					info.AssignToRegion(wheel.Spin());
				}
			}
		}

		public void BuildFeatureInRegion(GameWorldRegion gwr)
		{
			InterestNodeConstructionInfo info = GetInfo(gwr.InterestNodeType);
			if (info != null && info.BuildFunction != null)
			{
				info.BuildFunction(gwr);
			}
		}

		public static bool CheckOnLand(GameWorldRegion gwr)
		{
			return !CheckTerrain(gwr, GeographicRegionData.Terrain.Ocean) && !CheckTerrain(gwr, GeographicRegionData.Terrain.Lake);
		}

		public static bool CheckTerrain(GameWorldRegion gwr, GeographicRegionData.Terrain terrain)
		{
			return gwr.GeoData.MyTerrain == terrain;
		}

		/// <summary>
		/// Unassigned land whose central tile stands above the beach.
		/// </summary>
		bool IsFree(GameWorldRegion gwr)
		{
			return gwr.InterestNodeType == InterestNodeType.None && gwr.Area > 0 && CheckOnLand(gwr)
				&& mWorld.GetTile(gwr.CentralTile).AvgHeight > MapTile.BEACH_MAX_Z;
		}

		#region Scorers

		float ScoreLowland(GameWorldRegion gwr)
		{
			return CheckTerrain(gwr, GeographicRegionData.Terrain.Mountains) ? 0 : 1 + gwr.Area / 10f;
		}

		float ScoreHighland(GameWorldRegion gwr)
		{
			return CheckTerrain(gwr, GeographicRegionData.Terrain.Mountains) ? 2 : 1;
		}

		/// <summary>
		/// Far from the omphalos scores higher, which spreads towers and path ends over the island.
		/// </summary>
		float ScoreDistant(GameWorldRegion gwr)
		{
			foreach (GameWorldRegion omphalos in mWorld.GameWorldRegions.Values)
			{
				if (mWorld.IsOmphalos(omphalos))
				{
					return 1 + (gwr.CentralTile - omphalos.CentralTile).Length;
				}
			}
			return 1;
		}

		float ScoreForest(GameWorldRegion gwr)
		{
			return gwr.GetNumTrees();
		}

		float ScorePeak(GameWorldRegion gwr)
		{
			MapTile peak = gwr.FindPeakTile();
			return peak == null ? 0 : peak.AvgHeight;
		}

		#endregion

		#region Builders

		/// <summary>
		/// The season gate at the centre and a ring of stones round it, each facing outwards.
		/// </summary>
		void BuildCircle(GameWorldRegion gwr)
		{
			Vector2f centre = gwr.World.GetTile(gwr.CentralTile).GetCentrePosXY();
			gwr.SetFocalPoint(centre);
			Place(gwr.World, "seasonGate", centre, 0f);

			float start = mRNG.RandomInRange(0f, 360f);
			for (int i = 0; i < CircleStones; i++)
			{
				float angle = start + i * 360f / CircleStones;
				Place(gwr.World, "circleStone", centre + new Vector2f(Utils.DegToRad(angle)) * CircleRadius, angle);
			}
		}

		/// <summary>
		/// Stones in a line through the region towards the circle, set across it; none in the
		/// sea round the omphalos.
		/// </summary>
		void BuildAvenue(GameWorldRegion gwr)
		{
			if (!CheckOnLand(gwr))
			{
				return;
			}
			float angle;
			foreach (Vector2f pos in gwr.GenerateAvenueLocationsTowards(InterestNodeType.Circle, AvenueStonesEachSide, AvenueSpacing, out angle))
			{
				Place(gwr.World, "avenueStone", pos, angle);
			}
		}

		/// <summary>
		/// The central tile is left as a paved doorstep where the road ends; the house stands on
		/// the flattest neighbouring tile of the region, facing it. Bees are kept near it.
		/// </summary>
		void BuildHut(GameWorldRegion gwr)
		{
			MapTile door = gwr.World.GetTile(gwr.CentralTile);
			door.ClearObjects();
			door.TerrainAddition = TerrainAdditionType.Plaza;

			MapTile site = null;
			foreach (MapTile tile in door.GetNeighbours(false))
			{
				if (tile.Region == gwr && (site == null || tile.Slope < site.Slope))
				{
					site = tile;
				}
			}
			if (site != null)
			{
				float angle = Utils.RadToDeg((door.GetCentrePosXY() - site.GetCentrePosXY()).Direction);
				Place(gwr.World, "house", site.GetCentrePosXY(), angle);
				gwr.SetFocalPoint(site.GetCentrePosXY());
			}
			gwr.AddScriptedAnimals(new List<string> { "bee_hive" });
		}

		void BuildTower(GameWorldRegion gwr)
		{
			PlaceAtCentre(gwr, "tower");
		}

		void BuildBonfire(GameWorldRegion gwr)
		{
			PlaceAtCentre(gwr, "bonfire");
		}

		void BuildCairn(GameWorldRegion gwr)
		{
			MapTile peak = gwr.FindPeakTile();
			if (peak != null)
			{
				gwr.SetFocalPoint(peak.GetCentrePosXY());
				Place(gwr.World, "cairn", peak.GetCentrePosXY(), mRNG.RandomInRange(0f, 360f));
			}
		}

		/// <summary>
		/// One of the database's giant trees on the central tile.
		/// </summary>
		void BuildGiantTree(GameWorldRegion gwr)
		{
			List<WDBI_Tree> giants = gwr.World.WorldDatabase.GetAll<WDBI_Tree>().FindAll(t => t.IsGiant);
			if (giants.Count > 0)
			{
				gwr.World.TryToPlant(true, mRNG.PickFromList(giants, false).Name, gwr.CentralTile, true);
			}
		}

		void BuildChristmasTree(GameWorldRegion gwr)
		{
			if (gwr.World.WorldDatabase.HasItem("xmasTree"))
			{
				gwr.World.TryToPlant(true, "xmasTree", gwr.CentralTile, true);
			}
		}

		/// <summary>
		/// Memorials round the paved central tile, on its neighbours in the region, all facing
		/// one way, with the graveyard flower at their feet; a melancholy cue on autumn nights.
		/// </summary>
		void BuildGraveyard(GameWorldRegion gwr)
		{
			MapTile centre = gwr.World.GetTile(gwr.CentralTile);
			centre.ClearObjects();
			centre.TerrainAddition = TerrainAdditionType.Plaza;
			gwr.SetFocalPoint(centre.GetCentrePosXY());
			gwr.AutumnVignetteInfo = new VignetteInfo("melancholy2", 21f, 3f);

			List<MapTile> plots = centre.GetNeighbours(true).FindAll(t => t.Region == gwr);
			float facing = mRNG.RandomInRange(0f, 360f);
			for (int i = 0; i < Graves && plots.Count > 0; i++)
			{
				MapTile plot = mRNG.PickFromList(plots, true);
				Place(gwr.World, "memorial", plot.GetCentrePosXY(), facing + mRNG.RandomInRange(-10f, 10f));
				if (gwr.World.WorldDatabase.HasItem("uniqueflower_grave"))
				{
					gwr.World.TryToPlant(false, "uniqueflower_grave", plot.Pos, true);
				}
			}
		}

		/// <summary>
		/// Statues in a small ring facing its centre, each a different variant. Roads avoid the
		/// region and its neighbours.
		/// </summary>
		void BuildSpiritGroup(GameWorldRegion gwr)
		{
			gwr.OffThePath = true;
			Vector2f centre = gwr.World.GetTile(gwr.CentralTile).GetCentrePosXY();
			gwr.SetFocalPoint(centre);

			int firstVariant = mRNG.Next(SpiritStatue.NUM_HEADS);
			float start = mRNG.RandomInRange(0f, 360f);
			for (int i = 0; i < SpiritStatues; i++)
			{
				float angle = start + i * 360f / SpiritStatues;
				ObjData od = Place(gwr.World, "spiritStatue", centre + new Vector2f(Utils.DegToRad(angle)) * SpiritRadius, angle + 180f);
				if (od != null)
				{
					od.mVariant = firstVariant + i;
				}
			}
		}

		void PlaceAtCentre(GameWorldRegion gwr, string name)
		{
			Vector2f centre = gwr.World.GetTile(gwr.CentralTile).GetCentrePosXY();
			gwr.SetFocalPoint(centre);
			Place(gwr.World, name, centre, mRNG.RandomInRange(0f, 360f));
		}

		/// <summary>
		/// Sets a major object at a world position (in tiles), replacing what the tile held.
		/// </summary>
		ObjData Place(GameWorld world, string name, Vector2f pos, float angle)
		{
			MapTile tile = world.GetTile(pos);
			if (tile == null || !world.WorldDatabase.HasItem(name))
			{
				return null;
			}
			return tile.SetObject(ObjData.Class.Major, name, pos - new Vector2f(tile.X, tile.Y), angle);
		}

		#endregion
	}
}
