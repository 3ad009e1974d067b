/*
 * Holds the ordered tiles of one road and records junction indices where an interior road tile
 * borders a non-road tile. CreatePixelPath is a separate step run after construction, and Pixels
 * stays null until it is called.
 */
using System;
using System.Collections.Generic;
using Jalromex.Maths;
using Proteus.World;
using Jalromex.AI;

namespace Proteus.World
{
    public class Road
    {
        List<int> mJunctionIndices = new List<int>();
        List<MapTile> mTiles;
        List<Vector2i> mPixels;

        public List<MapTile> Tiles
        {
            get { return mTiles; }
        }
        public List<Vector2i> Pixels
        {
            get { return mPixels; }
        }
        public List<int> JunctionIndices
        {
            get { return mJunctionIndices; }
        }

        public Road(List<MapTile> tiles)
        {
            mTiles = tiles;
            // The first and last tiles are skipped because each check reads both neighbours, so
            // fewer than three tiles gives no junctions; e.g. road, road, grass, road records
            // index 1.
            for (int i = 1; i < mTiles.Count - 1; ++i)
            {
                if (mTiles[i].TerrainAddition == TerrainAdditionType.Road)
                {
                    if ((mTiles[i - 1].TerrainAddition != TerrainAdditionType.Road) ||
                        (mTiles[i + 1].TerrainAddition != TerrainAdditionType.Road))
                    {
                        mJunctionIndices.Add(i);
                        continue;
                    }
                }
            }
        }

        public void CreatePixelPath(GameWorld world)
        {
            mPixels = new List<Vector2i>();

            PathFollower pf = new PathFollower(mTiles, world, 1f/GameWorld.PixelsPerTile, 0.25f);
            bool goalReached = false;
            while (!goalReached)
            {
                Vector2i v = (Vector2i)(pf.Pos * GameWorld.PixelsPerTile);
                // Consecutive equal pixels are dropped, so slow steps inside one pixel add one
                // entry.
                if (mPixels.Count == 0 || v != mPixels[mPixels.Count - 1])
                    mPixels.Add(v);
                goalReached = pf.TakeStep();
            }

            Console.WriteLine("    ...done road of " + mPixels.Count + " steps");
        }

        
    }

}
