/*
 * Holds a fixed 32 by 32 float grid per instance; the size is static, so every chunk shares it.
 */
#region using


#endregion

namespace Tianxia.Drawing
{
    internal class TerrainDataChunk
    {
        static int mWidth = 32;
        public static int Width
        {
            get
            {
                return mWidth;
            }
        }

        static int mHeight = 32;
        public static int Height
        {
            get
            {
                return mHeight;
            }
        }

        float[,] mMap = new float[Width, Height];

        public TerrainDataChunk()
        {
        }
    }
}
