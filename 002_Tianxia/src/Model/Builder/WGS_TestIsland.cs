/*
 * Shapes a test island into the world's terrain in one call and reports itself finished at once.
 * Through TerrainToolbox it stacks three blob islands: one at the centre, one offset by
 * RNG.Next(-5, 5) on each axis, and a larger one offset by RNG.Next(-15, 15). The other branches
 * add conical hills, or a height ramp over every tile.
 */
using System;
using Tianxia.Model;
using Jalromex.Core;

namespace Tianxia.Model.Builder
{
    public class WGS_TestIsland : WorldGenStep
    {
        public override bool DoStep(World world)
        {
            TerrainToolbox tb = new TerrainToolbox(world.Terrain);
            bool makeBlob = true;
            if (makeBlob)
            {
                tb.MakeBlobIsland(0.1f, world.Width / 2, world.Height / 2, 3, 20, 4);
                int ox = world.Width / 2 + world.RNG.Next(-5, 5);
                int oy = world.Height / 2 + world.RNG.Next(-5, 5);
                tb.MakeBlobIsland(0.05f, ox, oy, 3, 20, 14);
                ox = world.Width / 2 + world.RNG.Next(-15, 15);
                oy = world.Height / 2 + world.RNG.Next(-15, 15);
                tb.MakeBlobIsland(0.05f, ox, oy, 3, 30, 14);
            }
            else
            {
                bool doCone = false;
                if (!doCone)
                {
                    int x = world.Width / 2;
                    int y = world.Height / 2;
                    int radius = world.Width / 4;
                    int height = 50;
                    tb.AddConicalHill(x, y, radius, height);
                    // Five smaller hills, each with a third of the main radius and a random
                    // height, are scattered around the central hill.
                    for (int i = 0; i < 5; i++)
                    {
                        int extr = radius / 4;
                        int diff = world.RNG.Next(-radius / 2, radius / 2);
                        int newX = x + diff + world.RNG.Next(-extr, extr);
                        int newY = x - diff + world.RNG.Next(-extr, extr);
                        int offsetRadius = radius / 3;
                        int newheight = world.RNG.Next(10, 40);
                        tb.AddConicalHill(newX, newY, offsetRadius, newheight);
                    }
                }
                else
                {
                    // Adds to each tile's existing height a Utils.Lerp value based on its distance
                    // from the right edge, plus another based on its distance from the middle row.
                    foreach (TerrainTile ter in world.Terrain)
                    {
                        int dx = world.Width - ter.X;
                        int dy = Math.Abs(ter.Y - (world.Height / 2));
                        float height = Utils.Lerp(dx, 0, world.Width, -1, 10);
                        height += Utils.Lerp(dy, 0, world.Height / 2, -0.5f, 5);
                        ter.Height += height;
                    }
                }
            }
            return true;
        }

        public override string GetName()
        {
            return "TestIsland";
        }
    }
}
