/*
 * Queues quads of four vertices, each with position, colour and, when a texture is present,
 * texture coordinates, into fixed arrays and sends them to OpenGL in one batch on Flush. Each Draw
 * overload fills the next four slots, flushing first when the queue is near its limit; nothing
 * queued appears on screen until Flush runs. Flush binds the texture, applies the depth, alpha,
 * filter and hint settings held in the Gl* fields, draws through client vertex arrays when
 * GL_EXT_vertex_array was reported or with glBegin/glEnd otherwise, and empties the queue. Without
 * OpenGL the rectangle overloads blit straight to the SDL screen and the other overloads draw
 * nothing. A texture CRC that cannot be found leaves the blitter drawing untextured, coloured
 * quads.
 */
using System;
using SdlDotNet;
using Tao.OpenGl;
using SdlDotNet.Graphics;
using System.Drawing;

using Jalromex.Maths;
using Jalromex.Filing;
using Jalromex.Core;


namespace Jalromex.Drawing
{
    public class Blitter // NOT Singleton
    {
        /// <summary>
        /// SupportOpenGL comes from the constructor; SupportVertexArrays is decided in Initialise
        /// from the GL extension string.
        /// </summary>
        protected struct ListGenerationParameters
        {
            public bool SupportOpenGL;
            public bool SupportVertexArrays;
        };

        /// <summary>
        /// Field count and order must match the sizes given to glVertexPointer (3),
        /// glTexCoordPointer (2) and glColorPointer (4) with stride 0, since the arrays are handed
        /// to GL directly.
        /// </summary>
        protected struct vertex
        {
            public float x, y, z;
        };

        protected struct texcoord
        {
            public float u, v;
        };

        protected struct colour
        {
            public float r, g, b, a;
        };

        /// <summary>
        /// Number of vertices queued since the last Flush; every Draw adds exactly four, and Flush
        /// resets it to 0.
        /// </summary>
        protected int mVertexCounter;
        /// <summary>
        /// These arrays hold mMaxNumQuads * 4 entries and are allocated only when OpenGL is used;
        /// mTexCoords is left null when there is no texture.
        /// </summary>
        protected vertex[] mVerts;
        protected texcoord[] mTexCoords;
        protected colour[] mColours;

        private TextureHandle mTextureHandle;
        public TextureHandle TextureHandle
        {
            get
            {
                return mTextureHandle;
            }
        }
        protected Surface mSDLSurface;
        public Surface Surface
        {
            get
            {
                return mSDLSurface;
            }
        }
        public GLSprite Sprite
        {
            get
            {
                return mGLSprite;
            }
        }

        protected GLSprite mGLSprite;
        protected ListGenerationParameters mParms;

        protected bool GL
        {
            get
            {
                return mParms.SupportOpenGL;
            }
        }

        protected int mMaxNumQuads;
        /// <summary>
        /// Starts true; the CRC constructors clear it before calling Initialise, which then skips
        /// the surface, sprite and texture-coordinate array.
        /// </summary>
        private bool mGotTexture = true;
		
		
		// Multithread lock for immediate method calls
		private object thisLock = new object();


