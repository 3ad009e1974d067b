/*
 * Represents a sun, moon or star on a celestial sphere. Its 2D celestial position moves and wraps
 * in MoveOnSphere, while Draw uses the separately set terrain-space direction. Draw places a quad
 * tangent to the sphere at that direction, scaled by the sphere radius plus a per-type offset,
 * sized by type and time of day, and blended toward a shared fog colour at low height. Bodies with
 * PulseFlames also get a ring of 13 flame quads, and every quad goes through DrawBillboard into
 * the shared Batcher.
 */
using System;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using Jalromex.Drawing;
using System.Drawing;

namespace Proteus.World
{
    public class CelestialBody
    {
        public enum Type
        {
            Sun,
            Moon,
            Star,
        };
        Type mType;
        public Type MType{get{return mType;}}

        bool mPulseFlames;
        public bool PulseFlames
        {
            set { mPulseFlames = value; }
            get { return mPulseFlames; }
        }
        
        protected Vector2f mCelestialPosition;
        public Vector2f CelestialPosition{
            get{return mCelestialPosition;}
            set{mCelestialPosition = value;}
        }

        Vector3f mTerrainSpacePos;
        public Vector3f TerrainSpacePos
        {
            get { return mTerrainSpacePos; }
        }

        /// <summary>
        /// Shared by all bodies and built by the first constructor call; the sun's flames use their
        /// own flameAnim.
        /// </summary>
        public static Animation anim;
        Animation flameAnim;
        string mName;
        string mColor;
        /// <summary>
        /// Extra radius added per type: moon 0, sun 0.1, stars and others 0.2, so the bodies are
        /// layered at different distances.
        /// </summary>
        float mZOffset;

        float mBaseSize;
        public float BaseSize
        {
            get { return mBaseSize; }
            set { mBaseSize = value; }
        }

        /// <summary>
        /// The default motion (0, 90) moves only along Y, by 90 per unit of time passed to
        /// MoveOnSphere.
        /// </summary>
        Vector2f mMotion = new Vector2f (0,90);
        public Vector2f Motion
        {
            get { return mMotion; }
            set { mMotion = value; }
        }

        public CelestialBody(string name, Type type, Vector2f pos, string col, float size)
        {
            mName = name;
            mType = type;
            this.mCelestialPosition = pos;
            this.mColor = col;
            this.mBaseSize = size;

            AnimInitData aid = new AnimInitData("cloud", new Size(32,32), 0,0,4,true);
            if (anim == null)
            {
                anim = Animation.FromInitData(aid);
                anim.CurrentFrame = 0;
            }

            switch (this.mType)
            {
                case Type.Moon:
                    this.mZOffset = 0;
                    break;
                case Type.Sun:
                    this.mZOffset = 0.1f;
                    this.flameAnim = Animation.FromInitData(new AnimInitData("cloud", new Size(32, 32), 0, 2, 4, true));
                    break;
                default:
                    this.mZOffset = 0.2f;
                    break;
            }

        }

        /// <summary>
        /// To be used on init.
        /// </summary>
        /// <param name="terrainSpacePos"></param>
        public void UpdateTerrainSpacePos(Vector3f terrainSpacePos)
        {
            this.mTerrainSpacePos = terrainSpacePos;
        }

        static Vector3f[] verts = new Vector3f[4];
        static Vector2f[] texcoords = new Vector2f[4];
        static ColorF[] colors = new ColorF[4];

        #region Drawing

