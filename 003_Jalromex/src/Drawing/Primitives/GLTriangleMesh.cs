/*
 * Turns a raw indexed mesh into an array of textured triangles and draws them with OpenGL. The
 * constructor copies the three vertices each raw face indexes into new white Vertex objects. It
 * then looks up the mesh's material in the ModelMaterialData and uses that entry's texture CRC to
 * fetch the surface behind a GLSprite. GLDraw binds that sprite's texture and emits all faces as
 * one triangle batch.
 */
using System.Collections.Generic;
using Tao.OpenGl;
using Jalromex.Drawing;
using Jalromex.Core;

namespace Jalromex.Drawing.Primitives
{
  public class GLTriangleMesh //tri mesh with texture
  {
    public string mMaterialName;
    public GLTriangle[] mFaces;
    public GLSprite mSprite;

    public GLTriangleMesh(ModelMaterialData materialData,
        RawMesh rawMesh,
        Vertex[] mVertices)
    {
      List<GLTriangle> faces = new List<GLTriangle>();
      // Each face holds three indices into mVertices; position, texture coordinates and normal
      // come from the indexed vertex, while colour is always set to white.
      foreach (var rawFace in rawMesh.mTrianglesByIndex)
      {
        Vertex a = new Vertex();
        a.VertexPos = mVertices[rawFace.mVerts[0]].VertexPos;
        a.TexCoord = mVertices[rawFace.mVerts[0]].TexCoord;
        a.Normal = mVertices[rawFace.mVerts[0]].Normal;
        a.Color = new ColorF(System.Drawing.Color.White);
        Vertex b = new Vertex();
        b.VertexPos = mVertices[rawFace.mVerts[1]].VertexPos;
        b.TexCoord = mVertices[rawFace.mVerts[1]].TexCoord;
        b.Normal = mVertices[rawFace.mVerts[1]].Normal;
        b.Color = new ColorF(System.Drawing.Color.White);
        Vertex c = new Vertex();
        c.VertexPos = mVertices[rawFace.mVerts[2]].VertexPos;
        c.TexCoord = mVertices[rawFace.mVerts[2]].TexCoord;
        c.Normal = mVertices[rawFace.mVerts[2]].Normal;
        c.Color = new ColorF(System.Drawing.Color.White);

        faces.Add(new GLTriangle(a, b, c));
      }
      mFaces = faces.ToArray();
      // The Dictionary indexer throws KeyNotFoundException when no material of this name was
      // loaded.
      MaterialEntry mat = materialData.Materials[rawMesh.mMaterialName];
      SdlDotNet.Graphics.Surface s =
          Filing.TextureLoader.Instance.GetTexture(mat.TextureCRC);
      mSprite = new GLSprite(s);
    }

    public void GLDraw()
    {
      Gl.glBindTexture(Gl.GL_TEXTURE_2D, mSprite.TextureId);
      // The filters are set after binding because glTexParameteri applies to the texture currently
      // bound.
      Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MIN_FILTER, Gl.GL_NEAREST);
      Gl.glTexParameteri(Gl.GL_TEXTURE_2D, Gl.GL_TEXTURE_MAG_FILTER, Gl.GL_NEAREST);
      Gl.glBegin(Gl.GL_TRIANGLES);
      for (int i = 0, iEnd = mFaces.Length; i < iEnd; i++)
      {
        mFaces[i].GLDraw();
      }
      Gl.glEnd();
    }
  }
}
