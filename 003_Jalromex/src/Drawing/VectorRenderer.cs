using System.Drawing;
using Tao.OpenGl;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
    /// <summary>
    /// Untextured debug lines, drawn at once in the current projection.
    /// </summary>
    public static class VectorRenderer
    {
        public static void DrawLineNow(Vector3f from, Vector3f to, Color color)
        {
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glColor4ub(color.R, color.G, color.B, color.A);
            Gl.glBegin(Gl.GL_LINES);
            Gl.glVertex3f(from.X, from.Y, from.Z);
            Gl.glVertex3f(to.X, to.Y, to.Z);
            Gl.glEnd();
        }

        public static void DrawRectNow(Rectangle rect, Color color)
        {
            Gl.glDisable(Gl.GL_TEXTURE_2D);
            Gl.glColor4ub(color.R, color.G, color.B, color.A);
            Gl.glBegin(Gl.GL_LINE_LOOP);
            Gl.glVertex2i(rect.Left, rect.Top);
            Gl.glVertex2i(rect.Right, rect.Top);
            Gl.glVertex2i(rect.Right, rect.Bottom);
            Gl.glVertex2i(rect.Left, rect.Bottom);
            Gl.glEnd();
        }

        /// <summary>
        /// Nothing waits to be drawn here: the callers draw at once through the Now methods.
        /// </summary>
        public static void Render()
        {
        }
    }
}
