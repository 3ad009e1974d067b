/*
 * Batches triangles into parallel client-side arrays and draws them with OpenGL when flushed. A
 * constructor stores the triangle limit, and Initialise then resolves the texture, builds a
 * GLSprite and checks once whether vertex arrays can be used. Each Draw overload appends one
 * triangle's positions, colours and, when textured, texture coordinates, calling Flush first when
 * the buffer is nearly full. Flush applies the stored GL settings through SetGLParms, submits the
 * batch with glDrawArrays or an immediate-mode loop, and resets the counter. With OpenGL
 * disallowed no buffers are created, and Draw and Flush do nothing.
 */
using System;
using SdlDotNet.Graphics;
using SdlDotNet.Input;
using SdlDotNet;
using Jalromex.Core;
using Jalromex.Filing;
using Jalromex.Maths;
using Tao.OpenGl;

namespace Jalromex.Drawing
{
  public class TriBlitter
  {
    protected struct colour
    {
      public float r;
      public float g;
      public float b;
      public float a;
    }
    protected struct texcoord
    {
      public float u;
      public float v;
    }
    protected struct vertex
    {
      public float x;
      public float y;
      public float z;
    }

    /// <summary>
    /// Counts vertices written so far, not triangles; it advances by three per Draw and returns to
    /// zero only in Flush.
    /// </summary>
    protected int mVertexCounter;
    /// <summary>
    /// The vertex, normal, texcoord and colour arrays are parallel: slot i of each describes the
    /// same vertex, and each holds mMaxNumTris * 3 entries.
    /// </summary>
    protected vertex[] mVerts;
    protected vertex[] mNormals;
    protected texcoord[] mTexCoords;
    protected colour[] mColours;
    protected struct ListGenerationParameters
    {
      public bool SupportOpenGL;
      public bool SupportVertexArrays;

    };

    TextureHandle mTextureHandle;
    public TextureHandle TextureHandle { get { return mTextureHandle; } }
    protected Surface mSDLSurface;
    public Surface Surface { get { return mSDLSurface; } }
    protected GLSprite mGLSprite;
    public GLSprite Sprite { get { return mGLSprite; } }
    protected ListGenerationParameters mParms;
    protected int mMaxNumTris;
    protected bool GL { get { return mParms.SupportOpenGL; } }
    /// <summary>
    /// Vertices per primitive; every Draw writes exactly this many slots, matching GL_TRIANGLES.
    /// </summary>
    private int mPrimitiveSize = 3;
    /// <summary>
    /// Starts true and is cleared only by the CRC constructors when the texture lookup fails; every
    /// texture step checks it, so an untextured blitter never touches mGLSprite or mTexCoords.
    /// </summary>
    bool mGotTexture = true;
    bool mUseNormals;
    public bool UseNormals { get { return mUseNormals; } set { mUseNormals = value; } }
    /// <summary>
    /// Call this after setting UseNormals to true and before the first Draw that writes normals,
    /// because Initialise never allocates mNormals; the Assert enforces that order.
    /// </summary>
    public void InitNormalBuffer()
    {
      Utils.Assert(mUseNormals == true);
      mNormals = new vertex[mMaxNumTris * mPrimitiveSize];
    }
    /// <summary>
    /// The triangle limit is stored before Initialise runs because Initialise sizes every buffer
    /// from it.
    /// </summary>
    public TriBlitter(TextureHandle handle, int maxNumTris, bool allowVertexArrays, bool allowGL)
    {
      mMaxNumTris = maxNumTris;
      Initialise(handle, allowVertexArrays, allowGL);
    }
    /// <summary>
    /// If the CRC has no loaded texture, mGotTexture is cleared before Initialise, so the blitter
    /// is built without a surface, sprite or texcoord buffer.
    /// </summary>
    public TriBlitter(long textureCRC, int maxNumTris, bool allowVertexArrays, bool allowGL)
    {

      TextureHandle newHandle = new TextureHandle();
      bool gotTex = TextureLoader.Instance.GetHandle(textureCRC, ref newHandle);
      if (!gotTex)
      {
        mGotTexture = false;
      }
      mMaxNumTris = maxNumTris;
      Initialise(newHandle, allowVertexArrays, allowGL);
    }

