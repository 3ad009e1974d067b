/*
 * A fixed grid position: X and Y are set at construction and cannot be changed, and Pos builds a
 * Vector2i from them on each read.
 */
using Jalromex.Maths;
using Jalromex.Core;

namespace Tianxia.Model
{
    public class Tile
    {
        private int mX, mY;

        public int X
        {
            get { return mX; }
        }

        public int Y
        {
            get { return mY; }
        }

        public Vector2i Pos
        {
            get { return new Vector2i(mX, mY); }
        }

        public Tile(int x, int y)
        {
            mX = x;
            mY = y;
        }
    }
}
