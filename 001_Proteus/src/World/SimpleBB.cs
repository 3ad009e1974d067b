/*
 * Builds camera-facing textured quads and hands them to the shared Batcher, keyed by the texture
 * handle's crc; a particle system and a guide-driven chase object use them. Every SimpleBB
 * overload funnels into writing the same three static four-element arrays (positions, texture
 * coordinates, colours), so each call overwrites what the last call left there before passing the
 * arrays on. Sparkles picks spawn points, lifetimes and colours for its particles, either at sea
 * level in water mode or on the terrain surface otherwise. SpiritChase forwards start requests to
 * its guide and keeps a countdown that Update decreases each frame.
 */
using System;
using System.Drawing;
using Tao.OpenGl;
using Jalromex;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.Filing;
using MonoSource;

namespace Proteus.World
{
    public static class SimpleBB
    {
        /// <summary>
        /// Vertex order used by all overloads: 0 top-left, 1 top-right, 2 bottom-right, 3
        /// bottom-left, relative to the up and right vectors.
        /// </summary>
        private static Vector3f[] verts = new Vector3f[4];
        /// <summary>
        /// Texture coordinates are copied straight from the source rectangle's Left, Right, Top and
        /// Bottom, with no scaling by texture size.
        /// </summary>
        private static Vector2f[] texcoords = new Vector2f[4];
        /// <summary>
        /// Entries 0 and 1 carry the top colour and entries 2 and 3 the bottom colour, so two
        /// different colours give a vertical gradient.
        /// </summary>
        private static ColorF[] colors = new ColorF[4];

        // common rectangle
        internal static void Draw(ColorF color, Rectangle srcRect, TextureHandle th, Vector3f pos, float size, Vector3f up, Vector3f right)
        {
            // Square quad: size is used as both width and height, and the centred width/height
            // overload places it.
            Draw(color, srcRect, th, pos, size, size, up, right);
        }

        internal static void Draw(ColorF color, Rectangle srcRect, TextureHandle th, Vector3f vert0, Vector3f vert1, Vector3f vert2, Vector3f vert3)
        {
            // A single colour is used for both the top and bottom edges, so the quad has no
            // gradient.
            Draw(color, color, srcRect, th, vert0, vert1, vert2, vert3);
        }

        // canonical
        internal static void Draw(ColorF topColor, ColorF bottomColor, Rectangle srcRect, TextureHandle th, Vector3f vert0, Vector3f vert1, Vector3f vert2, Vector3f vert3)
        {
            // The corners are taken as given, so the caller decides the winding and shape, which
            // need not be a rectangle.
            verts[0] = vert0;
            verts[1] = vert1;
            verts[2] = vert2;
            verts[3] = vert3;

            float uStart = (float)srcRect.Left;
            float uEnd = (float)srcRect.Right;
            float vStart = (float)srcRect.Top;
            float vEnd = (float)srcRect.Bottom;

            texcoords[0].X = uStart;
            texcoords[0].Y = vStart;

            texcoords[1].X = uEnd;
            texcoords[1].Y = vStart;

            texcoords[2].X = uEnd;
            texcoords[2].Y = vEnd;

            texcoords[3].X = uStart;
            texcoords[3].Y = vEnd;

            colors[0] = topColor;
            colors[1] = topColor;
            colors[2] = bottomColor;
            colors[3] = bottomColor;

            // The arrays go to the batcher right after they are filled, before any other call can
            // overwrite them.
            Batcher.Instance.Draw(th.crc, verts, texcoords, colors);
        }

