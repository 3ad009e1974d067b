/*
 * Builds an eight-vertex box from a 3D bounding box and draws it with immediate-mode OpenGL,
 * either as six filled quads or as twelve edges. Vertices 0–3 have normals toward -z and vertices
 * 4–7 toward +z, and vertex i+4 shares the x and y normal signs of vertex i. Each normal is the
 * normalised corner diagonal. Both groups use the same texture coordinates, and the colour starts
 * black and is applied to all vertices together.
 */
using System.Drawing;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Drawing.Primitives
{
    public class GLBoundingBox3D
    {
        private Vertex[] mVertices = new Vertex[8];

        public GLBoundingBox3D()
        {
            BoundingBox3D temp = new BoundingBox3D(-1, -1, -1, 1, 1, 1);
            ConstructFromBoundingBox(temp);
        }

        public GLBoundingBox3D(BoundingBox3D BoundingBox)
        {
            ConstructFromBoundingBox(BoundingBox);
        }

        private void ConstructFromBoundingBox(BoundingBox3D Box)
        {
            for (int i = 0; i < 8; i++)
            {
                mVertices[i] = new Vertex();
                mVertices[i].VertexPos = new Vector3f(Box.GetVertex(i));
            }

            // Each normal starts as a corner diagonal such as (-1,-1,-1), which normalised has
            // components of about ±0.577.
            mVertices[0].Normal = new Vector3f(-1, -1, -1);
            mVertices[0].Normal.Normalize();
            mVertices[0].TexCoord[0] = new Vector2f(0, 1);

            mVertices[1].Normal = new Vector3f(1, -1, -1);
            mVertices[1].Normal.Normalize();
            mVertices[1].TexCoord[0] = new Vector2f(1, 1);

            mVertices[2].Normal = new Vector3f(1, 1, -1);
            mVertices[2].Normal.Normalize();
            mVertices[2].TexCoord[0] = new Vector2f(1, 0);

            mVertices[3].Normal = new Vector3f(-1, 1, -1);
            mVertices[3].Normal.Normalize();
            mVertices[3].TexCoord[0] = new Vector2f(0, 0);

            mVertices[4].Normal = new Vector3f(-1, -1, 1);
            mVertices[4].Normal.Normalize();
            mVertices[4].TexCoord[0] = new Vector2f(0, 1);

            mVertices[5].Normal = new Vector3f(1, -1, 1);
            mVertices[5].Normal.Normalize();
            mVertices[5].TexCoord[0] = new Vector2f(1, 1);


            mVertices[6].Normal = new Vector3f(1, 1, 1);
            mVertices[6].Normal.Normalize();
            mVertices[6].TexCoord[0] = new Vector2f(1, 0);


            mVertices[7].Normal = new Vector3f(-1, 1, 1);
            mVertices[7].Normal.Normalize();
            mVertices[7].TexCoord[0] = new Vector2f(0, 0);

            this.Color = new ColorF(System.Drawing.Color.Black);
        }

        public ColorF Color
        {
            // The getter reads vertex 0 only; the setter keeps all eight in step.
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
            Gl.glBegin(Gl.GL_QUADS);
            for (int i = 0; i < 4; i++)
            {
                mVertices[i].GLDraw();
            }
            Gl.glEnd();

            // The second group is walked from 7 down to 4, the reverse of the first, so the two
            // end quads wind in opposite directions over the same x and y layout.
            Gl.glBegin(Gl.GL_QUADS);
            for (int i = 7; i > 3; i--)
            {
                mVertices[i].GLDraw();
            }
            Gl.glEnd();

            // The remaining four quads are the sides, each joining two vertices from the first
            // group with their partners four indices higher.
            Gl.glBegin(Gl.GL_QUADS);
            mVertices[0].GLDraw();
            mVertices[3].GLDraw();
            mVertices[7].GLDraw();
            mVertices[4].GLDraw();
            Gl.glEnd();

            Gl.glBegin(Gl.GL_QUADS);
            mVertices[1].GLDraw();
            mVertices[5].GLDraw();
            mVertices[6].GLDraw();
            mVertices[2].GLDraw();
            Gl.glEnd();

            Gl.glBegin(Gl.GL_QUADS);
            mVertices[0].GLDraw();
            mVertices[4].GLDraw();
            mVertices[5].GLDraw();
            mVertices[1].GLDraw();
            Gl.glEnd();

            Gl.glBegin(Gl.GL_QUADS);
            mVertices[3].GLDraw();
            mVertices[7].GLDraw();
            mVertices[6].GLDraw();
            mVertices[2].GLDraw();
            Gl.glEnd();
        }

        public void GLDrawOutline()
        {
            // Draw a line box
            Gl.glBegin(Gl.GL_LINE_STRIP);
            {
                for (int i = 0; i < 4; i++)
                {
                    mVertices[i].GLDraw();
                }

                mVertices[0].GLDraw();
            }
            Gl.glEnd();

            // A second closed loop over vertices 4–7, again repeating its first vertex to close
            // it.
            Gl.glBegin(Gl.GL_LINE_STRIP);
            {
                for (int i = 4; i < 8; i++)
                {
                    mVertices[i].GLDraw();
                }
                mVertices[4].GLDraw();
            }
            Gl.glEnd();

            // Draw vertical lines
            Gl.glBegin(Gl.GL_LINES);
            {
                // GL_LINES takes vertices in pairs, so each pass adds one segment from vertex i to
                // vertex i+4, giving the four edges between the groups.
                for (int i = 0; i < 4; i++)
                {
                    mVertices[i].GLDraw();
                    mVertices[i + 4].GLDraw();
                }
            }
            Gl.glEnd();
        }
    }
}
