/*
 * Places a statue built from one of three bodies and one of seven heads, which index rows of a
 * shared texture atlas. The constructor picks the body and head at random, and SetVariant picks
 * them from a number. DrawStatue draws the body from three front-facing columns plus a spine
 * strip, then draws a square head placed at 65% of the statue's height.
 */
using System.Drawing;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.Filing;
using MonoSource;

namespace Proteus.World
{
    internal class SpiritStatue : SlottedStructure
    {
        public const int NUM_HEADS = 7;
        public const int NUM_BODIES = 3;

        private Vector3f mHeadPos;
        private int mBody;
        private int mHead;

        public SpiritStatue( string typename, Vector3f pos, GameWorld world )
            : base( typename, pos, world )
        {
            // World.RNG is cast to MonoRandom to pick the body and head indices, and the height is
            // fixed at 0.75.
            InitStatue(((MonoRandom)World.RNG).Next(NUM_BODIES), ((MonoRandom)World.RNG).Next(NUM_HEADS), 0.75f);
        }

        public override void Draw()
        {
            base.Draw();
            DrawStatue();
        }

        private void InitStatue( int body, int head, float height )
        {
            InitBasis(height * 0.5f, height,
                MakeUniformWobble(0.2f),
                height * 0.15f);

            // The head anchor depends on mBasePos, mUp and mHeight, so it is recomputed whenever
            // the basis is rebuilt.
            mHeadPos = mBasePos + mUp * mHeight * 0.65f;

            mBody = body;
            mHead = head;
        }

        private void DrawStatue()
        {
            // The wall colour is looked up from the palette on every draw, so palette changes show
            // up at once.
            mWallColor = World.ClutManager.GetColor(InitData.ColorName);

            float sixteenth = mWidth / 16f;

            // Body rows are 32 pixels tall, so body 2 reads from y=64. The three front columns at
            // x=0, 16 and 32 are offset by +1/16, 0 and -1/16 of the width, and x=48 holds the
            // spine strip.
            Rectangle srcRect = new Rectangle(0, (32 * mBody), 16, 32);
            DrawFrontFacingPart(mBasePos, sixteenth, mWidth, mHeight, srcRect);
            srcRect.X = 16;
            DrawFrontFacingPart(mBasePos, 0f, mWidth, mHeight, srcRect);
            srcRect.X += 16;
            DrawFrontFacingPart(mBasePos, -sixteenth, mWidth, mHeight, srcRect);
            srcRect.X += 16;
            DrawSpinePiece(mBasePos, mWidth, mHeight, srcRect);

            // Head tiles are 16x16 in rows at column x=80, so head 3 reads from y=48; the spine
            // tile is one column to the left, at x=64.
            srcRect = new Rectangle(80, 16 * mHead, 16, 16);
            DrawFrontFacingPart(mHeadPos, 0f, mWidth, mWidth, srcRect);
            srcRect.X -= 16;
            DrawSpinePiece(mHeadPos, mWidth, mWidth, srcRect);
        }

        internal void SetVariant( int var )
        {
            int head = var % NUM_HEADS;
            // Head 0 always gets body 2; any other head gets var%2. For example, var=9 gives head
            // 2 and body 1, and var=14 gives head 0 and body 2.
            int body = ((head == 0) ? 2 : ( var % 2 ) );
            // Passing mHeight keeps the current height while the basis and head position are
            // rebuilt.
            InitStatue(body, head, mHeight);
        }

    }
}