        //GL parameters:
        private int mGlWriteToDepthBuffer = Gl.GL_TRUE;
        /// <summary>
        /// Stored as GL_TRUE or GL_FALSE; only GL_FALSE changes the depth mask, in SetGLParms and
        /// again in Flush.
        /// </summary>
        public bool GlWriteToDepthBuffer
        {			
            set
            {
                mGlWriteToDepthBuffer = value ? Gl.GL_TRUE : Gl.GL_FALSE;
            }
        }
        private bool mGlDepthTest = true;
        public bool GlDepthTest
        {
			get
			{
				return mGlDepthTest;
				
			}
            set
            {
                mGlDepthTest = value;
            }
        }
        private bool mGlAlphaTest = true;
        public bool GlAlphaTest
        {
            set
            {
                mGlAlphaTest = value;
            }
        }
        //GL_LINEAR or GL_NEAREST:
        private int mGlMinFilter = Gl.GL_NEAREST;
        /// <summary>
        /// Takes a raw GL filter constant; SetMinFilter and SetMagFilter offer the same choice as a
        /// flag.
        /// </summary>
        public int GlMinFilter
        {
            set
            {
                mGlMinFilter = value;
            }
        }
        //GL_LINEAR or GL_NEAREST:
        private int mGlMagFilter = Gl.GL_NEAREST;
        public int GlMagFilter
        {
            set
            {
                mGlMagFilter = value;
            }
        }
        public void SetMinFilter(bool linear)
        {
            if (linear)
                mGlMinFilter = Gl.GL_LINEAR;
            else
                mGlMinFilter = Gl.GL_NEAREST;
        }
        public void SetMagFilter(bool linear)
        {
            if (linear)
                mGlMagFilter = Gl.GL_LINEAR;
            else
                mGlMagFilter = Gl.GL_NEAREST;
        }
        //GL_GREATER:
        private int mGlAlphaFunc = Gl.GL_GREATER;
        public int GlAlphaFunc
        {
            set
            {
                mGlAlphaFunc = value;
            }
        }
        /// <summary>
        /// With GL_GREATER, fragments whose alpha is 0.01 or less are discarded while alpha testing
        /// is on.
        /// </summary>
        private float mGlAlphaFuncValue = 0.01f;
        public float GlAlphaFuncValue
        {
            set
            {
                mGlAlphaFuncValue = value;
            }
        }
        //GL_NICEST:
        private int mGlPerspectiveCorrection = Gl.GL_NICEST;
        public int GlPerspectiveCorrection
        {
            set
            {
                mGlPerspectiveCorrection = value;
            }
        }
		
		
		    public Blitter(TextureHandle handle, int maxNumQuads, bool allowVertexArrays, bool allowGL)
        {
            mMaxNumQuads = maxNumQuads;
            Initialise(handle, allowVertexArrays, allowGL);
        }
        /// <summary>
        /// If the CRC is unknown the handle stays as constructed and the blitter works without a
        /// texture.
        /// </summary>
        public Blitter(long textureCRC, int maxNumQuads, bool allowVertexArrays, bool allowGL)
        {
            TextureHandle th = new TextureHandle();
            bool result = TextureLoader.Instance.GetHandle(textureCRC, ref th);
            if (!result)
                mGotTexture = false;
            mMaxNumQuads = maxNumQuads;
            Initialise(th, allowVertexArrays, allowGL);
        }
        public Blitter(TextureHandle handle, int maxNumQuads)
        {
            mMaxNumQuads = maxNumQuads;
            Initialise(handle, true, true);
        }
        public Blitter(TextureHandle handle)
        {
            // Default capacity of 4096 used by the short constructors, which also allow GL and
            // vertex arrays.
            mMaxNumQuads = 4096;
            Initialise(handle, true, true);
        }
        public Blitter(long textureCRC)
        {
            mMaxNumQuads = 4096;
            TextureHandle th = new TextureHandle();
            bool result = TextureLoader.Instance.GetHandle(textureCRC, ref th);
            if (!result)
                mGotTexture = false;
            Initialise(th, true, true);
        }

        /// <summary>
        /// mMaxNumQuads and mGotTexture must be set before this call, since the array sizes and the
        /// texture branches depend on them.
        /// </summary>
        private void Initialise(TextureHandle handle, bool allowVertexArrays, bool allowGL)
        {
            mParms.SupportOpenGL = allowGL;
            if (mGotTexture)
            {
                mTextureHandle = handle;
                mSDLSurface = TextureLoader.Instance.GetTexture(mTextureHandle);
            }
            if (GL)
            {
                if (mGotTexture)
                {                    
                    // for opengl, get a glsprite
                    mGLSprite = new GLSprite(mSDLSurface);
                }
                                
                mParms.SupportVertexArrays = false;
                if (allowVertexArrays)
                {
                    // glGetString needs a current GL context; a null result leaves vertex arrays
                    // off and Flush uses immediate mode.
                    string extensions = Gl.glGetString(Gl.GL_EXTENSIONS);
                    if (extensions != null)
                    {
                        mParms.SupportVertexArrays = extensions.Contains("GL_EXT_vertex_array");
                    }
                }

                mVerts = new vertex[mMaxNumQuads * 4];
                if (mGotTexture)
                {
                    mTexCoords = new texcoord[mMaxNumQuads * 4];
                }
                mColours = new colour[mMaxNumQuads * 4];


            }
        }

        public void Refresh()
        {
            if (mGotTexture && mGLSprite != null)
                mGLSprite.Refresh();
        }

