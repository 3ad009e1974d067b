namespace Jalromex.Drawing.Primitives
{
  /// <summary>
  /// Three vertices sent inside the caller's glBegin(GL_TRIANGLES).
  /// </summary>
  public class GLTriangle
  {
    private Vertex[] mVertices;

    public GLTriangle(Vertex a, Vertex b, Vertex c)
    {
      mVertices = new Vertex[] { a, b, c };
    }

    public void GLDraw()
    {
      for (int i = 0; i < 3; i++)
      {
        mVertices[i].GLDraw();
      }
    }
  }
}
