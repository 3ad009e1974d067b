/*
 * Paints a full-screen backdrop of nine equal-width vertical stripes, each coloured with a random
 * colour name from the world's ClutManager. Update counts down and, once per interval, recolours
 * one randomly chosen stripe. Draw clears the colour buffer and fills the stripes from left to
 * right with the blank sprite.
 */
using System.Collections.Generic;
using System.Linq;
using Proteus.Game;
using Jalromex.Core;
using Jalromex.Maths;
using Jalromex.Animationery;
using Tao.OpenGl;
using MonoSource;
using Jalromex.Drawing;
using System.Drawing;
using SdlDotNet.Graphics;

namespace Proteus.World
{
    /// <summary>
    /// Used to render a minimalist background of vertical stripes. 
    /// Not to be confused with the dynamic wallpaper.
    /// For this, rows or columns of colour are randomly selected from a
    /// list.
    /// </summary>
    public class AbstractStripePainting
    {
        /// <summary>
        /// Each stripe's weight is also this interval, so all stripes are equally wide.
        /// </summary>
        const float mStripeInterval = 1;
        float mTimeTilNextStripe = mStripeInterval;

        /// <summary>
        /// A struct, so stripes are changed through the array element (mVerticalStripes[i]), which
        /// mutates it in place; copying a stripe to a local first would lose the change.
        /// </summary>
        struct Stripe
        {
            public float mTransitionProgress;
            public string mNewColourName;
            public string mOldColourName;
            public float mWeight;
            public Oscillator mOscillator;
            public Stripe(string colour, float weight, float phase)
            {
                mTransitionProgress = 0;
                mNewColourName = mOldColourName = colour;
                mWeight = weight;
                mOscillator = new Oscillator(0.025f, 1f, phase);
            }

            internal void ChangeColour(string newCol)
            {
                mNewColourName = mOldColourName = newCol;
            }

            internal float GetWeight()
            {
                return mWeight;
            }
        };

        Stripe[] mVerticalStripes;

        List<string> mTerrainColourNames;

        GameWorld mWorld;

        public AbstractStripePainting(GameWorld world)
        {
            mWorld = world;

            mTerrainColourNames = mWorld.ClutManager.GetAllColourNames("");
            
            mVerticalStripes = new Stripe[9] ;
            for (int i=0;i<9;++i)
            {
                mVerticalStripes[i] = new Stripe(PickColour(mTerrainColourNames), mStripeInterval, mWorld.RNG.RandomInRange (0,1));
            }
            
        }

        string PickColour(List<string> colourNames)
        {
			return mWorld.RNG.PickFromList <string>(colourNames, false);
        }

        public void Update(Vector3f worldPos, float time)
        {
            mTimeTilNextStripe -= time;
            // Adding 1 back instead of resetting keeps any overshoot, so long frames do not drift
            // the timing; only one stripe is replaced per call even if several intervals have
            // passed.
            if (mTimeTilNextStripe <= 0)
            {
                mTimeTilNextStripe += 1;
                ReplaceStripe(worldPos);
            }

            for (int i = 0; i < mVerticalStripes.Length; ++i)
            {
                mVerticalStripes[i].mOscillator.Update(time);
            }
        }

        private void ReplaceStripe(Vector3f worldPos)
        {
            // Any stripe may be picked, including one just recoloured, and the new colour may
            // equal the old one.
            int which = mWorld.RNG.Next (mVerticalStripes.Length);
            mVerticalStripes[which].ChangeColour(SampleTerrainColourAtPos(worldPos));
        }

        private string SampleTerrainColourAtPos(Vector3f worldPos)
        {
            return PickColour(mTerrainColourNames);
        }

        public void Draw()
        {
            Gl.glClear(Gl.GL_COLOR_BUFFER_BIT);


            float totalWeight = 0;
            for (int i = 0; i < mVerticalStripes.Length; ++i)
            {
                totalWeight += mVerticalStripes[i].GetWeight() ;
            }

            Rectangle stripe = new Rectangle(0,0,0,Video.Screen.Height);
            GLSprite mBlank = ProteusGame.ProteusInstance.BlankSprite;
            // scale turns weights into pixels: with 9 stripes of weight 1 on a 1024-wide screen,
            // each stripe is 113.78 wide.
            float scale = Video.Screen.Width / totalWeight;

			float pos = 0;
			for (int i = 0; i < mVerticalStripes.Length; ++i)
			{
                float width = mVerticalStripes[i].GetWeight() * scale;
                stripe.X = (int)pos;
                // X is truncated and the width gets one extra pixel, so truncation never leaves a
                // gap: stripe 1 starts at 113 and is 114 wide, overlapping its neighbour by a
                // pixel.
                stripe.Width = (int)width + 1;

                ColorF color = mWorld.ClutManager.GetColor(mVerticalStripes[i].mNewColourName);
                mBlank.Draw(mBlank.Surface.Rectangle, 
                    stripe, 
                    color.GetColor(), 
                    false, false, 0);


				pos += width ;
			}
        }
    }
}