        /// <summary>
        /// Places the quad so its bottom edge passes through pos; for example, with pos at z=0,
        /// up=UnitZ and h=2, the top corners end at z=2 and the bottom corners at z=0.
        /// </summary>
        internal static void DrawBottomAnchor(ColorF color, Rectangle srcRect, TextureHandle th, Vector3f pos, float w, float h, Vector3f up, Vector3f right)
        {
            // compute quad verts
            verts[0] = (pos) - (right * (w / 2.0f));
            verts[1] = (pos) + (right * (w / 2.0f));
            verts[0] += up * h * 1f;
            verts[1] += up * h * 1f;
            // Each bottom corner starts as the matching top corner and is moved down by the full
            // height, which keeps the quad a parallelogram even if up and right are not
            // perpendicular.
            verts[2] = verts[1];
            verts[2] -= up * h;

            verts[3] = verts[0];
            verts[3] -= up * h;

            // setup texcoords
            float uStart = (float)srcRect.Left;
            float uEnd = (float)srcRect.Right;
            float vStart = (float)srcRect.Top;
            float vEnd = (float)srcRect.Bottom;

            texcoords[0].X = uStart;
            texcoords[0].Y = vStart;

            texcoords[1].X = uEnd;
            texcoords[1].Y = vStart;

            texcoords[2].X = uEnd;
            texcoords[2].Y = vEnd;

            texcoords[3].X = uStart;
            texcoords[3].Y = vEnd;

            colors[0] = color;
            colors[1] = color;
            colors[2] = color;
            colors[3] = color;

            Batcher.Instance.Draw(th.crc, verts, texcoords, colors);
        }

        /// <summary>
        /// Centres the quad on pos in both directions: with h=2 and up=UnitZ the top edge lies at
        /// z=+1 and the bottom edge at z=-1 relative to pos.
        /// </summary>
        internal static void Draw(ColorF color, Rectangle srcRect, TextureHandle th, Vector3f pos, float w, float h, Vector3f up, Vector3f right)
        {
            // compute quad verts
            verts[0] = (pos) - (right * (w / 2.0f));
            verts[1] = (pos) + (right * (w / 2.0f));

            // Raising by half the height and then dropping by the full height (below) leaves pos
            // halfway between the top and bottom edges.
            verts[0] += up * h * 0.5f;
            verts[1] += up * h * 0.5f;
            verts[2] = verts[1];
            verts[2] -= up * h;

            verts[3] = verts[0];
            verts[3] -= up * h;

            // setup texcoords
            float uStart = (float)srcRect.Left;
            float uEnd = (float)srcRect.Right;
            float vStart = (float)srcRect.Top;
            float vEnd = (float)srcRect.Bottom;

            texcoords[0].X = uStart;
            texcoords[0].Y = vStart;

            texcoords[1].X = uEnd;
            texcoords[1].Y = vStart;

            texcoords[2].X = uEnd;
            texcoords[2].Y = vEnd;

            texcoords[3].X = uStart;
            texcoords[3].Y = vEnd;

            colors[0] = color;
            colors[1] = color;
            colors[2] = color;
            colors[3] = color;

            Batcher.Instance.Draw(th.crc, verts, texcoords, colors);

        }
    }

    /// <summary>
    /// Particles are drawn as thin quads that stay upright along world Z and turn only
    /// horizontally, toward the camera's right vector.
    /// </summary>
    public class Sparkles : ParticleSystemBase
    {
        private static float pix = 0.020833334f;

        private TextureHandle mTexture;

        private bool mWaterMode = false;
        public bool WaterMode
        {
            get { return mWaterMode; }
            set { mWaterMode = value; }
        }

        private Rectangle mSourceRect = new Rectangle(0, 0, 1, 1);
        private float mLifetimeScale = 1f;

        public Sparkles(GameWorld world)
            : base(world, 10f, 300, 0.01f)
        {
            mTexture = TextureLoader.Instance.Load("resources/bitmaps/blank.png");

            WaterMode = true;
        }

        /// <summary>
        /// Each quad is size = pix*0.5 tall and is raised by half of that along Z. In water mode
        /// its width grows with GetInOutSq, for example sq=0.5 gives 2.5*pix; otherwise the width
        /// is pix.
        /// </summary>
        protected override void DoRender(ColorF col, Vector3f camRight)
        {
            float size = pix * 0.5f;
            Vector3f offset = Vector3f.UnitZ * (size * 0.5f);

            for (int i = 0; i < mClouds.Count; i++)
            {
                // Particles that have not spawned are skipped, so only live entries in mClouds are
                // drawn.
                if (mClouds[i].Spawned)
                {
                    Vector3f pos = mClouds[i].mPos;
                    float sq = mClouds[i].GetInOutSq();
                    float actualSize = WaterMode ? ((sq * (pix * 5f))) : pix;

                    SimpleBB.Draw(col, mSourceRect, mTexture, pos + offset, actualSize, size, Vector3f.UnitZ, camRight);
                }
            }
        }

