/*
 * Builds a flat band between an inner and outer arc as a triangle strip on the unit circle, drawn
 * translated to Pos and scaled by Scale. Even vertices lie on the outer edge, and each following
 * odd one is that point pulled in by InnerRadiusFraction; the fill and both outline modes rely on
 * this pairing.
 */
using System;
using Tao.OpenGl;
using Jalromex.Maths;
using Jalromex.Core;

namespace Jalromex.Drawing.Primitives
{
	public class GLArcSegment
	{
		public Vertex[] Vertices { get { return mVertices; } 	set { mVertices = value;	} }
		public Vector2f Pos		 { get { return mPos; } 		set { mPos = value; 		} }
		public Vector2f Scale 	 { get { return mScale; }		set { mScale = value;		} }

		/// <summary>
		/// Centres the arc on MidAngle: mid 0 with spread pi/2 gives start -pi/4 and end pi/4.
		/// </summary>
		public static GLArcSegment GiveArcDrawnFromMidAngle(Vector2f Center, Vector2f Scale, float MidAngle, float SpreadAngle, float InnerRadiusFraction, int NumSides, ColorF color)
		{
			float StartAngle = MidAngle - SpreadAngle * 0.5f;
			float EndAngle = MidAngle + SpreadAngle * 0.5f;
			return new GLArcSegment(Center, Scale, StartAngle, EndAngle, InnerRadiusFraction, NumSides, color);
		}

		public GLArcSegment(Vector2f Center, Vector2f Scale, float StartAngle, float EndAngle, float InnerRadiusFraction, int NumSides, ColorF color)
		{
			mPos = Center;
			mScale = Scale;

			// NumSides steps need NumSides + 1 outer points, each with one inner partner, so
			// NumSides 4 gives 10 vertices.
			mVertices = new Vertex[(NumSides + 1) * 2];
			for (int i = mVertices.GetLength(0), j = 0; j < i; j++)
			{
				if (j % 2 == 0)
				{
					mVertices[j] = new Vertex(2);
					// j / 2 is integer division, so each outer point takes its step number: with 4
					// sides, j = 4 gives fraction 0.5.
					float lerp = Utils.Lerp(StartAngle, EndAngle, (float)(j / 2)/ (float)NumSides);
					// Sin for x and cos for y put angle 0 straight up on +Y, with growing angles
					// turning toward +X.
					mVertices[j].VertexPos = new Vector3f((float)Math.Sin(lerp), (float)Math.Cos(lerp));
					mVertices[j].Normal = new Vector3f((float)Math.Sin(lerp), (float)Math.Cos(lerp), 0);
					mVertices[j].TexCoord[0] = mVertices[j].TexCoord[1] = new Vector2f((float)( Math.Sin(lerp) + 1.0) * 0.5f, (float)(Math.Cos(lerp) + 1.0) * 0.5f);
					mVertices[j].Color = color;
				}
				else
				{
					mVertices[j] = new Vertex(2);
					mVertices[j].VertexPos = mVertices[j - 1].VertexPos * InnerRadiusFraction;
					// The inner normal keeps Z but reverses the XY direction, so it points toward
					// the centre.
					mVertices[j].Normal = new Vector3f(-mVertices[j - 1].Normal.XY, mVertices[j - 1].Normal.Z);
					mVertices[j].TexCoord[0] = mVertices[j].TexCoord[1] = mVertices[j - 1].TexCoord[0];
					mVertices[j].Color = color;
				}
			}
		}

		public ColorF Color
		{
			get
			{
				return mVertices[0].Color;
			}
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
			Gl.glPushMatrix();
			Gl.glTranslatef(Pos.X, Pos.Y, 0);
			Gl.glScalef(Scale.X, Scale.Y, 1);

			Gl.glBegin(Gl.GL_TRIANGLE_STRIP);
			for (int i = 0; i < mVertices.GetLength(0); i++)
			{
				mVertices[i].GLDraw();
			}
			Gl.glEnd();
			Gl.glPopMatrix();
		}

		/// <summary>
		/// Each edge is drawn as its own loop, so the closing segment of each loop joins that arc's
		/// two ends.
		/// </summary>
		public void GLDrawOutline()
		{
			Gl.glPushMatrix();
			Gl.glTranslatef(mPos.X, mPos.Y, 0);
			Gl.glScalef(mScale.X, mScale.Y, 1);

			Gl.glBegin(Gl.GL_LINE_LOOP);
			for (int i = 0; i < mVertices.GetLength(0); i++)
			{
				if (i % 2 == 0)
				{
					mVertices[i].GLDraw();
				}
			}
			Gl.glEnd();

			Gl.glBegin(Gl.GL_LINE_LOOP);
			for (int i = 0; i < mVertices.GetLength(0); i++)
			{
				if (i % 2 == 1)
				{
					mVertices[i].GLDraw();
				}
			}
			Gl.glEnd();

			Gl.glPopMatrix();
		}

		public void GLDrawOutlineIncludingEdges()
		{
			Gl.glPushMatrix();
			Gl.glTranslatef(mPos.X, mPos.Y, 0);
			Gl.glScalef(mScale.X, mScale.Y, 1);

			Gl.glBegin(Gl.GL_LINE_LOOP);
			for (int i = 0; i < mVertices.GetLength(0) ; i++)
			{
				if (i % 2 == 0)
				{
					mVertices[i].GLDraw();
				}
			}
			Gl.glEnd();

			Gl.glBegin(Gl.GL_LINE_LOOP);
			for (int i = 0; i < mVertices.GetLength(0); i++)
			{
				if (i % 2 == 1)
				{
					mVertices[i].GLDraw();
				}
			}
			Gl.glEnd();


			// Adds the two radial edges: vertices 0 and 1 are the start angle's outer and inner
			// pair, and the last two are the end angle's.
			Gl.glBegin(Gl.GL_LINES);
			mVertices[0].GLDraw();
			mVertices[1].GLDraw();
			mVertices[mVertices.GetLength(0) - 2].GLDraw();
			mVertices[mVertices.GetLength(0) - 1].GLDraw();
			Gl.glEnd();

			Gl.glPopMatrix();
		}

		Vertex[] mVertices;
		Vector2f mPos;
		Vector2f mScale;
	}
}
