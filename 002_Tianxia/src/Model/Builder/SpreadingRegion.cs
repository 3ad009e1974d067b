/*
 * Models one region in a region-growing partition of a map. A region starts from seed tiles and
 * grows outward ring by ring over the grid kept by its SpreadingRegionSystem, which records which
 * region owns each tile. Tiles claimed in the latest step form the boundary, or skin. Each Grow
 * moves the skin into the interior and claims the free neighbours of the old skin as the new skin,
 * and the region is finished once none are left. Weight drives weighted picking until growth ends.
 * Afterwards, Finalise moves the last skin inward, CalculateNeighbouringRegions finds adjacent
 * regions, and Absorb merges a neighbour in.
 */
#region using

using System;
using System.Collections.Generic;

using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;

#endregion

namespace Tianxia.Model.Builder
{
    public class SpreadingRegion : IWeightedItem
    {
        SpreadingRegionSystem mSystem;
        public SpreadingRegionSystem System { get { return mSystem; } }
        private WwRandom RNG { get { return mSystem.RNG; } }

        private bool mOnEdge;
        public bool OnEdge { get { return mOnEdge; } set { mOnEdge = value; } }

        private SpreadingRegionData mData;
        /// <summary>
        /// Setting Data also points the data back at this region, so the value must not be null.
        /// </summary>
        public SpreadingRegionData Data { get { return mData; } set { mData = value; mData.Owner = this; } }

        private List<SpreadingRegion> mRegionNeighbours = new List<SpreadingRegion>();
        internal List<SpreadingRegion> Neighbours { get { return mRegionNeighbours; } }

        private List<Vector2i> mInternalTiles = new List<Vector2i>();
        public List<Vector2i> InternalTiles { get { return mInternalTiles; } }

        /// <summary>
        /// Only these tiles are expanded from in the next Grow.
        /// </summary>
        private List<Vector2i> mBoundaryTiles = new List<Vector2i>();

        private Vector2i mCentre;
        public Vector2i Centre { get { return mCentre; } }

        private bool mFinishedGrowing;
        public bool FinishedGrowing { get { return mFinishedGrowing; } }

        private float mWeight;
        public float Weight { get { return mWeight; } }

        private int mId;
        public int Id { get { return mId; } }

        private ColorF mColour;
        internal ColorF Colour { get { return mColour; } set { mColour = value; } }

        private List<Vector2i> mCentralZone;
        public List<Vector2i> CentralZone { get { return mCentralZone; } }

        private int mIterationCount;
        public int IterationCount { get { return mIterationCount; } }

        public SpreadingRegion(SpreadingRegionSystem system, List<Vector2i> seedPosList, float weight, int id, ColorF colour)
        {
            mColour = colour;
            mWeight = weight;
            mId = id;
            mSystem = system;
            mIterationCount = 0;

			// An empty seed list leaves Centre at its default and the region without tiles, so its
			// first Grow finds nothing and marks it finished.
			if (seedPosList.Count  > 0)
			{
            	mCentre = seedPosList[0];
			}

            foreach (Vector2i point in seedPosList)
            {
                // Seeds must not lie on masked positions, and each one is claimed in the system
                // straight away.
                Utils.Assert(!mSystem.PosIsMasked(point.X, point.Y));
                AddTileToSkin(point);
            }
        }

        private void AddTileToSkin(Vector2i pos)
        {
            // Ownership is recorded in the system at once, so other regions see the tile as taken
            // during the same round.
            mSystem.SetRegionAtTile(pos, this);
            mBoundaryTiles.Add(pos);
        }

        private void MoveAllSkinToInterior()
        {
            mInternalTiles.AddRange(mBoundaryTiles);
            mBoundaryTiles.Clear();
        }

        public float GetWeight()
        {
            // Zero once growth has stopped, so weighted selection no longer favours this region.
            return (FinishedGrowing) ? 0.0f : mWeight;
        }

        internal void Grow(bool eightWayStep)
        {
            // Neighbours must be gathered before the skin moves inward, because they are found
            // from the current skin, which that move clears.
            List<Vector2i> eligableNeighbours =
                GetSurroundingTiles(eightWayStep, true);

            MoveAllSkinToInterior();
            if (eligableNeighbours.Count > 0)
            {
                foreach (Vector2i pos in eligableNeighbours)
                {
                    AddTileToSkin(pos);
                }

                // Counts only steps that added tiles; SrsTile stamps each tile it assigns with
                // this count.
                mIterationCount++;
            }
            else
            {
                // The skin was already moved inward, so the boundary is now empty and any later
                // Grow also finds nothing.
                mFinishedGrowing = true;
            }
        }

        private List<Vector2i> GetSurroundingTiles(bool eightWayStep, bool useMask)
        {
            // Keyed by the position's string form, so a tile reached from several skin tiles is
            // added once.
            Dictionary<string, Vector2i> eligableNeighbours = new Dictionary<string,Vector2i>();

            List<Vector2i> positions;
            foreach (Vector2i pos in mBoundaryTiles)
            {
                positions = mSystem.CreateNeighbourPositions(pos, eightWayStep, useMask);
                foreach (Vector2i neigh in positions)
                {
                    if (mSystem.GetRegionAtTile(neigh) == null)
                    {
                        // Only unowned tiles qualify. When regions may not touch, a tile that
                        // IsTileTouchingAnotherRegion reports for this region is also refused.
                        if (mSystem.AllowRegionsToTouch || 
                            !mSystem.IsTileTouchingAnotherRegion(neigh, this))
                        {
                            string key = neigh.ToString();
                            if (!eligableNeighbours.ContainsKey(key))
                            {
                                eligableNeighbours.Add(key, neigh);
                            }
                        }
                    }
                }
            }

            List<Vector2i> answer = new List<Vector2i>();
            foreach (Vector2i pos in eligableNeighbours.Values)
            {
                answer.Add(pos);
            }
            return answer;
        }

        public void CalculateNeighbouringRegions()
        {
            // Rebuilt from scratch using 4-way, masked positions around interior tiles only, so
            // skin tiles are not scanned; calling Finalise first includes them.
            mRegionNeighbours = new List<SpreadingRegion>();

            List<Vector2i> positions;
            foreach (Vector2i pos in mInternalTiles)
            {
                positions = mSystem.CreateNeighbourPositions(pos, false, true);

                foreach (Vector2i neigh in positions)
                {
                    SpreadingRegion otherRegion = mSystem.GetRegionAtTile(neigh);
                    if (otherRegion != null && otherRegion != this)
                    {
                        if (!mRegionNeighbours.Contains(otherRegion))
                        {
                            mRegionNeighbours.Add(otherRegion);
                        }
                    }
                }
            }
        }

        internal void Absorb(SpreadingRegion neigh)
        {
            // Takes over only the neighbour's interior tiles and their ownership, then has the
            // system drop the neighbour. Adjacency is then recomputed so it includes the absorbed
            // region's own neighbours.
            foreach (Vector2i pos in neigh.mInternalTiles)
            {
                mInternalTiles.Add(pos);
                mSystem.SetRegionAtTile(pos, this);
            }
            mSystem.RemoveRegion(neigh);
            mBoundaryTiles.Clear();

            CalculateNeighbouringRegions();
        }

        internal void Finalise()
        {
            MoveAllSkinToInterior();
        }

        public bool ContainsPos(Vector2i pos)
        {
            // Linear search over interior tiles, so skin tiles do not count until Finalise or the
            // next Grow moves them inward.
            return mInternalTiles.Contains(pos);
        }

        internal void SetCentralZone(List<Vector2i> list)
        {
            mCentralZone = list;
        }
    }
}