        protected override ColorF GetColour()
        {
            // Water mode draws white sparkles; otherwise the colour comes from the palette entry
            // "terr_snow1".
            ColorF ret = WaterMode ? ColorF.White : World.ClutManager.GetColor("terr_snow1");

            return ret;
        }

        protected override Vector3f GenerateCloudPos(bool midfall)
        {
            // X and Y are drawn independently within ±radius, so spawn points fill a square around
            // the area centre rather than a disc.
            float x = (mCurrentBillboardCloudAreaCentre.X + World.RNG.RandomInRange(-mBillboardCloudAreaRadius, mBillboardCloudAreaRadius));
            float y = (mCurrentBillboardCloudAreaCentre.Y + World.RNG.RandomInRange(-mBillboardCloudAreaRadius, mBillboardCloudAreaRadius));
            float height = World.GetTerrainHeight(x, y);

            float useHeight = 0.0f;

            if (WaterMode)
            {
                useHeight = 0.0f;

                // In water mode a particle stays at height 0 only where the terrain is at or below
                // 0; over land it is set to -90 instead.
                if (height > 0f)
                {
                    useHeight = -90f;
                }
            }
            else
            {
                useHeight = height;
            }

            return new Vector3f(x, y, useHeight);
        }

        protected override float GetParticleLifetime()
        {
            // With mLifetimeScale at 1, water particles last 0.375 to 0.625 and snow particles
            // 0.825 to 1.375, because of the ±25% random factor.
            return (WaterMode ? 0.5f : 1.1f) * mLifetimeScale * World.RNG.RandomInRange(0.75f, 1.25f);
        }
    }

    public class SpiritChase
    {
        GameWorld World { get; set; }

        private GuideThing mGuide;
        internal GuideThing Guide { get { return mGuide; } set { mGuide = value; } }

        private Bonfire mBonfire;
        internal Bonfire Bonfire { get { return mBonfire; } set { mBonfire = value; } }

        private TextureHandle mTexture;
        private TextureHandle mTextureAnimals;
        private float mTimeUntilNextStart;

        public SpiritChase(GameWorld world)
        {
            if (mTexture.crc == 0)
            {
                mTexture = TextureLoader.Instance.Load("resources/bitmaps/tallspirit2.png");
                mTextureAnimals = TextureLoader.Instance.Load("resources/bitmaps/cave.png");
            }

            World = world;
        }

        /// <summary>
        /// Returns false without touching the timer when no guide is set. If the guide refuses to
        /// start, the countdown is pushed out to 50.
        /// </summary>
        public bool Start(Vector3f spawnPos)
        {
            if (Guide != null)
            {
                bool success = Guide.BeginGuiding(spawnPos);

                if (!success)
                {
                    mTimeUntilNextStart = 50f;
                }

                return success;
            } // if

            return false;
        }

        public void ResetStartTimer()
        {
            mTimeUntilNextStart = 5f;
        }

        public void Update(float timeDelta)
        {
            // The countdown keeps falling below zero; nothing here clamps it or acts on it.
            mTimeUntilNextStart -= timeDelta;
        }

        public void Render()
        {
        }

        /// <summary>
        /// Billboard that turns about world Z toward the camera: right is perpendicular to both the
        /// camera ray and UnitZ. The rayLen check skips drawing when the camera sits exactly at
        /// drawPos, where the cross product would be zero and could not be normalised.
        /// </summary>
        private void DrawSilhouette(float size, Rectangle srcRect, Vector3f drawPos, ColorF col)
        {
            Vector3f ray = World.TxRenderer.Camera.Position - drawPos;
            float rayLen = ray.Length;

            if (rayLen > 0f)
            {
                Vector3f right = ray.CrossProduct(Vector3f.UnitZ);
                right.Normalize();

                Vector3f up = Vector3f.UnitZ;
                up.Normalize();

                // Lifted by half its size because the centred Draw overload is used, so the
                // silhouette's base rests on drawPos.
                SimpleBB.Draw(col, srcRect, mTexture, drawPos + (up * (size * 0.5f)), size, up, right);
            }
        }

        internal void ReadWritePostCardData(WwBuffer postcardBuffer, bool write)
        {

        }

        internal bool IsDancing()
        {
            // Reports false when no guide is assigned, instead of dereferencing null.
            return (Guide != null) && Guide.IsDancing();
        }
    }
}
