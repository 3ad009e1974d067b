using System;
using System.Collections.Generic;
using System.Linq;
using Jalromex.Maths;
using Jalromex.AI;
using Jalromex.Core;


namespace Proteus.World
{
    class Counter
    {
        Dictionary<string, int> mItems;
        Jalromex.Core.WwRandom mRNG;
        public Counter(Jalromex.Core.WwRandom rng) 
        {
            mRNG = rng;
            mItems = new Dictionary<string, int>();
        }
        public void Clear()
        {
            mItems.Clear();
        }
        public void Add(string item)
        {
            if (mItems.ContainsKey(item))
                mItems[item]++;
            else
                mItems[item] = 1;
        }
        /// <summary>
        /// Returns null when empty; ties keep whichever entry the dictionary yields first.
        /// </summary>
        public string GetBiggest()
        {
            int big = 0;
            string name = null;
            foreach (KeyValuePair<string, int> kv in mItems)
            {
                if (kv.Value > big)
                {
                    name = kv.Key;
                    big = kv.Value;
                }
            }
            return name;
        }
    }

    #region Pathfinding support
    /// <summary>
    /// Options to configure the AStar pathfinding algorithm over map tiles.
    /// </summary>
    public class MapTilePathSpec : PathSpec<MapTile>
    {
        /// <summary>
        /// The amount by which to encourage the use of road
        /// </summary>
        protected const float ROAD_COST_REDUCTION = 0.67f;

        public MapTilePathSpec(MapTile start, MapTile end)
            : base(start, end)
        {
        }


        public override bool AstarEndCondition(MapTile currentNode)
        {
            return false;
        }

        /// <summary>
        /// Get the real cost from current tile to neighbour.
        /// </summary>
        /// <param name="fromNode">The target tile from which to get the neighbours.</param>
        /// <param name="toNode">The neighboring tile.</param>
        /// <returns>The real cost from current tile to neighbour.</returns>
        public override float AstarGetCostFromParent(MapTile fromNode, MapTile toNode)
        {
            // Cost is the step length times the mean penalty of the two tiles; a diagonal step of
            // length about 1.41 between two tiles with penalty 1 costs about 1.41.
            Vector2i dist = fromNode.Pos - toNode.Pos;
            float len = dist.Length;
            float multiplier = ((GetNavPenalty(fromNode) + GetNavPenalty(toNode)) * 0.5f);
            return len * multiplier;
        }

        public override List<MapTile> AstarGetNodeNeighbours(MapTile node)
        {
            List<MapTile> returnList = node.GetNeighbours(true);
            //remove deadlies
            for (int i = returnList.Count-1; i >=0; --i)
            {
                float NP = GetNavPenalty(returnList[i]);
                // Only tiles whose penalty reaches float.MaxValue are removed; large but finite
                // penalties stay reachable.
                if (NP >= float.MaxValue)
                    returnList.RemoveAt(i);
            }

            return returnList;
        }

        /// <summary>
        /// Navigation penalty of this tile.
        /// </summary>
        protected virtual float GetNavPenalty(MapTile mapTile)
        {
            float terrainTypePenalty = 1;
            //we don't want to pathfind through swamps and the like to get to our destination yo
            float penal = mapTile.TerrainPaintData.RoadPathfindingPenaltyFactor;
            if (penal < 0.0f)
                penal = 10000;
            else if (mapTile.Region.OffThePath)
                penal = 1000;
            terrainTypePenalty *= penal;
            
            float slope = mapTile.Slope;
            // Slope from 0 to 40 scales the cost from 1 up to 4; for example a slope of 20 gives
            // 2.5.
            float slopUndulatePen = Utils.Lerp(slope, 0, 40, 1, 4, true);  //moved back up to 4 cost
            terrainTypePenalty *= slopUndulatePen;


            

            //then if the path  is on a road, cost average
            if (mapTile.TerrainAddition == TerrainAdditionType.Road ||
                mapTile.TerrainAddition == TerrainAdditionType.RoadChanneller ||
                mapTile.TerrainAddition == TerrainAdditionType.Plaza)
                terrainTypePenalty *= ROAD_COST_REDUCTION;

            if (mapTile.TerrainAddition == TerrainAdditionType.Unroadable)
                terrainTypePenalty = float.MaxValue;

            // The MaxValue check keeps blocked tiles at MaxValue rather than multiplying them into
            // infinity.
            if (terrainTypePenalty < float.MaxValue && mapTile.HasObject(ObjData.Class.Major))
                terrainTypePenalty *= 1.2f;// this is on top of the road penalty atm. does it matter??

            return terrainTypePenalty;
        }

        public override float AstarHeuristic(MapTile currentNode)
        {
            Vector2i dist = currentNode.Pos - EndNode.Pos;
            float len = dist.Length;
            // Scaled by the road discount because road tiles are the cheapest, which keeps the
            // estimate from exceeding the true cost on flat road.
            return len * ROAD_COST_REDUCTION;
        }

        public override void RenderClosedNode(MapTile node, MapTile parent)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void RenderOpenNode(MapTile node)
        {
            throw new Exception("The method or operation is not implemented.");
        }      
    }

    public class RoadFollowerPathSpec : MapTilePathSpec
    {
        /// <summary>
        /// -1 means no town is avoided.
        /// </summary>
        int mCantGoThroughTown = -1;
        public RoadFollowerPathSpec(MapTile start,MapTile end, int cantGoThroughTown) : base(start, end) 
        {
            mCantGoThroughTown = cantGoThroughTown;
        }
        protected override float GetNavPenalty(MapTile mapTile)
        {
            float terrainTypePenalty = 1;

            //if it's not a road, absolutely not
            if (!mapTile.TerrainAddition.IsRoad())
                return float.MaxValue;
            
            //cant go through town if we want a town road
            if (mCantGoThroughTown > -1 && mapTile.Region.Town != null && mapTile.Region.Town.Id == mCantGoThroughTown)
            {
                //tiles nearest the town centre are blocked
                if ((mapTile.Region.CentralTile - mapTile.Pos).LengthSquared <= 2)
                    return float.MaxValue;
            }
            return terrainTypePenalty;
        }
    }
    #endregion

}