        public void Draw(Vector3f sphereCentre, float sphereRadius, ClutManager cm, WwRandom rng, float starPulseEffect, float hoursFromNoon)
        {
            // Nothing is drawn until a non-zero terrain-space position has been set.
            if (mTerrainSpacePos.LengthSquared > 0)
            {
                float size = this.mBaseSize;

                ColorF objectColour = cm.GetColor(mColor);

                switch (this.MType)
                {
                    case Type.Star:
                        // Star size grows with the pulse and is then scaled by the colour's green
                        // channel, so a colour with G of 0 hides the star; the colour is then
                        // maximised for drawing.
                        size += starPulseEffect * .1f;
                        size *= objectColour.G;
                        objectColour.Maximise();
                        break;
                    case Type.Sun:
                        size *= (1 + CalcSunSizeIncrease(hoursFromNoon, starPulseEffect));
                        break;
                }

                // The threshold is checked before scaling by sphereRadius, so it applies to a
                // unit-sized sphere.
                if (size < 0.003f) { return; }
                size *= sphereRadius;


                // Example: direction (0, 0, 1), radius 10 and a sun's 0.1 offset give a point 10.1
                // above sphereCentre.
                Vector3f centralBodyPos = mTerrainSpacePos * (sphereRadius + mZOffset) + sphereCentre;

                this.ApplyFogColour(ref objectColour);

                Vector3f normal = centralBodyPos - sphereCentre;
                normal.Normalize();

                // Two axes perpendicular to the outward normal span the quad, so it lies tangent
                // to the sphere; wibbleDir1 is horizontal because it is also perpendicular to
                // UnitZ.
                Vector3f wibbleDir1 = normal.CrossProduct(Vector3f.UnitZ);
                wibbleDir1.Normalize();
                Vector3f wibbleDir2 = wibbleDir1.CrossProduct(normal);

                float flareSize = size;

                if (PulseFlames)
                {
                    DrawBillboard(centralBodyPos, wibbleDir2, wibbleDir1, objectColour, flareSize, anim);

                    // 13 flames sit at equal angles, each half the body size from the centre along
                    // its radial direction. They are drawn with the radial and tangential axes
                    // scaled by flareScale and a size argument of 1, so their size follows the
                    // time of day rather than the body size.
                    int flameCount = 13;
                    int myIndex = 0;
                    for (; myIndex < flameCount; ++myIndex)
                    {
                        float radian = (Utils.Pi * 2.0f) * ((float)myIndex / flameCount);
                        Vector2f flamePos2d = new Vector2f(radian);
                        Vector3f flamePos3d = wibbleDir1 * flamePos2d.X + wibbleDir2 * flamePos2d.Y;
                        Vector3f flamePos3d2 = wibbleDir1 * -flamePos2d.Y + wibbleDir2 * flamePos2d.X;

                        //make flares bigger
                        float flareScale = this.CalcSunSizeIncrease(hoursFromNoon, starPulseEffect) * .35f;

                        Vector3f flarePos = centralBodyPos + flamePos3d * (flareSize * .5f);

                        // Each flame takes a frame from rng.Next(4) on every draw, so the flames
                        // change frame from draw to draw.
                        this.flameAnim.CurrentFrame = rng.Next (4);

                        DrawBillboard(flarePos, flamePos3d * (flareScale), flamePos3d2 * (flareScale * .95f), 
                            objectColour, 1, this.flameAnim);
                    }




                }
                else
                {
                    DrawBillboard(centralBodyPos, wibbleDir2, wibbleDir1, objectColour, flareSize, anim);
                }

            }
        }

        /// <summary>
        /// Example: if SunburnFactor returns 1, a pulse of 0 gives 0.5 and a pulse of 1 gives 0.75,
        /// so a sun is drawn 1.5 to 1.75 times its base size.
        /// </summary>
        private float CalcSunSizeIncrease(float hoursFromNoon, float starPulseEffect)
        {
            float sizeEffect = CelestialSphere.SunburnFactor(hoursFromNoon);
            sizeEffect *= (starPulseEffect * .25f + .5f);

            return sizeEffect;
        }

        private void ApplyFogColour(ref ColorF objectColor)
        {
            float alpha = objectColor.A;
            // Fog is strongest at height 0 (mFogDensityAtHorizon) and fades to none at
            // mHeightForZeroFog, so a density of 0.8 at half that height gives 0.4; alpha is
            // restored after blending, so fog never changes transparency.
            float fogInterp = Utils.Lerp(this.mTerrainSpacePos.Z, 0, mHeightForZeroFog, mFogDensityAtHorizon, 0, true);
            objectColor = (objectColor * (1 - fogInterp)) + (mFogColor * fogInterp);
            objectColor.A = alpha;
        }

