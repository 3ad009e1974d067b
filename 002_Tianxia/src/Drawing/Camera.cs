/*
 * Holds a perspective camera as a position plus either yaw and pitch angles or an explicit look-at
 * target, and loads it into fixed-function OpenGL. Setting Target switches to look-at mode, and
 * setting Yaw or Pitch switches back to angle mode. In angle mode, ApplyProjection first
 * recomputes the target as the position plus the unit forward vector. SetUpProjectionNearAndFar
 * then loads the projection matrix from the field of view and aspect ratio, and the modelview
 * matrix from position, target and a Z-up vector. Near and far distances are static, so every
 * camera shares them.
 */
#region using

using System;
using Tao.OpenGl;

using SdlDotNet.Graphics;

using Jalromex.Maths;
using Jalromex.Core;

#endregion

namespace Tianxia.Drawing
{

    public class Camera
    {
        /// <summary>
        /// Pitch is kept within ±88 degrees so the forward vector never lines up with the Z up
        /// vector given to gluLookAt, where the view would be undefined.
        /// </summary>
        private static float minPitch = -88f * Utils.CDeg2Rad;
        private static float maxPitch = 88f * Utils.CDeg2Rad;

        public static float mNearDist = 0.05f;
        public static float mFarDist = 40.0f;

        bool mLookAtMode = false;

        public Vector3f Position
        {
            get { return mPosition; }
            set { mPosition = value; }
        }
        Vector3f mPosition;

        public Vector3f Target
        {
            get { return mTarget; }
            set { mLookAtMode = true; mTarget = value; }
        }
        Vector3f mTarget;

        float mFOV = 100.0f;
        public float FOV
        {
            get { return mFOV; }
            set { mFOV = value; }
        }

        public float Yaw
        {
            get { return mYaw; }
            set {
                mLookAtMode = false;

                mYaw = value; 
                
                // Wraps by only one turn, so -0.5 becomes about 5.78, but a value below -2π stays
                // negative.
                if (mYaw < 0) 
                    mYaw += 2 * Utils.CPiF; 

                if (mYaw > 2 * Utils.CPiF) 
                    mYaw -= 2 * Utils.CPiF;
            }
        }
        float mYaw;

        public float Pitch
        {
            get { return mPitch; }
            set {
                mLookAtMode = false;
                mPitch = value;
                
                if (mPitch < minPitch)
                    mPitch = minPitch;

                if (mPitch > maxPitch)
                    mPitch = maxPitch;
            }
        }
        float mPitch;


        public void MoveRelativeToView(Vector3f move)
        {
            Vector3f forward = Forward();
            Vector3f right = Right();

            // X moves along the horizontal right vector. Y moves along forward, which includes
            // pitch, so moving forward while looking down also descends. Z is added straight onto
            // world height.
            mPosition += (move.X * right);
            mPosition += (move.Y * forward);
            mPosition.Z += move.Z;
        }

        private Vector3f Right()
        {
            // Right stays horizontal; yaw 0 gives (1,0,0).
            Vector3f right = new Vector3f(
                (float)Math.Cos(mYaw),
                (float)Math.Sin(mYaw),
                0);

            return right;
        }

        private Vector3f Forward()
        {
            // At yaw 0, forward is (0,1,0), at right angles to Right. The horizontal part is
            // scaled by cos(pitch) and Z is set to sin(pitch), which keeps it unit length: pitch
            // 30° gives a horizontal length of 0.866 and Z 0.5.
            Vector3f forward = new Vector3f(
                    -(float)Math.Sin(mYaw),
                    (float)Math.Cos(mYaw),
                    0);

            forward *= (float)Math.Cos(mPitch);

            forward.Z = (float)Math.Sin(mPitch);

            return forward;
        }

        public void ApplyProjection(float farDist)
        {
            if (!mLookAtMode)
            {
                mTarget = mPosition + Forward();
            }

            // mFarDist is static, so this value carries over to every Camera and to later
            // parameterless calls.
            mFarDist = farDist;
            SetUpProjectionNearAndFar();
        }

        public void SetUpProjectionNearAndFar()
        {
            SetUpProjectionNearAndFar(mNearDist, mFarDist);
        }

        public void SetUpProjectionNearAndFar(float nearDist, float farDist)
        {
            // Camera first
            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();

            Glu.gluPerspective(
                mFOV,
                CalcAspectRatio(),
                nearDist,
                farDist);

            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();

            Vector3f pos = mPosition;
            Vector3f target = mTarget;
            Vector3f up = Vector3f.UnitZ;

            Glu.gluLookAt(
                pos.X, pos.Y, pos.Z,
                target.X, target.Y, target.Z,
                up.X, up.Y, up.Z);
        }

        public static double CalcAspectRatio()
        {
            // Width over height, scaled by 0.8; an 800x600 screen gives 1.333 * 0.8 = 1.067.
            return Video.Screen.Width / (double)Video.Screen.Height * 0.8;
        }

        public Vector3f GetDir()
        {
            // In angle mode, Target is only current after ApplyProjection has run, so the
            // direction can lag the latest Yaw or Pitch.
            Vector3f dir = Target - Position;
            dir.Normalize();
            return dir;
        }
    }
}
