/*
 * Reshapes the heights of one Terrain by adding round lumps, cones and irregular blob islands.
 * Blob islands share two temporary fields: a flag grid marking tiles in the blob and a working
 * list of tiles to grow from. MakeBlobIsland creates both, runs the growth phases that flag new
 * tiles, then calls ConvertBlobToHill, which raises the whole blob and peels off its outer layer
 * repeatedly so height builds towards the interior. Both fields are cleared at the end, so the
 * private growth helpers only work inside that call. Random choices come from the world's RNG.
 */
#region using

using System;
using System.Collections.Generic;

#endregion

namespace Tianxia.Model
{
    public class TerrainToolbox
    {
        Terrain mTerrain;
        private Jalromex.Core.WwRandom RNG { get { return mTerrain.World.RNG; } }

        public TerrainToolbox(Terrain terrain)
        {
            mTerrain = terrain;
        }

        internal void AddLumpHill(float x, float y, float fRadius)
        {
            float fRadius2 = fRadius * fRadius;

            // A box one tile past the radius, clamped to the terrain, so only tiles that can fall
            // inside the circle are visited.
            int minI = (int)(x - fRadius - 1);
            int maxI = (int)(x + fRadius + 1);
            if (minI < 0) minI = 0;
            if (maxI >= mTerrain.Width) maxI = mTerrain.Width - 1;

            int minJ = (int)(y - fRadius - 1);
            int maxJ = (int)(y + fRadius + 1);
            if (minJ < 0) minJ = 0;
            if (maxJ >= mTerrain.Height) maxJ = mTerrain.Height - 1;

            for (int i = minI; i <= maxI; ++i)
            {
                for (int j = minJ; j <= maxJ; ++j)
                {
                    float fDist = (x - i) * (x - i) + (y - j) * (y - j);
                    // Adds radius squared minus the squared distance, a paraboloid: radius 3 adds
                    // 9 at the centre, 5 at distance 2 and nothing beyond 3, so the peak grows
                    // with the square of the radius.
                    float fDiff = fRadius2 - fDist;

                    if (fDiff > 0)
                    {
                        mTerrain.TerrainTile(i, j).Height += fDiff;
                    }
                }
            }
        }

        internal void AddConicalHill(int centreX, int centreY, int radius, int height)
        {
            // For each Tile T in the Terrain,
            // Increase its height by the appropriate amounT:
            foreach (TerrainTile T in mTerrain)
            {
                // Find the distance from (centreX, centreY) to T:
                double square = Math.Pow((T.X - centreX), 2) + Math.Pow((T.Y - centreY), 2);
                // Every tile on the terrain is visited, without a bounding box.
                double distFromCentre = Math.Sqrt(square);

                // Calculate the appropriate height increment:
                float heightInc = Jalromex.Core.Utils.Lerp(
                    (float)distFromCentre, 0, radius, height, 0, true);

                // Increase T's height by this amount:
                T.Height += heightInc;
            }
        }

        private enum BlobGrowIterType
        {
            // put these in order of likely increasing cost
            SinglePointRandom,
            SinglePointSquiggle,
            AllPoints4Way,
            AllPointsRandomWay,
            AllPoints8Way
        }

        internal void MakeBlobIsland(float heightInc, int x, int y, int singleIters1, int singleIters2, int spreadIters)
        {
            // A fresh flag grid and list are made for each call; x and y must lie on the map.
            mTempTileFlags = new bool[mTerrain.Width, mTerrain.Height];
            mTempTileList = new List<Tile>();
            mTempTileList.Add(mTerrain.TerrainTile(x, y));

            // Each outer pass takes 4 squiggle steps then 4 random steps, so singleIters1 = 3
            // gives 24 single-tile steps. Then come singleIters2 more random steps and spreadIters
            // whole-front expansions.
            for (int i = 0; i < singleIters1; ++i)
            {
                DoIterationSet(4, BlobGrowIterType.SinglePointSquiggle);
                DoIterationSet(4, BlobGrowIterType.SinglePointRandom);

            }
            DoIterationSet(singleIters2, BlobGrowIterType.SinglePointRandom);
            DoIterationSet(spreadIters, BlobGrowIterType.AllPointsRandomWay);

            ConvertBlobToHill(heightInc);

            mTempTileList = null;
            mTempTileFlags = null;
        }

        bool[,] mTempTileFlags;
        List<Tile> mTempTileList;

