/*
 * Defines a world-generation step as a named operation on a World, with an optional per-tile
 * colour for showing build information that defaults to transparent black. Also defines one step
 * that linearly rescales every terrain height into a chosen range.
 */
#region using


using Jalromex.Core;

using Tianxia.Drawing;

#endregion


namespace Tianxia.Model.Builder
{
    public abstract class WorldGenStep
    {
        public abstract string GetName();
        public abstract bool DoStep(World world);

        public virtual ColorF GetBuildInfoColour(int x, int y)
        {
            return new ColorF(0, 0, 0, 0);
        }
    }

    public class WGS_NormaliseTerrain : WorldGenStep
    {
        private float mDesiredMin, mDesiredMax;

        public WGS_NormaliseTerrain(float desiredMin, float desiredMax)
        {
            mDesiredMin = desiredMin;
            mDesiredMax = desiredMax;
        }

        #region WorldGenStep Members

        public override bool DoStep(World world)
        {
            float min, max;

            // The first pass finds the current range. The second maps the lowest height to
            // desiredMin and the highest to desiredMax, so heights 0..10 rescaled into -1..1 turn
            // 5 into 0.
            min = max = world.Terrain.TerrainTile(0, 0).Height;

            foreach (TerrainTile T in world.Terrain)
            {
                float height = T.Height;
                if (height < min)
                {
                    min = height;
                }
                if (height > max)
                {
                    max = height;
                }
            }

            float currRange = max - min;
            Utils.Assert(currRange != 0);

            // A flat terrain has zero range. The assert reports it, the rescale is skipped and
            // heights stay as they are, yet the step still returns true.
            if (currRange != 0)
            {
                foreach (TerrainTile T in world.Terrain)
                {
                    float t = (T.Height - min) / currRange;
                    T.Height = mDesiredMin + (mDesiredMax - mDesiredMin) * t;
                }
            }
            return true;
        }

        #endregion

        public override string GetName()
        {
            return "NormaliseTerrain";
        }
    }
}
