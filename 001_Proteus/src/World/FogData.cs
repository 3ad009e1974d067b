/*
 * Drives OpenGL fixed-function fog from four per-season profiles and a fog factor that
 * UpdateViewFog eases toward a target over time. Render picks the profile by season index, blends
 * its density and start distance by the current fog factor, and enables fog. It also sets the
 * clear colour and the fog colour from named palette entries. GetStarFogValues gives other drawing
 * code the same factor's blend of star horizon density. Both read whatever factor the last
 * UpdateViewFog call reached.
 */
using System;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Drawing;
using Proteus.Game;

namespace Proteus.World
{
    public class FogData {
        private float mFogFactor;
        public float FogFactor {
            get { return mFogFactor; }
        }

        /// <summary>
        /// In each pair, min and max are the first and second arguments to Utils.Lerp with the fog
        /// factor. A range may run downward, such as a near distance going from 5 to 1.
        /// </summary>
        struct FogProfile {
            int type;
            float minDensity, maxDensity;
            float minNearDist, maxNearDist;
            float minDAH, maxDAH;

            public int Type
            {
                get { return type; }
                set { type = value; }
            }
 
            internal void SetStarFogDensityAtHorizon(float min, float max)
            {
                minDAH = min;
                maxDAH = max;
            }

            internal void SetDensity(float min, float max) {
                minDensity = min;
                maxDensity = max;
            }

            internal void SetNearDist(float min, float max) {
                minNearDist = min;
                maxNearDist = max;
            }

            internal float GetDensity(float fogFactor) {
                return Utils.Lerp(minDensity, maxDensity, fogFactor);
            }
            
            internal float GetNearDist(float fogFactor) {
                return Utils.Lerp(minNearDist, maxNearDist, fogFactor);
            }
         
            internal void GetStarFogValues(float fogFactor, out float densityAtHorizon, out float heightForZero)
            {
                // Height for zero is fixed at 2 for every profile.
                heightForZero = 2;
                densityAtHorizon = Utils.Lerp(minDAH, maxDAH, fogFactor);
            }
        }

        /// <summary>
        /// FogProfile is a mutable struct, so the constructor's setters change the array elements
        /// in place. Copying a profile into a local first would leave the array unchanged.
        /// </summary>
        FogProfile[] mFogProfiles = new FogProfile[4];

        public FogData() {
            int seasonIndex = 0;
            mFogProfiles[seasonIndex].Type = Gl.GL_EXP2;
            mFogProfiles[seasonIndex].SetDensity(0.075f, 0.2f);
            mFogProfiles[seasonIndex].SetNearDist(5f, 1f);
            mFogProfiles[seasonIndex].SetStarFogDensityAtHorizon(0.9f, 0.5f);

            seasonIndex = 1;
            mFogProfiles[seasonIndex].Type = Gl.GL_EXP2;
            // Season 1 uses equal ends, so its density, start distance and star horizon density do
            // not vary with the fog factor.
            mFogProfiles[seasonIndex].SetDensity(0.04f, 0.04f);
            mFogProfiles[seasonIndex].SetNearDist(10f, 10f);
            mFogProfiles[seasonIndex].SetStarFogDensityAtHorizon(0F, 0F);

            seasonIndex = 2;
            mFogProfiles[seasonIndex].Type = Gl.GL_EXP2;
            mFogProfiles[seasonIndex].SetDensity(0.175f, 0.25f);
            mFogProfiles[seasonIndex].SetNearDist(3f, 0.5f);
            mFogProfiles[seasonIndex].SetStarFogDensityAtHorizon(0.7f, 0.5f);

            seasonIndex = 3;
            mFogProfiles[seasonIndex].Type = Gl.GL_EXP2;
            mFogProfiles[seasonIndex].SetDensity(0.075f, 0.2f);
            mFogProfiles[seasonIndex].SetNearDist(5f, 1f);
            mFogProfiles[seasonIndex].SetStarFogDensityAtHorizon(0.7f, 0.7f);
        }

        internal void UpdateViewFog(float current, float time) {
            // The same 0.5 rate is passed for both directions, with time as the elapsed amount.
            float tPerSec = 0.5f;
            Utils.StepTowards(ref mFogFactor, current, tPerSec, tPerSec, time);
        }

        /// <summary>
        /// The season value indexes the four profiles; any value outside 0 to 3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        public void GetStarFogValues(int season, out float densityAtHorizon, out float heightForZero)
        {
            mFogProfiles[season].GetStarFogValues(mFogFactor, out densityAtHorizon, out heightForZero);
        }

        public void Render(int season, ClutManager clutManager) {
            float[] skyColor = clutManager.GetColor("atmos_sky").ToArrayRGBA();
            // The sky colour's alpha is replaced by 1, so the cleared background is opaque.
            Gl.glClearColor(skyColor[0], skyColor[1], skyColor[2], 1.0f);
            SetFogColor("atmos_fogGround", clutManager);

            float densityFactor = mFogProfiles[season].GetDensity(mFogFactor);
            float startDistFactor = mFogProfiles[season].GetNearDist(mFogFactor);
            int fogType = mFogProfiles[season].Type;

            // In GL_EXP2 mode OpenGL derives fog from density and eye distance; start and end
            // apply only in GL_LINEAR mode.
            Gl.glFogi(Gl.GL_FOG_MODE, fogType); // Fog Mode, options are GL_LINEAR, GL_EXP and GL_EXP2 (see The Red Book for details)
            Gl.glFogf(Gl.GL_FOG_DENSITY, densityFactor); // How dense will the fog be
            Gl.glHint(Gl.GL_FOG_HINT, Gl.GL_NICEST); // Fog Hint Value
            Gl.glFogf(Gl.GL_FOG_START, startDistFactor); // Fog Start Depth
            Gl.glFogf(Gl.GL_FOG_END, ProteusGame.ProteusInstance.Settings.GetDrawDist()); // Fog End Depth
            Gl.glEnable(Gl.GL_FOG);   
        }

        public void SetFogColor(string colName, ClutManager clutManager)
        {
            // Pending batched drawing is flushed before the fog colour changes, so it is submitted
            // under the colour that was active when it was queued.
            Batcher.Instance.Flush();
            float[] fogColor = clutManager.GetColor(colName).ToArrayRGBA();
            Gl.glFogfv(Gl.GL_FOG_COLOR, fogColor); //Set the fog color
        }     
    }


}
