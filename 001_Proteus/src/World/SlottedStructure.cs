/*
 * Base for buildings drawn from flat quads cut from a shared "memorials" texture. Subclasses call
 * the four-argument InitBasis to set the size, a tilted up vector and a lift along it. The private
 * InitBasis then derives forward and right from FacingAngle, and it reruns whenever FacingAngle is
 * set. Until the first four-argument call, mUp is the zero vector, so the right vector is zero
 * too.
 */
using System;
using Jalromex.World;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using System.Drawing;
using Tao.Sdl;
using MonoSource;
using Tao.OpenGl;
using Jalromex.Drawing;
using Proteus.Game;

namespace Proteus.World
{
    class SlottedStructure : Building
    {
        protected const int grid = 16;
        protected static Animation mTowerWall;

        protected float mWidth;
        protected float mHeight;
        protected float mUpOffset;
        protected Vector3f mBasePos;

        protected Vector3f mForward;
        protected Vector3f mRight;
        protected Vector3f mUp;

        protected ColorF mWallColor;

        static SlottedStructure()
        {
            // Loaded once for all instances and built with a size of grid by 32.
            mTowerWall = Animation.FromInitData(new AnimInitData(
                "memorials", new Size(grid, 32), 0, 0, 2, true));
        }

        public SlottedStructure(string typename, Vector3f pos, GameWorld world)
            :base(typename, pos, world)
        {
            
        }

        protected Vector3f MakeUniformWobble(float range)
        {
            return World.RNG.RandomVec3fDir() * (range * World.RNG.RandomFloat());
        }

        protected Vector3f MakeFrontBackWobble(float range)
        {
            return new Vector3f(Utils.DegToRad(this.FacingAngle)) * (range * World.RNG.RandomFloat());
        }



        public override float FacingAngle
        {
            set
            {
                base.FacingAngle = value;
                InitBasis();
            }
        }

        protected void InitBasis(float width, float height, Vector3f wobble, float upOffset)
        {

            mWidth = width;
            mHeight = height;
            mUpOffset = upOffset;

            mUp = Vector3f.UnitZ + wobble;
            mUp.Normalize();

            InitBasis();
        }

        private void InitBasis()
        {
            mForward = new Vector3f(Utils.DegToRad(FacingAngle));
            // Right comes from up and forward, then forward is rebuilt from right and up, so all
            // three are perpendicular even when up is tilted by a wobble.
            mRight = mUp.CrossProduct(mForward);
            mForward = mRight.CrossProduct(mUp);

            // The base position is lifted along the tilted up vector, not straight up.
            mBasePos = Position + mUp * mUpOffset;
        }





        /// <summary>
        /// Front parts are pushed forward by halfThickness and spanned by up and right, while spine
        /// pieces use up and forward, so they lie edge-on to the front.
        /// </summary>
        protected void DrawFrontFacingPart(Vector3f pos, float halfThickness, float width, float height, Rectangle srcRect)
        {
            SimpleBB.Draw(mWallColor, srcRect, mTowerWall.TextureHandle, pos + mForward * halfThickness, width, height, mUp, mRight);
        }

        protected void DrawSpinePiece(Vector3f pos, float width, float height, Rectangle srcRect)
        {
            SimpleBB.Draw(mWallColor, srcRect, mTowerWall.TextureHandle, pos, width, height, mUp, mForward);
        }




    }
}
