/*
 * Builds a four-vertex quad from a 2D bounding box and draws it with immediate-mode OpenGL, either
 * filled or as a closed outline. Positions come from the box's vertices. Texture coordinates are
 * fixed to the corners of the unit square, and normals point diagonally outward in the xy plane.
 * The default constructor uses the box from -1,-1 to 1,1, and all vertices start black.
 */
using System.Drawing;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Drawing.Primitives
{
    public class GLBoundingBox2D
    {
        private Vertex[] mVertices = new Vertex[4];

        public GLBoundingBox2D()
        {
            BoundingBox2D temp = new BoundingBox2D(-1, -1, 1, 1);
            ConstructFromBoundingBox(temp);
        }

        public GLBoundingBox2D(BoundingBox2D BoundingBox)
        {
            ConstructFromBoundingBox(BoundingBox);
        }

        private void ConstructFromBoundingBox(BoundingBox2D Box)
        {
            for (int i = 0; i < 4; i++)
            {
                mVertices[i] = new Vertex();
                mVertices[i].VertexPos = new Vector3f(Box.GetVertex(i));
                mVertices[i].TexCoord[0] = Box.GetVertex(i);
            }

            this.Color = new ColorF(System.Drawing.Color.Black);

            mVertices[0].Normal = new Vector3f(-1, -1, 0);
            mVertices[0].TexCoord[0] = new Vector2f(0, 0);

            mVertices[1].Normal = new Vector3f(1, -1, 0);
            mVertices[1].TexCoord[0] = new Vector2f(1, 0);

            mVertices[2].Normal = new Vector3f(1, 1, 0);
            mVertices[2].TexCoord[0] = new Vector2f(1, 1);

            mVertices[3].Normal = new Vector3f(-1, 1, 0);
            mVertices[3].TexCoord[0] = new Vector2f(0, 1);
        }

        /// <summary>
        /// Setting writes one colour to every vertex; getting reads only vertex 0, which matches
        /// the others unless a vertex is changed directly.
        /// </summary>
        public ColorF Color
        {
            get { return mVertices[0].Color; }
            set
            {
                for (int i = 0; i < mVertices.Length; i++)
                {
                    mVertices[i].Color = value;
                }
            }
        }

        public void GLDraw()
        {
            // All four vertices go into a single GL_QUADS batch, so their order sets the quad's
            // winding.
            Gl.glBegin(Gl.GL_QUADS);
            for (int i = 0; i < 4; i++)
            {
                mVertices[i].GLDraw();
            }
            Gl.glEnd();
        }

        public void GLDrawOutline()
        {
            Gl.glBegin(Gl.GL_LINE_STRIP);
            {
                for (int i = 0; i < 4; i++)
                {
                    mVertices[i].GLDraw();
                }
                // Repeating the first vertex closes the line strip back to the start, giving four
                // edges.
                mVertices[0].GLDraw();
            }
            Gl.glEnd();
        }
    }
}