        /// <summary>
        /// Queues the quad at depth 0.
        /// </summary>
        public void Draw(Rectangle sourceRect, Rectangle destRect, System.Drawing.Color color, float zoom, bool flipx, bool flipy, int rotations)
        {
            Draw(sourceRect, destRect, 0f, color, zoom, flipx, flipy, rotations);
        }
        public void Draw(Rectangle sourceRect, Rectangle destRect, float z, System.Drawing.Color color, float zoom, bool flipx, bool flipy, int rotations)
        {
            if (GL)
            {
                if (mGotTexture)
                    mGLSprite.Check();
                // Compares the vertex count with mMaxNumQuads: with 4096, once 1023 quads are
                // queued (4092 vertices) the next Draw flushes first, so the arrays never
                // overflow.
                if (mVertexCounter + 4 >= mMaxNumQuads)
                    Flush();

                if (mGotTexture)
                {
                    // The sprite computes the four texture corners for the source rectangle, flips
                    // and rotation; they are copied in the same corner order as the vertices
                    // below.
                    mGLSprite.DrawPrepare(sourceRect, flipx, flipy, rotations);

                    mTexCoords[mVertexCounter].u = mGLSprite.corners[0].X;
                    mTexCoords[mVertexCounter].v = mGLSprite.corners[0].Y;

                    mTexCoords[mVertexCounter + 1].u = mGLSprite.corners[1].X;
                    mTexCoords[mVertexCounter + 1].v = mGLSprite.corners[1].Y;

                    mTexCoords[mVertexCounter + 2].u = mGLSprite.corners[2].X;
                    mTexCoords[mVertexCounter + 2].v = mGLSprite.corners[2].Y;

                    mTexCoords[mVertexCounter + 3].u = mGLSprite.corners[3].X;
                    mTexCoords[mVertexCounter + 3].v = mGLSprite.corners[3].Y;
                }

                // Corners go top-left, top-right, bottom-right, bottom-left, the winding GL_QUADS
                // draws in Flush.
                mVerts[mVertexCounter].x = destRect.Left;
                mVerts[mVertexCounter].y = destRect.Top;
                mVerts[mVertexCounter].z = z;
                mVerts[mVertexCounter + 1].x = destRect.Right;
                mVerts[mVertexCounter + 1].y = destRect.Top;
                mVerts[mVertexCounter + 1].z = z;
                mVerts[mVertexCounter + 2].x = destRect.Right;
                mVerts[mVertexCounter + 2].y = destRect.Bottom;
                mVerts[mVertexCounter + 2].z = z;
                mVerts[mVertexCounter + 3].x = destRect.Left;
                mVerts[mVertexCounter + 3].y = destRect.Bottom;
                mVerts[mVertexCounter + 3].z = z;


                // Byte channels are scaled to 0..1, for example 128 becomes about 0.502; one
                // colour is shared by all four corners.
                mColours[mVertexCounter].r = color.R / 255.0f;
                mColours[mVertexCounter].g = color.G / 255.0f;
                mColours[mVertexCounter].b = color.B / 255.0f;
                mColours[mVertexCounter].a = color.A / 255.0f;
                mColours[mVertexCounter + 1] = mColours[mVertexCounter];
                mColours[mVertexCounter + 2] = mColours[mVertexCounter];
                mColours[mVertexCounter + 3] = mColours[mVertexCounter];






                mVertexCounter += 4;
            }
            else
            {
                // The software path ignores z, colour, zoom and flips and blits the source area
                // straight to the SDL screen.
                Video.Screen.Blit(mSDLSurface, destRect, sourceRect);
            }
        }

