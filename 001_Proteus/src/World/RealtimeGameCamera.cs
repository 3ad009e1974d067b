/*
 * Drives the renderer's camera from the player object, placing it at the player's eye level and
 * aiming it along the player's facing and head tilt. Each Update advances three oscillators for
 * view sway, adds optional random jitter and the speed-scaled sway, then sets the camera target
 * and position. Only first-person style is listed, so DrawPlayer returns false. MaintainHAG and
 * TetherToPoint provide ground-following and distance clamping for camera positions.
 */
using System;

using Jalromex.Core;
using Jalromex.Maths;
using Tianxia.Drawing;

namespace Proteus.World
{
    public class RealtimeGameCamera
    {
        enum CameraStyle
        {
            OverShoulder,
            FirstPerson,
        }

        public Vector3f Position { get { return mTxCamera.Position; } }
        /// <summary>
        /// Unit vector from camera to target; a zero-length vector is returned unchanged, which
        /// avoids dividing by zero.
        /// </summary>
        public Vector3f FacingDir {
            get {
                Vector3f v = mTxCamera.Target - mTxCamera.Position;
                float l = v.Length;
                if (l > 0)
                    v /= l;
                return v;
            }
        }

        public static bool mCameraSwayOn = true;
        private Oscillator mCamWobbleX;
        private Oscillator mCamWobbleY;
        private Oscillator mCamWobbleZ;

        Camera mTxCamera;
        PlayerObject mPlayer;

        /// <summary>
        /// Smoothed height above ground, carried from call to call by MaintainHAG.
        /// </summary>
        private float mHAG = 0.75f;

        CameraStyle[] mAvailableCamStyles = {
            CameraStyle.FirstPerson,
        };
        int mCamStyleIdx = 0;

        public RealtimeGameCamera(PlayerObject player, Camera cam)
        {
            mPlayer = player;
            mTxCamera = cam;

            mTxCamera.FOV = 80f;

            mCamWobbleX = new Oscillator(0.005f, 3.7f, 0.4f);
            mCamWobbleY = new Oscillator(0.005f, 4.7f, 0.7f);
            mCamWobbleZ = new Oscillator(0.005f, 6.7f, 0.2f);
        }

        float mJitterAmount = 0;
        public float JitterAmount { get { return mJitterAmount; } set { mJitterAmount = value; } }

        private void ApplyCameraWobble(ref Vector3f pos)
        {
            float speed = mPlayer.VelXY.Length;
            // Sway scales with horizontal speed: 1 when standing still, rising to 3 at speed 2 and
            // above. For example, speed 1 and size scale 1 give 2 * 1.1 = 2.2.
            float mix = Utils.Lerp(speed, 0, 2, 1, 3, true);
            mix *= mPlayer.CurrentSizeScale + 0.1f;
            pos += GetCameraWobble() * mix;
        }

        public Vector3f GetCameraWobble()
        {
            Vector3f wobble = new Vector3f(mCamWobbleX.GetValue(0), mCamWobbleY.GetValue(0), mCamWobbleZ.GetValue(0));
            wobble *= mPlayer.CameraWobbleScale;
            return wobble;
        }

        public void Update(float time)
        {
            mCamWobbleX.Update(time);
            mCamWobbleY.Update(time);
            mCamWobbleZ.Update(time);

            // Overwritten below in the first-person branch; other styles reach the exception
            // before using it.
            mTxCamera.Target = mPlayer.Position;

            Vector3f camPos;
            CameraStyle camStyle = mAvailableCamStyles[mCamStyleIdx];

            if (camStyle == CameraStyle.FirstPerson)
            {
                camPos = mPlayer.Position + Vector3f.UnitZ * mPlayer.EyeLevel;

                if (mJitterAmount > 0)
                {
                    // A fresh random offset in each axis every frame, within plus or minus
                    // JitterAmount.
                    camPos += new Vector3f(mPlayer.World.RNG.RandomInRange(-mJitterAmount, mJitterAmount),
                        mPlayer.World.RNG.RandomInRange(-mJitterAmount, mJitterAmount),
                        mPlayer.World.RNG.RandomInRange(-mJitterAmount, mJitterAmount));
                }

                if (mCameraSwayOn)
                {
                    ApplyCameraWobble(ref camPos);
                }

                Vector3f dir = new Vector3f(Utils.DegToRad(mPlayer.FacingAngle));
                // Pitch comes from the arctangent of the head tilt and is added to the facing
                // vector as a Z component.
                dir.Z = (float)Math.Atan(mPlayer.HeadTiltAngle);
                mTxCamera.Target = camPos + dir;
            }
            else
            {
                // Reached only if a style other than FirstPerson is added to mAvailableCamStyles.
                throw new Exception("Bad camera mode");
            }

            mTxCamera.Position = camPos;
        }

        private Vector3f MaintainHAG(Vector3f newCamPos, float targetHeightAboveGround, float lowTargetHeightAboveGround, float hagMix)
        {
            float groundHeight = mPlayer.World.GetTerrainHeight(newCamPos.X, newCamPos.Y);
            
            MapTile camTile = mPlayer.World.GetTile(newCamPos);
            MapTile playerTile = mPlayer.World.GetTile(mPlayer.Position);
            if (camTile != null && playerTile != null)
            {
                // Keep the camera low if either the camera or player is in the forest, knowing that we're never likely to be in the height offset area.
                if (camTile.Veg == VegetationType.Forest || playerTile.Veg == VegetationType.Forest)
                {
                    // Forest on either tile wins over the requested height.
                    targetHeightAboveGround = lowTargetHeightAboveGround;
                }
            }

            // Exponential smoothing: with hagMix 0.1, a stored 0.75 and a target of 1.75, the new
            // height is 0.9 * 0.75 + 0.1 * 1.75 = 0.85.
            mHAG = (1 - hagMix) * mHAG + hagMix * targetHeightAboveGround;


            newCamPos.Z = groundHeight + mHAG;
           
            return newCamPos;
        }

        /// <summary>
        /// Keeps loosePoint between the minimum and maximum distance from tetherPoint along the
        /// same direction. With flatten set, Z is dropped before measuring, so the returned point
        /// takes tetherPoint's height.
        /// </summary>
        private static Vector3f TetherToPoint(Vector3f tetherPoint, float tetherLengthMin, float tetherLengthMax, Vector3f loosePoint, bool flatten)
        {
            Vector3f tether = loosePoint - tetherPoint;
            if (flatten)
                tether.Z = 0;

            float dist = tether.Length;
            if (dist > tetherLengthMax)
            {
                tether.Normalize();
                tether *= tetherLengthMax;
                loosePoint = tetherPoint + tether;
                return loosePoint;
            }
            if (dist < tetherLengthMin)
            {
                tether.Normalize();
                tether *= tetherLengthMin;
                loosePoint = tetherPoint + tether;
                return loosePoint;
            }
            return loosePoint;
        }

        internal bool DrawPlayer()
        {
            // The player body is drawn only in styles other than first person.
            return mAvailableCamStyles[mCamStyleIdx] != CameraStyle.FirstPerson;
        }

        internal float FOV { get { return mTxCamera.FOV; } set { mTxCamera.FOV = value; } }
    }
}
