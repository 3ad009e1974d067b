/*
 * Draws a square terrain grid from a World using either a dynamically updated RenderPatch or a
 * RenderPatchVB, chosen from the OpenGL extension string. The constructor records extension
 * support, derives a power-of-two world size and builds one TriBlitter per map texture in a static
 * array. It then calls Initialise, which places the camera, hands the world to both patch types,
 * picks and creates the render method and sets up fixed-function lighting. Each frame, Update
 * refreshes the dynamic patch from the camera, and Render draws the active method and then flushes
 * the blitter and batcher. Switching or refreshing always destroys the old method before creating
 * the new one.
 */
using System;

using Tianxia.Drawing;
using Tianxia.Model;

using Jalromex.Core;
using Jalromex.Filing;
using Jalromex.Maths;
using Jalromex.Drawing;

using Tao.OpenGl;

namespace Tianxia.Drawing {
    public class TerrainRenderer {
        private Camera mCamera = new Camera();
        public Camera Camera {
             get { return mCamera; }
        }
        private World mWorld;
        private RenderPatch mOnePatch;
        private RenderPatchVB mVBPatch;
        private bool mSupportVBOs;
        private bool mSupportVertexArrays;
        private bool mOverrideVertexBufferSupport;
        private RenderMethod mRenderMethod;
        private int mPatchSize;
        private int mWorldSize;
        /// <summary>
        /// Static, so shared by every renderer; constructing another renderer replaces the array,
        /// and the static TriBlitter property reads whichever array was built last.
        /// </summary>
        private static TriBlitter[] mTriBlitters;

        /// <summary>
        /// The current method is destroyed first because DestroyRenderMethod switches on
        /// mRenderMethod and would release the wrong object once the value changed. From OnePatch
        /// it moves to VertexBuffer only when vertex arrays or buffer objects are reported and no
        /// override is set, otherwise it stays on OnePatch.
        /// </summary>
        public void CycleRenderMethod() {
            DestroyRenderMethod();
            switch (mRenderMethod) {
                default:
                    mRenderMethod = RenderMethod.OnePatch;
                    break;
                case RenderMethod.OnePatch:
                    if (mOverrideVertexBufferSupport || (!mSupportVertexArrays && !mSupportVBOs)) {
                        mRenderMethod = RenderMethod.OnePatch;
                    } else {
                        mRenderMethod = RenderMethod.VertexBuffer;
                    }
                    break;
                case RenderMethod.VertexBuffer:
                    mRenderMethod = RenderMethod.OnePatch;
                    break;
            }

            Console.WriteLine("Changed terrain renderer to " + mRenderMethod + ".");
            // Re-create render method.
            CreateRenderMethod();
        }

        /// <summary>
        /// Only the object for the current method is released; the vertex buffer patch gets
        /// Shutdown before its reference is dropped, while the one patch is simply dropped.
        /// </summary>
        private void DestroyRenderMethod() {
            switch (mRenderMethod) {
                default:
                    break;
                case RenderMethod.OnePatch:
                    mOnePatch = null;
                    break;
                case RenderMethod.VertexBuffer:
                    if (mVBPatch != null)
                        mVBPatch.Shutdown();
                    mVBPatch = null;
                    break;
            }
        }

        /// <summary>
        /// Rebuilds the same render method without changing which one is active.
        /// </summary>
        public void OnDisplayRefresh() {
            DestroyRenderMethod();
            CreateRenderMethod();
        }

        public TerrainRenderer(World world, int patchSize, TextureHandle[] mapTex) {
            this.mWorld = world;

            // Query OpenGL for available extensions.
            string glExtensions = Gl.glGetString(Gl.GL_EXTENSIONS);
            // If the string is null, both support flags keep their default false, and Initialise
            // falls back to OnePatch.
            if (glExtensions != null) {
                mSupportVertexArrays = glExtensions.Contains("GL_EXT_vertex_array");
                mSupportVBOs = glExtensions.Contains("GL_ARB_vertex_buffer_object");
            }

            mPatchSize = patchSize;
            // The larger dimension minus one sets the span, so a 200 by 150 world gives 199 before
            // Utils.NextLargestPowerOfTwo; Update and Render use the result as the size of the
            // region drawn from 0,0.
            mWorldSize = Math.Max(mWorld.Width, mWorld.Height) - 1;   // Always square.
            mWorldSize = (int) Utils.NextLargestPowerOfTwo((uint)mWorldSize);

            // One blitter per map texture, indexed the same way as mapTex; CurrentTextureIndex
            // must stay within this length.
            mTriBlitters = new TriBlitter[mapTex.Length];
            for (int i = 0; i < mapTex.Length; i++) {
                SetTriBlitter(i, mapTex[i]);
            }

            Initialise();
        }