    public TriBlitter(TextureHandle handle, int maxNumTris)
    {
      mMaxNumTris = maxNumTris;
      Initialise(handle, true, true);
    }
    /// <summary>
    /// Defaults the limit to 4096 triangles and allows both OpenGL and vertex arrays.
    /// </summary>
    public TriBlitter(TextureHandle handle)
    {
      mMaxNumTris = 4096;
      Initialise(handle, true, true);
    }
    public TriBlitter(long textureCRC)
    {
      mMaxNumTris = 4096;
      TextureHandle newHandle = new TextureHandle();
      bool gotTex = TextureLoader.Instance.GetHandle(textureCRC, ref newHandle);
      if (!gotTex)
      {
        mGotTexture = false;
      }
      Initialise(newHandle, true, true);
    }

    void Initialise(TextureHandle handle,
        bool allowVertexArrays, bool allowGL)
    {

      // With OpenGL disallowed, nothing below the GL check runs, so the buffers stay null and Draw
      // and Flush become no-ops.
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
          mGLSprite = new GLSprite(mSDLSurface);
        }
        // Vertex arrays are used only when the caller allows them and the GL_EXTENSIONS string
        // names GL_EXT_vertex_array; a null string leaves them off.
        mParms.SupportVertexArrays = false;
        if (allowVertexArrays)
        {
          string ext = Gl.glGetString(Gl.GL_EXTENSIONS);
          if (ext != null)
            mParms.SupportVertexArrays =
                (ext.Contains("GL_EXT_vertex_array") == true);
        }

        // For the default 4096 triangles this allocates 12288 entries per array.
        mVerts = new vertex[mMaxNumTris * mPrimitiveSize];