        /// <summary>
        /// Takes four vertices, four texture coordinates and four colours, one per corner, in the
        /// order the quad is to be drawn; arrays shorter than four throw.
        /// </summary>
        public void Draw(Vector3f[] verts, Vector2f[] texcoords, Core.ColorF[] colors)
        {
             if (GL)
            {
                if (mGotTexture)
                    mGLSprite.Check();
                if (mVertexCounter + 4 >= mMaxNumQuads)
                    Flush();
                for (int i = 0; i < 4; ++i)
                {

                    if (mGotTexture)
                    {
                        // Texture coordinates are multiplied by the sprite's PixelWidth and
                        // PixelHeight before being stored.
                        mTexCoords[mVertexCounter + i].u = texcoords[i].X * mGLSprite.PixelWidth;
                        mTexCoords[mVertexCounter + i].v = texcoords[i].Y * mGLSprite.PixelHeight;
                    }
                    mVerts[mVertexCounter + i].x = verts[i].X;
                    mVerts[mVertexCounter + i].y = verts[i].Y;
                    mVerts[mVertexCounter + i].z = verts[i].Z;
                    // ColorF channels are copied without any scaling.
                    mColours[mVertexCounter + i].r = (float)colors[i].R;
                    mColours[mVertexCounter + i].g = (float)colors[i].G;
                    mColours[mVertexCounter + i].b = (float)colors[i].B;
                    mColours[mVertexCounter + i].a = (float)colors[i].A;
                }
                mVertexCounter += 4;
            }
        }
        /// <summary>
        /// Same as the overload above but one colour is applied to all four corners.
        /// </summary>
        public void Draw(Vector3f[] verts, Vector2f[] texcoords, Core.ColorF color)
        {
             if (GL)
            {
                if (mGotTexture)
                    mGLSprite.Check();
                if (mVertexCounter + 4 >= mMaxNumQuads)
                    Flush();
                for (int i = 0; i < 4; ++i)
                {

                    if (mGotTexture)
                    {
                        mTexCoords[mVertexCounter + i].u = texcoords[i].X * mGLSprite.PixelWidth;
                        mTexCoords[mVertexCounter + i].v = texcoords[i].Y * mGLSprite.PixelHeight;
                    }
                    mVerts[mVertexCounter + i].x = verts[i].X;
                    mVerts[mVertexCounter + i].y = verts[i].Y;
                    mVerts[mVertexCounter + i].z = verts[i].Z;
                    mColours[mVertexCounter + i].r = (float)color.R;
                    mColours[mVertexCounter + i].g = (float)color.G;
                    mColours[mVertexCounter + i].b = (float)color.B;
                    mColours[mVertexCounter + i].a = (float)color.A;
                }
                mVertexCounter += 4;
            }
        }

        /// <summary>
        /// For non-planar literal or distorted quads.
        /// </summary>
        public void Draw(Rectangle sourceRect, Rectangle destRect, float[] z, System.Drawing.Color color, float zoom, bool flipx, bool flipy, int rotations)
        {
            // z must hold four depths, in the corner order top-left, top-right, bottom-right,
            // bottom-left.
            if (GL)
            {
                if (mGotTexture)
                    mGLSprite.Check();
                if (mVertexCounter + 4 >= mMaxNumQuads)
                    Flush();

                if (mGotTexture)
                {
                    mGLSprite.DrawPrepare(sourceRect, flipx, flipy, rotations);

                    mTexCoords[mVertexCounter].u = mGLSprite.corners[0].X;
                    mTexCoords[mVertexCounter].v = mGLSprite.corners[0].Y;

                    mTexCoords[mVertexCounter + 1].u = mGLSprite.corners[1].X;
                    mTexCoords[mVertexCounter + 1].v = mGLSprite.corners[1].Y;

                    mTexCoords[mVertexCounter + 2].u = mGLSprite.corners[2].X;
                    mTexCoords[mVertexCounter + 2].v = mGLSprite.corners[2].Y;

                    mTexCoords[mVertexCounter + 3].u = mGLSprite.corners[3].X;
                    mTexCoords[mVertexCounter + 3].v = mGLSprite.corners[3].Y;
                }

                mVerts[mVertexCounter].x = destRect.Left;
                mVerts[mVertexCounter].y = destRect.Top;
                mVerts[mVertexCounter].z = z[0];
                mVerts[mVertexCounter + 1].x = destRect.Right;
                mVerts[mVertexCounter + 1].y = destRect.Top;
                mVerts[mVertexCounter + 1].z = z[1];
                mVerts[mVertexCounter + 2].x = destRect.Right;
                mVerts[mVertexCounter + 2].y = destRect.Bottom;                
                mVerts[mVertexCounter + 2].z = z[2];                
                mVerts[mVertexCounter + 3].x = destRect.Left;
                mVerts[mVertexCounter + 3].y = destRect.Bottom;
                mVerts[mVertexCounter + 3].z = z[3];

                mColours[mVertexCounter].r = color.R / 255.0f;
                mColours[mVertexCounter].g = color.G / 255.0f;
                mColours[mVertexCounter].b = color.B / 255.0f;
                mColours[mVertexCounter].a = color.A / 255.0f;
                mColours[mVertexCounter + 1] = mColours[mVertexCounter];
                mColours[mVertexCounter + 2] = mColours[mVertexCounter];
                mColours[mVertexCounter + 3] = mColours[mVertexCounter];

                mVertexCounter += 4;
            }
        }

