/*
 * Base class for tile maps laid over a World. It takes its size from the world and asks the
 * subclass to create each tile once, during construction. It then offers bounds checks, neighbour
 * queries and enumeration. Neighbour lookups build the coordinates around a tile in 4-way or 8-way
 * form, drop any that fall off the map and optionally filter through a predicate. Enumeration runs
 * row by row, y outer and x inner, over an array of tiles copied when the enumerator is created.
 */
#region using

using System;
using System.Collections;
using System.Collections.Generic;

using Jalromex.Core;
using Jalromex.Maths;

#endregion

namespace Tianxia.Model
{
    public abstract class Grid : IEnumerable
    {
        World mWorld;
        public World World { get { return mWorld; } }
        protected WwRandom RNG { get { return mWorld.RNG; } }

        public int Width { get { return World.Width; } }
        public int Height { get { return World.Height; } }

        /// <summary>
        /// Indexed [x, y]; the Tile accessors do no bounds check, so use IsPointValid for positions
        /// that may be off the map.
        /// </summary>
        Tile[,] mTiles;

        public Tile Tile(Vector2i pos)
        {
            return mTiles[pos.X, pos.Y];
        }

        public Tile Tile(int x, int y)
        {
            return mTiles[x, y];
        }

        public bool IsPointValid(Vector2i pos)
        { 
            return IsPointValid(pos.X, pos.Y);
        }

        public bool IsPointValid(int x, int y)
        {
            return x >= 0 && x < Width && y >= 0 && y < Height;
        }

        protected abstract Tile CreateTile(int x, int y);

        public Grid(World world)
        {
            mWorld = world;
            // CreateTile is called from this base constructor, before the subclass constructor
            // body runs, so fields that body sets are not yet set when tiles are made. The world
            // must already have its size.
            InitGrid();
        }

        private void InitGrid()
        {
            mTiles = new Tile[Width, Height];
            for (int j = 0; j < Height; ++j)
            {
                for (int i = 0; i < Width; ++i)
                {
                    mTiles[i, j] = CreateTile(i, j);
                }
            }
        }

        public List<Tile> GetNeighbours(Tile centreTile)
        {
            return GetNeighbours(centreTile, null);
        }

        /// <summary>
        /// Order is left, right, y-1, y+1, then the four diagonals. A corner tile yields 3 and an
        /// inner tile 8.
        /// </summary>
        public List<Tile> GetNeighbours8Way(Tile centreTile, Predicate<Tile> predicate)
        {
            List<Tile> result = new List<Tile>();

            AddTileIfMatched(centreTile.X - 1, centreTile.Y, predicate, result);
            AddTileIfMatched(centreTile.X + 1, centreTile.Y, predicate, result);

            AddTileIfMatched(centreTile.X, centreTile.Y - 1, predicate, result);
            AddTileIfMatched(centreTile.X, centreTile.Y + 1, predicate, result);

            AddTileIfMatched(centreTile.X - 1, centreTile.Y + 1, predicate, result);
            AddTileIfMatched(centreTile.X + 1, centreTile.Y - 1, predicate, result);
            AddTileIfMatched(centreTile.X - 1, centreTile.Y - 1, predicate, result);
            AddTileIfMatched(centreTile.X + 1, centreTile.Y + 1, predicate, result);

            return result;
        }

        /// <summary>
        /// Order is left, right, y-1, y+1. A corner tile yields 2, an edge tile 3 and an inner tile
        /// 4.
        /// </summary>
        public List<Tile> GetNeighbours(Tile centreTile, Predicate<Tile> predicate)
        {
            List<Tile> result = new List<Tile>();

            AddTileIfMatched(centreTile.X - 1, centreTile.Y, predicate, result);

            AddTileIfMatched(centreTile.X + 1, centreTile.Y, predicate, result);

            AddTileIfMatched(centreTile.X, centreTile.Y - 1, predicate, result);

            AddTileIfMatched(centreTile.X, centreTile.Y + 1, predicate, result);

            return result;
        }

        private void AddTileIfMatched(int x, int y, Predicate<Tile> predicate, List<Tile> result)
        {
            // Off-map positions are skipped before the predicate is called, so the predicate only
            // ever sees real tiles.
            if (x >= 0 && x < Width && y >= 0 && y < Height)
            {
                Tile t = Tile(x, y);

                if (predicate == null || predicate(t))
                {
                    result.Add(t);
                }
            }
        }

        internal bool IsNeighbourWith(Tile testTile, Tile otherTile)
        {
            // Uses 4-way adjacency, so diagonal tiles are not neighbours here, unlike in
            // IsNeighbour8Way.
            List<Tile> neighbours = GetNeighbours(testTile);
            return neighbours.Contains(otherTile);
        }

        internal bool IsNeighbour8Way(Tile testTile, Tile otherTile)
        {
            // A pure coordinate test without bounds checks, and a tile is never its own neighbour;
            // (3,3) and (4,2) differ by 1 and -1, so they are neighbours.
            int distX = otherTile.X - testTile.X;
            int distY = otherTile.Y - testTile.Y;
            if (distX == 0 && distY == 0)
            {
                return false;
            }
            if (distX >= -1 && distX <= 1
                && distY >= -1 && distY <= 1)
            {
                return true;
            }
            return false;
        }

        internal Tile GetNeighbourInDir(Tile tile, Vector2f dir)
        {
            // The direction becomes an integer step through GetEightWayGridDir and is added to the
            // tile's position; null means the result is off the map.
            Vector2i gridDir = dir.GetEightWayGridDir();
            Vector2i neighPos = tile.Pos + gridDir;
            if (IsPointValid(neighPos))
            {
                return Tile(neighPos);
            }
            else
            {
                // not a valid neighbour
                return null;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return new GridEnum(this);
        }
    }

    public class GridEnum : IEnumerator
    {
        public Tile[] mEnumTiles;

        int position = -1;

        public GridEnum(Grid grid)
        {
            // Copies the tiles when the enumerator is created, width * height entries in row
            // order.
            mEnumTiles = new Tile[grid.Width * grid.Height];

            int tileIndex = 0;
            for (int j = 0; j < grid.Height; ++j)
            {
                for (int i = 0; i < grid.Width; ++i)
                {
                    mEnumTiles[tileIndex] = grid.Tile(i, j);
                    tileIndex++;
                }
            }
        }

        public bool MoveNext()
        {
            // Starts at -1 so the first MoveNext lands on index 0, and it returns false once past
            // the last tile.
            position++;
            return (position < mEnumTiles.Length);
        }

        public void Reset()
        {
            position = -1;
        }

        public object Current
        {
            get
            {
                // Reading Current before the first MoveNext or after the end turns the array's
                // IndexOutOfRangeException into the InvalidOperationException that IEnumerator
                // callers expect.
                try
                {
                    return mEnumTiles[position];
                }
                catch (IndexOutOfRangeException)
                {
                    throw new InvalidOperationException();
                }
            }
        }
    }
}
