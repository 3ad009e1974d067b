/*
 * Holds a world's size, seed, sea level and seeded random generator, creates its terrain and
 * answers land and height queries; Weather starts as null.
 */
using Jalromex.Core;

namespace Tianxia.Model
{
    public class World : ITerrainData
    {
        int mWidth, mHeight;
        public int Width { get { return mWidth; } }
        public int Height { get { return mHeight; } }

        int mSeed;
        public int Seed { get { return mSeed; } }

        float mSeaLevel;
        public float SeaLevel
        {
            get { return mSeaLevel; }
        }

        WwRandom mRNG;
        public WwRandom RNG { get { return mRNG; } }

        Terrain mTerrain;
        public Terrain Terrain { get { return mTerrain; } }

        Weather mWeather;
        public Weather Weather { get { return mWeather; } }

        public bool TerrainIsLand(int x, int y)
        {
            return mTerrain.TerrainTile(x, y).Height > SeaLevel;
        }

        public World(int width, int height, int seed)
        {
            mWidth = width;
            mHeight = height;
            mSeed = seed;
            // Created before the terrain, so it already exists if building the terrain draws on
            // the world's RNG.
            mRNG = new WwRandom(mSeed);

            mSeaLevel = 0.0f;

            // Width and height are already set when the terrain is built from this world.
            mTerrain = new Terrain(this);
            mWeather = null;
        }

        #region ITerrainData Members

        public float ReadMap(int x, int y)
        {
            // Only the upper bounds are checked. Sea tiles and positions past width or height read
            // as SeaLevel, so a tile at -0.3 reads as 0.
            if (x < mWidth && y < mHeight && TerrainIsLand(x, y))
            {
                return Terrain.TerrainTile(x, y).Height;
            }
            else
            {
                return SeaLevel;
            }
        }

        #endregion
    }
}