        /// <summary>
        /// Static fog settings shared by every body; they hold their default zero values until
        /// SetFogParams is called.
        /// </summary>
        private static ColorF mFogColor;
        private static float mFogDensityAtHorizon;
        private static float mHeightForZeroFog;

        static internal void SetFogParams(ColorF fogColor, float fogDensityAtHorizon, float heightForZeroFog)
        {
            mFogColor = fogColor;
            mFogDensityAtHorizon = fogDensityAtHorizon;
            mHeightForZeroFog = heightForZeroFog;
        }

        public static void DrawBillboard(Vector3f pos, Vector3f up, Vector3f right, 
            ColorF color, float size, Animation currentAnimation)
        {
            Rectangle src;
            Rectangle target;

            // Only the target rectangle from DrawPrepare is used, and its edges become the texture
            // coordinates.
            currentAnimation.DrawPrepare(0, 0, currentAnimation.CurrentFrame, 
                1f, false, out src, out target);

            // The up and right vectors are not normalised here, so their lengths scale the quad
            // too; the flames rely on this by passing scaled vectors with a size of 1.
            float width = size;
            float height = size;

            float left = target.Left;
            float right2 = target.Right;
            float top = target.Top;
            float bottom = target.Bottom;

            // Corners go top-left, top-right, bottom-right, bottom-left relative to up and right,
            // matching the texcoord order below.
            verts[0] = pos - right * (width / 2);
            verts[1] = pos + right * (width / 2);
            verts[0] += up * (height * .5f);
            verts[1] += up * (height * .5f);
            verts[2] = verts[1];
            verts[2] -= up * height;
            verts[3] = verts[0];
            verts[3] -= up * height;

            texcoords[0].X = left;
            texcoords[0].Y = top;
            texcoords[1].X = right2;
            texcoords[1].Y = top;
            texcoords[2].X = right2;
            texcoords[2].Y = bottom;
            texcoords[3].X = left;
            texcoords[3].Y = bottom;

            // verts, texcoords and colors are static scratch arrays that every call overwrites.
            colors[0] = color;
            colors[1] = color;
            colors[2] = color;
            colors[3] = color;

            Batcher.Instance.Draw(currentAnimation.TextureHandle.crc, verts, texcoords, colors);
        }

        #endregion Drawing

        internal void MoveOnSphere(float time)
        {            
            this.mCelestialPosition += mMotion * time;

            if (mCelestialPosition.Y > 90)
            {
                // Crossing a pole reflects Y back, moves X half a turn and reverses vertical
                // motion: Y 95 becomes 85 and X 10 becomes 190.
                mCelestialPosition.Y = 90f - (mCelestialPosition.Y - 90);
                mCelestialPosition.X += 180;
                this.mMotion.Y *= -1;
            }
            else if (mCelestialPosition.Y < -90)
            {
                mCelestialPosition.Y = -90f - (mCelestialPosition.Y + 90);
                mCelestialPosition.X += 180;
                this.mMotion.Y *= -1;
            }
            // X is brought back by at most one turn per call, so 370 becomes 10; values between
            // -360 and 360 are left as they are.
            if (mCelestialPosition.X > 360)
            {
                mCelestialPosition.X -= 360;
            }
            else if (mCelestialPosition.X < -360)
            {
                mCelestialPosition.X += 360;
            }
        }
    }

    /// <summary>
    /// A celestial body that moves itself: Update advances it along Motion on each call, and
    /// SetMotion replaces that velocity.
    /// </summary>
    public class WanderingStar : CelestialBody
    {
        public WanderingStar(string name, Type type, Vector2f pos, string col, float size)
            : base(name, type, pos, col,size)
        {

        }
        public void Update(float time)
        {
           MoveOnSphere(time);
        }

        internal void SetMotion(float x, float y)
        {
            this.Motion = new Vector2f(x, y);
        }
    }
}
