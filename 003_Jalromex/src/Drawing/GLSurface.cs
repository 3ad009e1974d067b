using System;
using SdlDotNet.Graphics;
using Tao.OpenGl;

namespace Jalromex.Drawing
{
    /// <summary>
    /// An SDL surface held as an OpenGL texture. The constructor makes no GL call (surfaces are
    /// wrapped before the GL context exists and on worker threads): the texture is uploaded by
    /// the first Check or TextureId on the GL thread, and again after Refresh.
    /// </summary>
    public class GLSurface
    {
        /// <summary>
        /// Setting it to true loads a projection in screen pixels, y down, for 2D drawing.
        /// </summary>
        public static bool Mode2D
        {
            set
            {
                if (value)
                {
                    Gl.glMatrixMode(Gl.GL_PROJECTION);
                    Gl.glLoadIdentity();
                    Gl.glOrtho(0, Video.Screen.Width, Video.Screen.Height, 0, 100, -100);
                    Gl.glMatrixMode(Gl.GL_MODELVIEW);
                    Gl.glLoadIdentity();
                }
            }
        }

        private Surface mSurface;
        private int mTextureId;
        private bool mUploaded;

        public GLSurface(Surface surface)
        {
            mSurface = surface;
        }

        public Surface Surface { get { return mSurface; } }

        /// <summary>
        /// The texture is allocated at the surface's own size.
        /// </summary>
        public int TextureWidth { get { return mSurface.Width; } }
        public int TextureHeight { get { return mSurface.Height; } }
        public float WidthRatio { get { return (float)mSurface.Width / TextureWidth; } }

        public int TextureId
        {
            get
            {
                Check();
                return mTextureId;
            }
        }

        /// <summary>
        /// Uploads the surface if it has not been uploaded since it was made or refreshed.
        /// </summary>
        public void Check()
        {
            if (mUploaded)
                return;
            if (mTextureId == 0)
            {
                int[] ids = new int[1];
                Gl.glGenTextures(1, ids);
                mTextureId = ids[0];
            }
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, mTextureId);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_NEAREST);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);
            // Surfaces hold 32-bit ARGB pixels, which lie in memory as B, G, R, A bytes.
            mSurface.Lock();
            Gl.glTexImage2D(Gl.GL_TEXTURE_2D, 0, Gl.GL_RGBA8, TextureWidth, TextureHeight, 0,
                Gl.GL_BGRA, Gl.GL_UNSIGNED_BYTE, mSurface.Pixels);
            mSurface.Unlock();
            mUploaded = true;
        }

        /// <summary>
        /// Marks the surface's pixels as changed; they are uploaded again at the next Check.
        /// </summary>
        public void Refresh()
        {
            mUploaded = false;
        }
    }
}
