/*
 * A tile with a height that starts at zero. DirectionTo gives the unnormalised offset to another
 * tile, for example (2, -1) from (3, 4) to (5, 3).
 */
using Jalromex.Core;
using Jalromex.Maths;

namespace Tianxia.Model
{
    public class TerrainTile : Tile
    {
        float mHeight;

        public float Height
        {
            get { return mHeight; }
            set { mHeight = value; }
        }

        public TerrainTile(int x, int y)
            : base(x, y)
        {
            mHeight = 0f;
        }

        internal Vector2f DirectionTo(TerrainTile nextTile)
        {
            return new Vector2f(nextTile.X - X, nextTile.Y - Y);
        }
    }
}
