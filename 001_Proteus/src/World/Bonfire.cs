/*
 * Draws a bonfire as seven quads around its position, one per angle value from 0 in steps of
 * 360/7, using 32-wide cells of the shared tower wall texture; the constructor also registers the
 * object as the world's SpiritChase bonfire.
 */
using Jalromex.Maths;
using Jalromex.Core;
using Proteus.Game;
using MonoSource;
using System.Drawing;

namespace Proteus.World
{
    class Bonfire : SlottedStructure
    {
        const int numFaces = 7;
        Vector3f[] faceDirs;

        public Bonfire(string typename, Vector3f pos, GameWorld world)
            : base(typename, pos, world)
        {
            faceDirs = new Vector3f[numFaces];
            float interval = 360f / numFaces;
            float degrees = 0;

            for (int i = 0; i < numFaces; ++i)
            {
                faceDirs[i] = new Vector3f(degrees);
                degrees += interval;
            }

            this.World.SpiritChase.Bonfire = this;
        }

        public override void Draw()
        {
            mWallColor = this.World.ClutManager.GetColor(this.InitData.ColorName);

            Rectangle srcRect = new Rectangle(128, 0, 32, 32);

            for (int i = 0; i < numFaces; ++i)
            {
                // Cells cycle through x 128, 160, 192 and 224, so faces 0 and 4 share a cell.
                srcRect.X = 128 +  (i % 4) * 32;
                SimpleBB.Draw(mWallColor, srcRect, SlottedStructure.mTowerWall.TextureHandle, 
                    Position, 1, 1,
                    Vector3f.UnitZ, faceDirs[i]);
            }
        }
    }
}