        if (mGotTexture)
        {
          mTexCoords = new texcoord[mMaxNumTris * mPrimitiveSize];
        }
        mColours = new colour[mMaxNumTris * mPrimitiveSize];
      }
    }

    /// <summary>
    /// Forwards to the sprite's Refresh; it is skipped when there is no texture or no sprite, as
    /// happens with OpenGL disallowed.
    /// </summary>
    public void Refresh()
    {
      if (mGotTexture && mGLSprite != null)
        mGLSprite.Refresh();
    }

    /// <summary>
    /// Appends one flat-shaded triangle: the same normal and colour go to all three vertices, and
    /// texture coordinates are derived from position rather than supplied.
    /// </summary>
    public void Draw(Vector3f[] verts, Vector3f normal, ColorF color)
    {
      if (GL)
      {
        if (mGotTexture)
        {
          mGLSprite.Check();
        }
        // The test compares the vertex count with mMaxNumTris; with 4096 a counter of 4092 passes
        // (4095 < 4096), and the next call, at 4095, flushes first.
        if (mVertexCounter + mPrimitiveSize >= mMaxNumTris)
        {
          Flush();
        }

        {
          for (int i = 0; i < mPrimitiveSize; i++)
          {
            if (mGotTexture)
            {
              // u is X × PixelWidth × 16 and v is Y × PixelHeight × 16; for example, X = 2 with
              // PixelWidth 0.25 gives u = 8.
              mTexCoords[mVertexCounter + i].u = verts[i].X * mGLSprite.PixelWidth * 16f;
              mTexCoords[mVertexCounter + i].v = verts[i].Y * mGLSprite.PixelHeight * 16f;
            }
            mVerts[mVertexCounter + i].x = verts[i].X;
            mVerts[mVertexCounter + i].y = verts[i].Y;
            mVerts[mVertexCounter + i].z = verts[i].Z;

            // Relies on mNormals from InitNormalBuffer; with UseNormals true and no buffer this
            // throws NullReferenceException.
            if (mUseNormals)
            {
              mNormals[mVertexCounter + i].x = normal.X;
              mNormals[mVertexCounter + i].y = normal.Y;
              mNormals[mVertexCounter + i].z = normal.Z;
            }

            mColours[mVertexCounter + i].r = color.R;
            mColours[mVertexCounter + i].g = color.G;
            mColours[mVertexCounter + i].b = color.B;
            mColours[mVertexCounter + i].a = color.A;
          }

          // The counter advances only after all three slots are filled, so Flush never sees a
          // partial triangle.
          mVertexCounter += mPrimitiveSize;
        }
      }
    }

    /// <summary>
    /// Appends one triangle with a colour per vertex; texcoords are scaled by PixelWidth and
    /// PixelHeight without the factor 16 of the position-based overload, and no normals are
    /// written.
    /// </summary>
    public void Draw(Vector3f[] verts, Vector2f[] texcoords, ColorF[] colors)
    {
      if (GL)
      {
        if (mGotTexture)
        {
          mGLSprite.Check();
        }
        if (mVertexCounter + mPrimitiveSize >= mMaxNumTris)
        {
          Flush();
        }
        for (int i = 0; i < mPrimitiveSize; i++)
        {
          if (mGotTexture)
          {
            mTexCoords[mVertexCounter + i].u = texcoords[i].X * mGLSprite.PixelWidth;
            mTexCoords[mVertexCounter + i].v = texcoords[i].Y * mGLSprite.PixelHeight;
          }
          mVerts[mVertexCounter + i].x = verts[i].X;
          mVerts[mVertexCounter + i].y = verts[i].Y;
          mVerts[mVertexCounter + i].z = verts[i].Z;

          mColours[mVertexCounter + i].r = (float)colors[i].R;
          mColours[mVertexCounter + i].g = (float)colors[i].G;
          mColours[mVertexCounter + i].b = (float)colors[i].B;
          mColours[mVertexCounter + i].a = (float)colors[i].A;
        }

        mVertexCounter += mPrimitiveSize;
      }
    }
    /// <summary>
    /// Works like the per-vertex-colour overload, but one colour is copied to all three vertices.
    /// </summary>
    public void Draw(Vector3f[] verts, Vector2f[] texcoords, ColorF color)
    {
      if (GL)
      {
        if (mGotTexture)
        {
          mGLSprite.Check();
        }
        if (mVertexCounter + mPrimitiveSize >= mMaxNumTris)
        {
          Flush();
        }

        {
          for (int i = 0; i < mPrimitiveSize; i++)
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

          mVertexCounter += mPrimitiveSize;
        }
      }
    }

    /// <summary>
    /// These settings are only stored by their setters and reach OpenGL at the next Flush through
    /// SetGLParms, so a change made after Draw but before Flush still affects the pending
    /// triangles.
    /// </summary>
    int mGlWriteToDepthBuffer = Gl.GL_TRUE;
    public int GlWriteToDepthBuffer
    {
      set { mGlWriteToDepthBuffer = value; }
    }
    bool mGlDepthTest = true;
    public bool GlDepthTest
    {
      set { mGlDepthTest = value; }
    }
    bool mGlAlphaTest = true;
    public bool GlAlphaTest
    {
      set { mGlAlphaTest = value; }
    }
    int mGlMinFilter = Gl.GL_NEAREST;
    public int GlMinFilter
    {
      set { mGlMinFilter = value; }
    }
    int mGlMagFilter = Gl.GL_NEAREST;
    public int GlMagFilter
    {
      set { mGlMagFilter = value; }
    }
    int mGlAlphaFunc = Gl.GL_GREATER;
    public int GlAlphaFunc
    {
      set { mGlAlphaFunc = value; }
    }
    float mGlAlphaFuncValue = 0.01f;
    public float GlAlphaFuncValue
    {
      set { mGlAlphaFuncValue = value; }
    }

    int mGlPerspectiveCorrection = Gl.GL_NICEST;

    public int GlPerspectiveCorrection
    {
      set { mGlPerspectiveCorrection = value; }
    }

    /// <summary>
    /// Triangles stay in the buffer until this runs, since Draw flushes on its own only when the
    /// buffer is nearly full.
    /// </summary>
    public void Flush()
    {
      // An empty buffer returns before any texture binding or state change.
      if (mVertexCounter == 0) return;
      if (GL)
      {
        if (mGotTexture)
        {
          Gl.glBindTexture(Gl.GL_TEXTURE_2D, mGLSprite.TextureId);
          Gl.glEnable(Gl.GL_TEXTURE_2D);
        }
        else
        {
          // Untextured batches bind texture 0 instead of keeping the last texture; GL_TEXTURE_2D
          // is left as it was.
          Gl.glBindTexture(Gl.GL_TEXTURE_2D, 0);
        }

        // Runs after the bind because its filter settings go to whichever texture is bound.
        SetGLParms();
        if (mParms.SupportVertexArrays)
        {
          Gl.glEnableClientState(Gl.GL_VERTEX_ARRAY);
          Gl.glEnableClientState(Gl.GL_COLOR_ARRAY);

          // The normal array is enabled only with UseNormals, but all four client states are
          // disabled after the draw so none stays enabled for later GL calls.
          if (UseNormals)
          {
            Gl.glEnableClientState(Gl.GL_NORMAL_ARRAY);
            
          }
          if (mGotTexture)
          {
            Gl.glEnableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
          }
          
          else
          {
            Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
          }

          Gl.glVertexPointer(3, Gl.GL_FLOAT, 0, mVerts);

          if (mGotTexture)
          {
            Gl.glTexCoordPointer(2, Gl.GL_FLOAT, 0, mTexCoords);
          }
          if (mUseNormals)
          {
            Gl.glNormalPointer(Gl.GL_FLOAT, 0, mNormals);
          }
          Gl.glColorPointer(4, Gl.GL_FLOAT, 0, mColours);
          // glDrawArrays reads mVertexCounter entries from each enabled array, starting at index
          // 0.
          Gl.glDrawArrays(Gl.GL_TRIANGLES, 0, mVertexCounter);
          Gl.glDisableClientState(Gl.GL_VERTEX_ARRAY);
          Gl.glDisableClientState(Gl.GL_COLOR_ARRAY);
          Gl.glDisableClientState(Gl.GL_NORMAL_ARRAY);
          Gl.glDisableClientState(Gl.GL_TEXTURE_COORD_ARRAY);
          mVertexCounter = 0;
        }
        else
        {
          // For each vertex the colour, texture coordinate and normal are set before glVertex3f,
          // because glVertex3f emits the vertex with whatever attributes are current.
          Gl.glBegin(Gl.GL_TRIANGLES);
          if (mGotTexture)
          {
            for (int i = 0; i < mVertexCounter; i++)
            {
              Gl.glColor4f(mColours[i].r, mColours[i].g, mColours[i].b, mColours[i].a);
              Gl.glTexCoord2f(mTexCoords[i].u, mTexCoords[i].v);
              if (mUseNormals) Gl.glNormal3f(mNormals[i].x, mNormals[i].y, mNormals[i].z);
              Gl.glVertex3f(mVerts[i].x, mVerts[i].y, mVerts[i].z);
            }
          }
          else
          {
            for (int i = 0; i < mVertexCounter; i++)
            {
              Gl.glColor4f(mColours[i].r, mColours[i].g, mColours[i].b, mColours[i].a);
              if (mUseNormals) Gl.glNormal3f(mNormals[i].x, mNormals[i].y, mNormals[i].z);
              Gl.glVertex3f(mVerts[i].x, mVerts[i].y, mVerts[i].z);
            }
          }
          Gl.glEnd();
          mVertexCounter = 0;
        }
      }
    }
    private void SetGLParms()
    {
      // GL_LEQUAL lets a fragment at equal depth pass, so geometry drawn again at the same depth
      // is not rejected.
      if (mGlDepthTest)
      {
        Gl.glEnable(Gl.GL_DEPTH_TEST);
        Gl.glDepthFunc(Gl.GL_LEQUAL);
      }
      else
      {
        Gl.glDisable(Gl.GL_DEPTH_TEST);
      }

      // The defaults GL_GREATER and 0.01 discard fragments whose alpha is 0.01 or less.
      if (mGlAlphaTest)
      {
        Gl.glEnable(Gl.GL_ALPHA_TEST);
        Gl.glAlphaFunc(mGlAlphaFunc, mGlAlphaFuncValue);
      }
      else
      {
        Gl.glDisable(Gl.GL_ALPHA_TEST);
      }

      // mGlWriteToDepthBuffer is compared with GL_TRUE, so it should be GL_TRUE
      // or GL_FALSE.
      Gl.glDepthMask(mGlWriteToDepthBuffer == Gl.GL_TRUE);
      Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER,
          mGlMinFilter);
      Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER,
          mGlMagFilter);
      Gl.glHint(Gl.GL_PERSPECTIVE_CORRECTION_HINT, mGlPerspectiveCorrection);
    }    


  };

}
