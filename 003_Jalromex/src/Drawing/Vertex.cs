/*
 * Holds one vertex's position, normal, colour and one texture coordinate per texture layer, and
 * sends them to OpenGL in immediate mode. GLDraw issues texture coordinates, normal and colour
 * before the position, because glVertex3f emits the vertex with the attributes current at that
 * moment; it belongs between glBegin and glEnd.
 */
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
  public class Vertex
  {
    private Vector3f mVertexPos;
    public Vector3f VertexPos { get { return mVertexPos; } set { mVertexPos = value; } }
    private Vector3f mNormal;
    public Vector3f Normal { get { return mNormal; } set { mNormal = value; } }
    private ColorF mColor;
    public ColorF Color { get { return mColor; } set { mColor = value; } }
    private int mNumTextureLayers;
    public int NumTextureLayers { get { return mNumTextureLayers; } set { mNumTextureLayers = value; } }
    private Vector2f[] mTexCoord;
    public Vector2f[] TexCoord { get { return mTexCoord; } set { mTexCoord = value; } }

    /// <summary>
    /// Defaults to one texture layer, so TexCoord has a single slot.
    /// </summary>
    public Vertex()
    {
      mVertexPos = new Vector3f();
      mNormal = new Vector3f();
      mColor = new ColorF();
      mNumTextureLayers = 1;
      mTexCoord = new Vector2f[mNumTextureLayers];
    }

    public Vertex(int numTextureLayers)
    {
      mVertexPos = new Vector3f();
      mNormal = new Vector3f();
      mColor = new ColorF();
      mNumTextureLayers = numTextureLayers;
      mTexCoord = new Vector2f[mNumTextureLayers];
    }

    public void GLDraw()
    {
      // With more than one layer, each layer goes through glMultiTexCoord2f; one layer uses plain
      // glTexCoord2f. With zero layers TexCoord is empty, so the single-layer call indexes slot 0
      // and throws.
      if (mNumTextureLayers > 1)
      {
        for (int layer = 0; layer < mNumTextureLayers; layer++)
        {
          GLDrawTextureCoord(layer);
        }
      }
      else
      {
        GLDrawTextureCoord();
      }
      GLDrawNormal();
      GLDrawColor();
      GLDrawVertex();
    }

    public void GLDrawVertex()
    {
      Gl.glVertex3f(mVertexPos.X, mVertexPos.Y, mVertexPos.Z);
    }
    public void GLDrawNormal()
    {
      Gl.glNormal3f(mNormal.X, mNormal.Y, mNormal.Z);
    }

    public void GLDrawColor()
    {
      Gl.glColor4f(mColor.R, mColor.G, mColor.B, mColor.A);
    }

    public void GLDrawTextureCoord()
    {
      Gl.glTexCoord2f(mTexCoord[0].X, mTexCoord[0].Y);
    }

    public void GLDrawTextureCoord(int layerNumber)
    {
      // The texture unit enums are consecutive, so layer 1 selects GL_TEXTURE1_ARB.
      Gl.glMultiTexCoord2f(Gl.GL_TEXTURE0_ARB + layerNumber,
          mTexCoord[layerNumber].X, mTexCoord[layerNumber].Y);
    }

  }
}
