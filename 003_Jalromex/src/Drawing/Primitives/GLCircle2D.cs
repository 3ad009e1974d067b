/*
 * Builds a circle as a fan of vertices around the origin and draws it with legacy OpenGL, either
 * filled or as an outline. Each constructor puts a centre at slot 0 and rim points at slots 1 to
 * NumSides, then copies slot 1 into the last slot. Pos and Scale are not baked into the vertex
 * positions. GLDraw and GLDrawOutline apply them as a translate and scale on a pushed matrix, so
 * the same unit vertices serve any centre and radius.
 */
using System;

using System.Drawing;
using Jalromex.Maths;
using Jalromex.Core;

namespace Jalromex.Drawing.Primitives
{
    public class GLCircle2D
    {
        Vertex[] mVertices;

        Vector2f Pos, Scale;

        /// <summary>
        /// Create a unit circle centred at 0,0.
        /// </summary>
        public GLCircle2D()
        {
            // Twelve sides give an angle step of 2π/12, a 30 degree turn per rim vertex.
            int NumSides = 12;
            Scale = Vector2f.Unit;
            mVertices = new Vertex[NumSides + 2];

            for (int i = 1; i < NumSides + 1; i++)
            {
                mVertices[i] = new Vertex(2);
                float CurrAngle = (float)(i - 1) / (float)(NumSides) * (float)Math.PI * 2.0f;
                // X takes the sine and Y the cosine, so vertex 1 sits at (0, 1) and vertex 4, at
                // 90 degrees, sits at (1, 0).
                mVertices[i].VertexPos = new Vector3f((float)Math.Sin(CurrAngle), (float)Math.Cos(CurrAngle), 0.0f);
                mVertices[i].Normal = new Vector3f((float)Math.Sin(CurrAngle), (float)Math.Cos(CurrAngle), 0.0f);
                // Maps the -1..1 position into 0..1, so a sine of 1 becomes 1.0 and a sine of -1
                // becomes 0.
                mVertices[i].TexCoord[0] =
                    new Vector2f(
                        (((float)Math.Sin(CurrAngle) + 1) * 0.5f),
                        (((float)Math.Cos(CurrAngle) + 1) * 0.5f));
                mVertices[i].Color = new ColorF(System.Drawing.Color.White);
            }
            mVertices[0] = new Vertex(2);
            mVertices[0].VertexPos = Vector3f.Zero;
            mVertices[0].Normal = Vector3f.Zero;
            mVertices[0].TexCoord[0] =
                mVertices[0].TexCoord[1] =
                    Vector2f.Unit * 0.5f;
            mVertices[0].Color = new ColorF(System.Drawing.Color.White);
            // Copies the first rim vertex into the last slot to close the fan.
            mVertices[NumSides + 1] = mVertices[1];
        }

        /// <summary>
        /// Creates a circle primitive to specifications.
        /// </summary>
        /// <param name="Center">X/Y center of the circle.</param>
        /// <param name="NumSides">Number of sides of the circle.</param>
        /// <param name="Radius">Radius of the circle.</param>
        /// <param name="color">Color of the circle.</param>
        public GLCircle2D(Vector2f Center, int NumSides, float Radius, ColorF color)
        {
            Pos = Center;
            Scale = Vector2f.Unit * Radius;

            mVertices = new Vertex[NumSides + 2];

            for (int i = 1; i < NumSides + 1; i++)
            {
                mVertices[i] = new Vertex(2);
                // This step divides by NumSides - 1, so the last rim vertex lands on a full turn:
                // with NumSides 5 the angles are 0, 90, 180, 270 and 360 degrees.
                float CurrAngle = (float)(i - 1) / (float)(NumSides - 1) * (float)Math.PI * 2.0f;
                mVertices[i].VertexPos = new Vector3f((float)Math.Sin(CurrAngle), (float)Math.Cos(CurrAngle));
                mVertices[i].Normal = new Vector3f((float)Math.Sin(CurrAngle), (float)Math.Cos(CurrAngle), 0.0f);
                mVertices[i].TexCoord[0] =
                    new Vector2f(
                        (((float)Math.Sin(CurrAngle) + 1) * 0.5f),
                        (((float)Math.Cos(CurrAngle) + 1) * 0.5f));
                // A second coordinate set, made from the 0..1 value scaled by Scale and offset by
                // Center; with radius 10 and Center (100, 50), vertex 1's (0.5, 1) becomes (105,
                // 60).
                mVertices[i].TexCoord[1] =
                    new Vector2f((mVertices[i].TexCoord[0].X * Scale.X),
                                 (mVertices[i].TexCoord[0].Y * Scale.Y)) +
                                 Center;
                mVertices[i].Color = color;
            }

            mVertices[0] = new Vertex(2);
            mVertices[0].VertexPos = Vector3f.Zero;
            mVertices[0].Normal = Vector3f.UnitZ;
            mVertices[0].TexCoord[0] = Vector2f.Unit * 0.5f;
            mVertices[0].TexCoord[1] =
                new Vector2f((mVertices[0].TexCoord[0].X * Scale.X),
                             (mVertices[0].TexCoord[0].Y * Scale.Y)) +
                             Center;
            mVertices[0].Color = color;
            mVertices[NumSides + 1] = mVertices[1];
        }

        public ColorF Color
        {
            // Reads the centre vertex only; the setter writes every slot, including the closing
            // copy.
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
            // Push and pop bracket the translate and scale, so both are undone for whatever is
            // drawn afterwards.
            Tao.OpenGl.Gl.glPushMatrix();
            Tao.OpenGl.Gl.glTranslatef(this.Pos.X, this.Pos.Y, 0);
            Tao.OpenGl.Gl.glScalef(this.Scale.X, this.Scale.Y, 1);
            // The fan uses slot 0 as its hub, and the copy in the last slot joins the final wedge
            // back to the first rim point.
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_TRIANGLE_FAN);
            for (int i = 0; i < mVertices.GetLength(0); i++)
                mVertices[i].GLDraw();
            Tao.OpenGl.Gl.glEnd();
            Tao.OpenGl.Gl.glPopMatrix();
        }

        public void GLDrawOutline()
        {
            Tao.OpenGl.Gl.glPushMatrix();
            Tao.OpenGl.Gl.glTranslatef(this.Pos.X, this.Pos.Y, 0);
            Tao.OpenGl.Gl.glScalef(this.Scale.X, this.Scale.Y, 1);
            Tao.OpenGl.Gl.glBegin(Tao.OpenGl.Gl.GL_LINE_STRIP);
            // Starts at 1 to leave out the centre, then draws vertex 1 once more after the loop so
            // the strip ends where it began.
            for (int i = 1; i < mVertices.GetLength(0); i++)
                mVertices[i].GLDraw();
            mVertices[1].GLDraw();
            Tao.OpenGl.Gl.glEnd();
            Tao.OpenGl.Gl.glPopMatrix();
        }
    }
}
