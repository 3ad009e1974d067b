/*
 * Places one animated foot of a critter and draws it as a billboard. Update works out where the
 * foot would rest from the owner's position and facing, then moves the current foot position
 * toward that point by the chosen Mode, and finally keeps it from sinking below the terrain. Init
 * sets the starting position and the vertical draw offset that Draw relies on, so it runs before
 * the first Draw.
 */
using System.Linq;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Animationery;

namespace Proteus.World
{
    public class Foot
    {
        public enum Mode
        {
            Fixed,
            Adjust,
            Walk,
            /// <summary>
            /// Adjust glides halfway to rest each update. Walk stays put until past mMaxOffset,
            /// then strides past rest. Fixed snaps to rest.
            /// </summary>
            Jump // Stays same distance away from centre, jumping to target
        }

        Critter mOwner;

        Animation mAnim;
        Vector3f mNeutralOffset;
        Vector3f mCurrentPos;
        /// <summary>
        /// Furthest the foot may stray from its resting point before Walk takes a step or Jump
        /// pulls it along.
        /// </summary>
        float mMaxOffset;

        Vector3f mDrawOffset;

        public int CurrentFrame { set { mAnim.CurrentFrame = value; } }

        public Foot(Critter owner, Vector3f neutralOffset, AnimInitData aid, float maxOffset)
        {
            this.mOwner = owner;
            this.mNeutralOffset = neutralOffset;
            this.mAnim = Animation.FromInitData(aid);
            this.mMaxOffset = maxOffset;
        }

        public void Init(Vector3f aheadVec, Vector3f rightVec)
        {
            mCurrentPos = GetGlobalNeutralPos(aheadVec, rightVec);
            SitOnTerrain();

            float height = 8.0f; // 8 pixels off ground
            // Converts 8 pixels to world units through PixelsPerTile and the owner's billboard
            // resolution factor, and lowers the sprite by that much.
            mDrawOffset = new Vector3f(0.0f, 0.0f, -(height / GameWorld.PixelsPerTile / mOwner.BillboardResFactor));
        }

        public void Update(Mode mode, Vector3f aheadVec, Vector3f rightVec, float timeDelta)
        {
            Vector3f neutral = GetGlobalNeutralPos(aheadVec, rightVec);

            if (mode == Mode.Adjust)
            {
                // With maxDist 0 the foot moves on every update unless it is exactly at rest,
                // covering half the remaining gap each time.
                mCurrentPos = StepPointTo(mCurrentPos, neutral, 0.0f, 0.5f);
            }
            else if (mode == Mode.Walk)
            {
                // With stepAmount 1.5 a stride overshoots: a foot 0.2 behind rest ends 0.1 ahead,
                // so the next step begins from in front.
                mCurrentPos = StepPointTo(mCurrentPos, neutral, mMaxOffset, 1.5f);
            }
            else if (mode == Mode.Jump)
            {
                mCurrentPos = TetherPointTo(mCurrentPos, neutral, mMaxOffset);
            }
            else if (mode == Mode.Fixed)
            {
                mCurrentPos = neutral;
            }

            SitOnTerrain();
        }

        private Vector3f StepPointTo(Vector3f currentPos, Vector3f globalNeutralPos, float maxDist, float stepAmount)
        {
            Vector3f vec = globalNeutralPos - currentPos;
            float dist = vec.Length;
            if (dist > maxDist)
            {
                return currentPos + vec * stepAmount;
            }
            else
            {
                return currentPos;
            }
        }

        private Vector3f TetherPointTo(Vector3f currentPos, Vector3f targetPos, float maxDist)
        {
            Vector3f vec = targetPos - currentPos;
            float dist = vec.Length;
            if (dist > maxDist)
            {
                // Pulls the foot onto the line toward the target so that it ends exactly maxDist
                // away. For example, a target 1 unit away with maxDist 0.25 leaves the foot 0.25
                // short of it.
                return targetPos - (vec * (maxDist / dist));
            }
            return currentPos;
        }

        private Vector3f GetGlobalNeutralPos(Vector3f aheadVec, Vector3f rightVec)
        {
            Vector3f pos = mOwner.Position;
            // The X offset runs along the owner's right vector and Y along its ahead vector, while
            // Z is added in world up, whatever the facing.
            pos += rightVec * mNeutralOffset.X;
            pos += aheadVec * mNeutralOffset.Y;
            pos.Z += mNeutralOffset.Z;
            return pos;
        }

        private void SitOnTerrain()
        {
            float height = mOwner.World.GetTerrainHeight(mCurrentPos.X, mCurrentPos.Y);

            // Only raises the foot: a foot above the ground keeps its height.
            if (mCurrentPos.Z < height)
            {
                mCurrentPos.Z = height;
            }
        }

        public void Draw(Vector3f camDir, float toCameraDist, ColorF col)
        {
            // Moves the sprite 0.03 along camDir so the foot is not hidden by the owner's
            // billboard at the same depth.
            mOwner.DrawBillboard(mCurrentPos + mDrawOffset + camDir * 0.03f, col, mAnim, WorldObject.BillboardZMode.Vertical, false, camDir, toCameraDist);
        }
    }
}