        /// <summary>
        /// The lock covers only the flush itself; the Draw methods fill the arrays without taking
        /// it.
        /// </summary>
        public void Flush()
        {
			lock (thisLock)
			{
		       if (mVertexCounter == 0)
			        return;
		        if (GL)
		        {
			        if (mGotTexture)
			        {
				        // Binding happens before SetGLParms so the filter parameters set there
				        // apply to this blitter's texture.
				        Gl.glBindTexture(Gl.GL_TEXTURE_2D, mGLSprite.TextureId);
				        Gl.glEnable(Gl.GL_TEXTURE_2D);
			        }
			        else
			        {
				        // Without a texture, texture 0 is bound so the quads use only their vertex
				        // colours.
				        Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
			        }
			        SetGLParms();

			        // The client arrays are passed straight to GL and drawn as mVertexCounter
			        // vertices of quads, then all three client states are switched off again.
			        if (mParms.SupportVertexArrays)
			        {

				        Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);

				        if (mGotTexture)
				        {
					        Gl.glEnableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
				        }
				        else
				        {
					        Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
				        }
				        Gl.glEnableClientState(Gl.GL_COLOR_ARRAY);

				        Gl.glVertexPointer(3, Gl.GL_FLOAT, 0, mVerts);
				        if (mGotTexture)
				        {
					        Gl.glTexCoordPointer(2, Gl.GL_FLOAT, 0, mTexCoords);
				        }
				        Gl.glColorPointer(4, Gl.GL_FLOAT, 0, mColours);
				        Gl.glDrawArrays(Gl.GL_QUADS, 0, mVertexCounter);

				        Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
				        Gl.glDisableClientState(Gl.GL_COLOR_ARRAY);
				        Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);

				        mVertexCounter = 0;
			        }
			        else
			        {
				        // Immediate mode sends colour, then texture coordinate, then position for
				        // each vertex, because glVertex3f uses the colour and coordinate set just
				        // before it.
				        Gl.glBegin(Gl.GL_QUADS);
				        if (mGotTexture)
				        {
					        for (int i = 0; i < mVertexCounter; ++i)
					        {
						        Gl.glColor4f(mColours[i].r, mColours[i].g, mColours[i].b, mColours[i].a);
						        Gl.glTexCoord2f(mTexCoords[i].u, mTexCoords[i].v);
						        Gl.glVertex3f(mVerts[i].x, mVerts[i].y, mVerts[i].z);
					        }
				        }
				        else
				        {
					        for (int i = 0; i < mVertexCounter; ++i)
					        {
						        Gl.glColor4f(mColours[i].r, mColours[i].g, mColours[i].b, mColours[i].a);					        
						        Gl.glVertex3f(mVerts[i].x, mVerts[i].y, mVerts[i].z);
					        }					
				        }
				        Gl.glEnd();
				        // Texturing is switched off after immediate-mode drawing.
				        Gl.glDisable(Gl.GL_TEXTURE_2D);

				        mVertexCounter = 0;
			        }
			        // A blitter that switched depth writes off turns them back on, so later drawing
			        // that never sets the mask (the depth clears and the terrain) still writes depth.
			        if (mGlWriteToDepthBuffer == Gl.GL_FALSE)
			        {
			            Gl.glDepthMask(true);
			        }
		        }
			}
        }

        /// <summary>
        /// Runs on every Flush, so each blitter reapplies its own depth, alpha and filter settings
        /// instead of relying on state left by another.
        /// </summary>
        private void SetGLParms()
        {
            // set depth test
            if (mGlDepthTest)
            {
                Gl.glEnable(Gl.GL_DEPTH_TEST);
                // LEQUAL lets a quad at the same depth as earlier drawing still pass, so later
                // quads at equal z draw over earlier ones.
                Gl.glDepthFunc(Gl.GL_LEQUAL);
            }
            else
            {
                Gl.glDisable(Gl.GL_DEPTH_TEST);
            }
            // Only a blitter that writes no depth sets the mask; others leave the caller's mask
            // as it is (the aurora turns it off around its curtains).
            if (mGlWriteToDepthBuffer == Gl.GL_FALSE)
            {
                Gl.glDepthMask(false);
            }
            if (mGlAlphaTest)
            {
                Gl.glEnable(Gl.GL_ALPHA_TEST);
                // The comparison and reference come from GlAlphaFunc and GlAlphaFuncValue,
                // GL_GREATER and 0.01 by default.
                Gl.glAlphaFunc(mGlAlphaFunc, mGlAlphaFuncValue);
            }
            else
            {
                Gl.glDisable(Gl.GL_ALPHA_TEST);
            }

            // Filters are set on whatever texture is bound at this point, which Flush has just
            // bound.
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, mGlMinFilter);
            Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, mGlMagFilter);
            Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, mGlPerspectiveCorrection);
        }

    }
}
