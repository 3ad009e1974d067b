/*
 * Draws a flat horizon ground plane around the camera before the rest of the scene. Horizon.Render
 * draws its SurroundingPlane and then clears the depth buffer, so later geometry always draws over
 * the plane. SurroundingPlane rebuilds a strip of quads each frame along the camera's horizontal
 * view direction. Near the draw distance the far edge rises towards camera height.
 */
using System;
using System.Linq;
using System.Drawing;
using Jalromex.Core;
using Jalromex.Maths;
using Jalromex.Animationery;
using Tianxia.Drawing;
using Proteus.Game;
using Tao.OpenGl;

namespace Proteus.World
{
    // plain horizon plane, as simple as possible
    public class Horizon
    {
        /// <summary>
        /// Built with inner radius 0, so the strip starts at the camera's position.
        /// </summary>
        SurroundingPlane mWaterPlane;
        Vector3f mCentre;

        public Horizon(int halfWorldSize, Color col)
        {
            mCentre = new Vector3f(halfWorldSize, halfWorldSize, 0);

            mWaterPlane = new SurroundingPlane(0, false);
        }

        public void Render(Camera camera, ColorF col)
        {
            mWaterPlane.Render(camera, 1.0f, 0, col);
            // Clearing depth here means the plane only fills the background and never hides world
            // geometry.
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);
        }
    }

    /// <summary>
    /// Holds a fixed vertex buffer of slices * 4 corners, one quad per slice, refilled on every
    /// Render.
    /// </summary>
    class SurroundingPlane
    {
        //Vertices
        const int slices = 35;// 20 produces big slices at distance

        float mInnerRad;
        bool mFollowCameraUpward;
        bool mHasFarFlap = true;
        Vector3f[] vert = new Vector3f[slices * 4];

        public SurroundingPlane(float innerRad, bool followCamUp)
        {
            mFollowCameraUpward = followCamUp;
            mInnerRad = innerRad;
        }

        public void Render(Camera camera, float innerRadScale, float z, ColorF color)
        {
            var camPos = camera.Position;
            var camDir = camera.Target - camera.Position;

            // Only the horizontal part of the view direction is used, so the strip stays flat
            // however the camera pitches.
            var depthAxis = camDir.XY.XYZ;
            depthAxis.Normalize();
            var sideAxis = new Vector3f(-depthAxis.Y, depthAxis.X, 0);

            float innerRad = mInnerRad;
            innerRad *= innerRadScale;

            float farDist = Camera.mFarDist;
            float halfVertFOV = (float)Math.Tan(Utils.DegToRad(camera.FOV) * 0.5f);
            // The strip's half-width equals the height of the view frustum at the far distance
            // times the aspect ratio; farSide and farTop are the same value, so each quad is a
            // rectangle.
            float farTop = farDist * halfVertFOV * (float)Camera.CalcAspectRatio();
            float farSide = farTop;
            float stride = (farDist - innerRad) / (float)slices;

            // The camera height is taken 0.2 below the eye and never below 0.
            float camZ = Math.Max(camera.Position.Z - 0.2f, 0);

            // the idea here is to try and minimize the swim in the distance when the camera changes angle.
            z = (float)Math.Max(camZ - 10, z);
            Vector3f v0 = new Vector3f(0, 0, z);
            Vector3f v2 = v0;

            float farFlapStart = 9999999f; //This parameter allows us to change the horizon level with nice, smooth transitions.
            float farFlapEnd = 9999999f;

            if (mHasFarFlap)
            {
                //Prevents flickery polys in corner cases.
                float drawDist = ProteusGame.ProteusInstance.Settings.GetDrawDist();
                farFlapEnd = drawDist - stride * 0.5f;
                // Rising starts 3.5 strides before the draw distance and ends half a stride before
                // it. For example, with a draw distance of 100 and a stride of 10, height ramps
                // between 65 and 95.
                farFlapStart = drawDist - stride * 3.5f;
            }

            for (int i = 0; i < slices; ++i)
            {
                float inner = innerRad + i * stride;
                float outer = innerRad + (i + 1) * stride;

                // Each corner gets a height set by its own distance, so a quad inside the ramp
                // slopes from its inner edge to its outer edge.
                v0.Z = Utils.Lerp(inner, farFlapStart, farFlapEnd, z, camZ, true);
                v2.Z = Utils.Lerp(outer, farFlapStart, farFlapEnd, z, camZ, true);

                vert[4 * i] = -sideAxis * farSide + depthAxis * inner + v0;
                vert[4 * i + 1] = -sideAxis * farTop + depthAxis * outer + v2;
                vert[4 * i + 2] = sideAxis * farTop + depthAxis * outer + v2;
                vert[4 * i + 3] = sideAxis * farSide + depthAxis * inner + v0;
            }
            Gl.glEnable(Gl.GL_DEPTH_TEST);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
            Gl.glBegin(Gl.GL_QUADS);

            Gl.glColor4f(color.R, color.G, color.B, color.A);
            for (int i = 0, len = vert.Length; i < len; ++i)
            {
                // Corners are stored relative to the camera in XY and moved to world space here; Z
                // is already absolute.
                Gl.glVertex3f(camPos.X + vert[i].X, camPos.Y + vert[i].Y, vert[i].Z);
            }

            Gl.glEnd();
        }
    }
}
