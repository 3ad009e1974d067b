/*
 * Raises the world terrain by one randomly sized hill per DoStep call. Each hill is placed at a
 * random angle and distance from the map centre, with a radius drawn from the configured range.
 */
using System;
using System.Linq;

using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
    public class WGS_AdditiveLumpTerrain : WorldGenStep
    {
        private World mWorld;
        private float m_fHillMin;
        private float m_fHillMax;
        private int mNumHills;

        public WGS_AdditiveLumpTerrain(int numHills, float hillMin, float hillMax)
        {
            mNumHills = numHills;
            m_fHillMin = hillMin;
            m_fHillMax = hillMax;
        }

        public override bool DoStep(World world)
        {
            mWorld = world;
            AddHill();
            mNumHills--;

            // Reports done once the counter reaches zero; a starting count of zero or less still
            // adds one hill on the first call.
            return (mNumHills <= 0);
        }

        private void AddHill()
        {
            float radius = mWorld.RNG.RandomInRange(m_fHillMin, m_fHillMax);

            float nHillX;
            float nHillY;

            int nMinDim = Math.Min(mWorld.Width, mWorld.Height);

            float theta = mWorld.RNG.RandomInRange(0, 6.28f);
            // The distance keeps the hill's edge within half the smaller map side: on a 100 by 80
            // map with radius 10, it falls between 5 and 30.
            float radDistFromCentreOfMap = mWorld.RNG.RandomInRange(radius / 2, nMinDim / 2
                - radius);

            nHillX = mWorld.Width / 2f + (float)Math.Cos(theta) * radDistFromCentreOfMap;
            nHillY = mWorld.Height / 2f + (float)Math.Sin(theta) * radDistFromCentreOfMap;

            TerrainToolbox ttbAddTerrain = new TerrainToolbox(mWorld.Terrain);
            ttbAddTerrain.AddLumpHill(nHillX, nHillY, radius);
        }

        public override string GetName()
        {
            return "AdditiveLumpTerrain";
        }
    }
}
