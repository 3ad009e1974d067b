/*
 * Draws the world as a flat grid of tinted squares, one per tile, through the shared Batcher,
 * using one plain texture. Render picks terrain or weather mode. Terrain mode first scans every
 * tile for the lowest and highest height, then shades each tile grey by where its height falls in
 * that range. Tile coordinates map to pixels at ScreenTileSize per tile, with the view position
 * placed at the screen centre, and the batcher is flushed after each row. RenderBuilderInfo draws
 * the same grid using colours supplied by a WorldBuilder.
 */
using Jalromex.Drawing;

using Tianxia.Model;
using Jalromex.Filing;
using Jalromex.Core;

namespace Tianxia.Drawing
{
    public class MapRenderer2d
    {
        World mWorld;
        int mViewX, mViewY;
        public int ViewPosX { get { return mViewX; } set { mViewX = value; } }
        public int ViewPosY { get { return mViewY; } set { mViewY = value; } }

        /// <summary>
        /// Loaded once; every square samples its 16x16 corner and is tinted with the tile's colour.
        /// </summary>
        TextureHandle mPlainTexHandle;

        public int ScreenTileSize { get { return mScreenTileSize; } set { mScreenTileSize = value; } }
        int mScreenTileSize = 8;

        public MapRenderer2d(World world, string blankTexFilename)
        {
            mWorld = world;	
            mPlainTexHandle = TextureLoader.Instance.Load(blankTexFilename);
        }

        public enum RenderMode
        {
            Terrain, Weather
        };

        public RenderMode CurrentRenderMode { get { return mCurrentRenderMode; } set { mCurrentRenderMode = value; } }
        private RenderMode mCurrentRenderMode;

        public void Render()
        {
            switch (CurrentRenderMode)
            {
                case RenderMode.Terrain:
                    RenderTerrain();
                    break;

                case RenderMode.Weather:
                // Any value other than Terrain, including an out-of-range enum cast, renders as
                // weather.
                default:
                    RenderWeather();
                    break;
            }
        }

        private void RenderWeather()
        {
            for (int j = 0; j < mWorld.Height; ++j)
            {
                for (int i = 0; i < mWorld.Width; ++i)
                {
                }
                Batcher.Instance.Flush();
            }
        }

        private void RenderTerrain()
        {
            float min, max;

            // Seeded from tile (0,0) so min and max are real tile heights, which requires a world
            // of at least one tile.
            min = max = mWorld.Terrain.TerrainTile(0, 0).Height;

            for (int j = 0; j < mWorld.Height; ++j)
            {
                for (int i = 0; i < mWorld.Width; ++i)
                {
                    float height = mWorld.Terrain.TerrainTile(i, j).Height;
                    if (height < min)
                    {
                        min = height;
                    }
                    if (height > max)
                    {
                        max = height;
                    }
                }
            }

            for (int j = 0; j < mWorld.Height; ++j)
            {
                for (int i = 0; i < mWorld.Width; ++i)
                {
                    RenderTerrainTile(i, j, min, max);
                }
                Batcher.Instance.Flush();
            }
        }

        private void RenderTerrainTile(int x, int y, float minHeight, float maxHeight)
        {
            bool renderLand = false;

            if (!mWorld.TerrainIsLand(x, y) && renderLand)
            {
                RenderTileSquare(x, y, System.Drawing.Color.Blue);
                return;
            }

            // If every tile has the same height, the divisor is zero and the tile is not drawn,
            // which avoids a division by zero.
            float divisor = (maxHeight - minHeight);

            if (divisor > 0)
            {
                // t runs from 0 at the lowest height to 1 at the highest; with heights -2..6, a
                // tile at 2 gets t = 0.5, a mid grey.
                float t = (mWorld.Terrain.TerrainTile(x, y).Height - minHeight) / divisor;

                ColorF grey = new ColorF(t, t, t, 1.0f);
                RenderTileSquare(x, y, grey.GetColor());
            }
        }

        private void RenderTileSquare(int x, int y, System.Drawing.Color renderColor)
        {
            int screenX = WorldToScreenX(x);
            int screenY = WorldToScreenY(y);

            System.Drawing.Rectangle frame = new System.Drawing.Rectangle(screenX, screenY,
                mScreenTileSize, mScreenTileSize);

            System.Drawing.Rectangle texFrame = new System.Drawing.Rectangle(0,0,16,16);

            Batcher.Instance.Blit(mPlainTexHandle, texFrame, frame, renderColor, 1f, false, false, 0);
        }

        private int WorldToScreenX(int worldX)
        {
            // With tile size 8, view X 10 and screen width 800, tile 12 lands at (12-10)*8+400 =
            // 416, so the view tile's top-left corner sits at the screen centre.
            int screenX = (worldX - mViewX) * mScreenTileSize + (SdlDotNet.Graphics.Video.Screen.Width / 2);
            return screenX;
        }

        private int WorldToScreenY(int worldY)
        {
            int screenY = (worldY - mViewY) * mScreenTileSize + (SdlDotNet.Graphics.Video.Screen.Height/ 2);
            return screenY;
        }

        internal void ToggleCurrentRenderMode()
        {
            if(CurrentRenderMode == RenderMode.Weather)
            {
                CurrentRenderMode = RenderMode.Terrain;
                return;
            }
            CurrentRenderMode = RenderMode.Weather;
        }

        public void RenderBuilderInfo(Tianxia.Model.Builder.WorldBuilder worldBuilder, float opacity)
        {
            for (int j = 0; j < mWorld.Height; ++j)
            {
                for (int i = 0; i < mWorld.Width; ++i)
                {
                    Jalromex.Core.ColorF renderColour = worldBuilder.GetInfoColour(i, j);
                    // Opacity scales the builder's own alpha, so 0.5 halves it and 0 makes the
                    // overlay invisible while still submitting every square.
                    renderColour.A = renderColour.A * opacity;
                    RenderTileSquare(i, j, renderColour.GetColor());
                }
                Batcher.Instance.Flush();
            }
        }
    }
}