        private void ConvertBlobToHill(float heightInc)
        {
            // for each point in the blob, 
            // increase its height by the nominated amount,
            // then remove the points that have Neighbours outside the blob,
            // until no points are left to remove
            bool transformedEverything = true;
            // Each pass raises every flagged tile by heightInc, then unflags those with an 8-way
            // neighbour outside the blob, and stops after a pass that peels nothing. On a 5x5 blob
            // with heightInc 1, the edge ends 1 higher, the next ring 2 and the centre 3.
            while (transformedEverything)
            {
                transformedEverything = false;

                // Peels are collected here and applied only after the scan, so a tile unflagged
                // this pass does not make its inner neighbours look like edge tiles in the same
                // pass, and the blob loses exactly one layer each time.
                bool[,] newPoints = new bool[mTerrain.Width, mTerrain.Height];

                // raise heights
                for (int i = 0; i < mTerrain.Width; ++i)
                {
                    for (int j = 0; j < mTerrain.Height; ++j)
                    {
                        TerrainTile T = mTerrain.TerrainTile(i, j);
                        if (CheckTempTileFlag(i, j))
                        {
                            T.Height += heightInc;

                            // find neighbours and record if transformation needed:
                            bool needsTransform = HasNeighbourOutsideList(T);

                            if (needsTransform)
                            {
                                newPoints[i, j] = true;
                                transformedEverything = true;
                            }
                        }
                    }
                }

                // Note: performed this way since transforming the tile list while looping *might*
                // be dangerous, might be altering the list we're enumerating...

                // do transformations
                for (int i = 0; i < mTerrain.Width; ++i)
                {
                    for (int j = 0; j < mTerrain.Height; ++j)
                    {
                        if (newPoints[i, j])
                        {
                            SetTempTileFlag(i, j, false);
                        }
                    }
                }
            }
        }

        private bool HasNeighbourOutsideList(TerrainTile t)
        {
            // Uses 8-way adjacency, so diagonal contact with the outside is enough to mark an edge
            // tile.
            List<Tile> Neighbours = mTerrain.GetNeighbours8Way(t, null);

            bool result = false;
            foreach(Tile n in Neighbours)
            {
                if (!CheckTempTileFlag(n))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        private void DoIterationSet(int iterCount, BlobGrowIterType iterType)
        {
            for (int i = 0; i < iterCount; ++i)
            {
                BlobIteration(iterType);
            }
        }

        private void BlobIteration(BlobGrowIterType iterType)
        {
            switch (iterType)
            {
                case BlobGrowIterType.SinglePointRandom:
                    SinglePointGrowth(true);
                    break;

                case BlobGrowIterType.SinglePointSquiggle:
                    SinglePointGrowth(false);
                    break;

                case BlobGrowIterType.AllPoints4Way:
                    AllPointsGrowth(false);
                    break;

                case BlobGrowIterType.AllPoints8Way:
                    AllPointsGrowth(true);
                    break;

                case BlobGrowIterType.AllPointsRandomWay:
                    // One coin flip per iteration decides 4-way or 8-way growth for the whole
                    // front.
                    AllPointsGrowth(RNG.RandomBool());
                    break;
            }
        }

        private void AllPointsGrowth(bool eightWay)
        {


            // Expands from the current list, the front. The list is then replaced by only the
            // newly added tiles, so the next call grows from the new front while older tiles stay
            // flagged.
            List<Tile> newPoints = new List<Tile>();

            // Take a set A of Tile Neighbours of my tile list
            List<Tile> Neighbours;
            foreach (Tile T in mTempTileList)
            {
                if (eightWay)
                {
                    Neighbours = mTerrain.GetNeighbours8Way(T, null);
                }
                else
                {
                    Neighbours = mTerrain.GetNeighbours(T, null);
                }
                

                // Put any point from A not already in my tile list
                foreach (Tile n in Neighbours)
                {
                    if (!CheckTempTileFlag(n))
                    {
                        // A tile reached from several front tiles is added once. Flags are set
                        // only afterwards, so every front tile sees the same state.
                        if (!newPoints.Contains(n))
                        {
                            newPoints.Add(n);
                        }
                    }
                }
            }
            
            // Flag all points in Set A
            foreach (Tile n in newPoints)
            {
                SetTempTileFlag(n, true);
            }

            // Move points to my tile list, clear set A.
            mTempTileList.Clear();
            mTempTileList.AddRange(newPoints);
        }

        private bool CheckTempTileFlag(int x, int y)
        {
            return mTempTileFlags[x, y];
        }

        private bool CheckTempTileFlag(Tile n)
        {
            return mTempTileFlags[n.X, n.Y];
        }

        private void SetTempTileFlag(int x, int y, bool flag)
        {
            mTempTileFlags[x, y] = flag;
        }

        private void SetTempTileFlag(Tile n, bool flag)
        {
            mTempTileFlags[n.X, n.Y] = flag;
        }

        private void SinglePointGrowth(bool random)
        {
            Tile selectedTile;
            if (random)
            {
                selectedTile = RNG.PickFromList(mTempTileList, true);
            }
            else
            {
                // Squiggle growth extends from the most recently added tile, which tends to make a
                // winding chain, whereas random growth may pick any tile in the list.
                selectedTile = mTempTileList[mTempTileList.Count - 1];
            }

            List<Tile> Neighbours = mTerrain.GetNeighbours8Way(selectedTile, null);
            foreach (Tile n in Neighbours)
            {
                // Each unflagged 8-way neighbour is added and flagged at once, so one step adds up
                // to 8 tiles.
                if (!CheckTempTileFlag(n))
                {
                    mTempTileList.Add(n);
                    SetTempTileFlag(n, true);
                }
            }
        }
    }
}