        /// <summary>
        /// Requires mTriBlitters to exist already with i in range; nearest filtering is set for
        /// minification and magnification, and normals are enabled so lighting applies.
        /// </summary>
        public static void SetTriBlitter(int i, TextureHandle th) {
            TriBlitter temp = new TriBlitter(th, 4096, true, true);
            temp.GlMinFilter = Gl.GL_NEAREST;
            temp.GlMagFilter = Gl.GL_NEAREST;

            temp.UseNormals = true;
            temp.InitNormalBuffer();

            mTriBlitters[i] = temp;
        }

        /// <summary>
        /// Returns the blitter at CurrentTextureIndex, which starts at 0.
        /// </summary>
        public static TriBlitter TriBlitter {
            get { return mTriBlitters[CurrentTextureIndex]; }
        }

        public static int CurrentTextureIndex {
            get { return (mCurrentTextureIndex); }
            set { mCurrentTextureIndex = value; }
        }
        static int mCurrentTextureIndex = 0;

        public void Initialise() {
            Vector2f.UnitTests();

            // Centre on the map in X, raised in Z.
            mCamera.Position = new Vector3f(mWorldSize / 2, 0f, 10f);
            mCamera.FOV = 80.0f;

            // Data is a static member on both patch types, so it is assigned here before
            // CreateRenderMethod builds either one.
            RenderPatch.Data = mWorld;
            RenderPatchVB.Data = mWorld;

            if (mSupportVBOs && !mOverrideVertexBufferSupport) {
                Console.WriteLine("Support for vertex buffers detected. Switching to vertex buffer terrain renderer.");
                mRenderMethod = RenderMethod.VertexBuffer;
            } else {
                Console.WriteLine("No support for vertex buffers detected. Switching to dynamic patch terrain renderer.");
                mRenderMethod = RenderMethod.OnePatch;
            }

            CreateRenderMethod();

            GLSurface.Mode2D = true;
            Gl.glEnable(Gl.GL_LIGHTING);
            Gl.glEnable(Gl.GL_COLOR_MATERIAL);
            // A fourth component of zero makes LIGHT0 directional, shining along this vector
            // rather than from a point.
            float[] lightDir = { 0.2f, 0.2f, -0.7f, 0f };
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_POSITION, lightDir);
            Gl.glEnable(Gl.GL_LIGHT0);

            // Set up lighting.
            float[] white = { 1f, 1f, 1f, 1f };
            float[] darkGrey = { 0.1f, 0.1f, 0.1f, 1f };
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_AMBIENT, darkGrey);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_DIFFUSE, white);
            Gl.glLightfv(Gl.GL_LIGHT0, Gl.GL_SPECULAR, white);
        }

        private void CreateRenderMethod() {
            switch (mRenderMethod) {
                case RenderMethod.OnePatch:
                    mOnePatch = new RenderPatch(null);
                    break;
                case RenderMethod.VertexBuffer:
                    mVBPatch = new RenderPatchVB();
                    mVBPatch.Init(mWorldSize);
                    break;
            }
        }

        public enum RenderMethod {
            OnePatch,
            VertexBuffer
        }

        /// <summary>
        /// Only the one patch path does per-frame work here, refining against the camera's X and Y;
        /// the vertex buffer path does nothing.
        /// </summary>
        public void Update(float time) {
            switch (mRenderMethod) {
                case RenderMethod.OnePatch:
                    mOnePatch.Update(new Vector2f(mCamera.Position.X, mCamera.Position.Y), 0, 0, mWorldSize);
                    break;
                case RenderMethod.VertexBuffer:
                    break;
            }
        }

        public void Render(bool applyProjection, ColorF color, float farDist) {
            // The colour goes to a static RenderPatch field for the one patch path and to
            // glColor4f for the vertex buffer path.
            RenderPatch.mCOLOR = color;

            if (applyProjection)
                CameraStartRender(farDist);

            Gl.glEnable(Gl.GL_DEPTH_TEST);

            // Unbinds any texture first; the vertex buffer path then binds the current blitter's
            // texture, whose sprite must be a GLSurface for the cast to succeed.
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);

            switch (mRenderMethod) {
                case RenderMethod.OnePatch:
                    mOnePatch.Render(0, 0, mWorldSize);
                    break;
                case RenderMethod.VertexBuffer:
                    Gl.glEnable(Gl.GL_DEPTH_TEST);
                    Gl.glBindTexture(Gl.GL_TEXTURE_2D, ((GLSurface)TerrainRenderer.TriBlitter.Sprite).TextureId);
                    Gl.glColor4f(color.R, color.G, color.B, color.A);
                    mVBPatch.Draw();
                    break;
            }

            // After either path, pending blitter work is flushed and then the batcher is flushed.
            TriBlitter.Flush();
            Batcher.Instance.Flush();
        }

        public void CameraStartRender(float farDist) {
            mCamera.ApplyProjection(farDist);
        }

        /// <summary>
        /// The tolerance is kept within 1 to 150, so 148 plus 5 ends at 150.
        /// </summary>
        public void AdjustLODTolerance(float adjustment) {
            RenderPatch.LODTolerance += adjustment;
            Utils.Clamp(ref RenderPatch.LODTolerance, 1f, 150f);
        }
    }
}
