using System.Drawing;
using SdlDotNet.Graphics;
using Tao.OpenGl;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
    /// <summary>
    /// Draws rectangles of a GLSurface's texture. Source rectangles are in pixels; a negative
    /// width or height mirrors the source.
    /// </summary>
    public class GLSprite : GLSurface
    {
        /// <summary>
        /// Texture coordinates of the last DrawPrepare: top-left, top-right, bottom-right,
        /// bottom-left.
        /// </summary>
        public Vector2f[] corners = new Vector2f[4];

        public GLSprite(Surface surface) : base(surface)
        {
        }

        /// <summary>
        /// One texel as a texture coordinate.
        /// </summary>
        public float PixelWidth { get { return 1.0f / TextureWidth; } }
        public float PixelHeight { get { return 1.0f / TextureHeight; } }

        public void DrawPrepare(Rectangle source)
        {
            DrawPrepare(source, false, false, 0);
        }

        /// <summary>
        /// Fills corners for the source rectangle, mirrored as asked and then turned clockwise by
        /// quarter turns.
        /// </summary>
        public void DrawPrepare(Rectangle source, bool flipX, bool flipY, int rotations)
        {
            float l = source.Left * PixelWidth;
            float r = source.Right * PixelWidth;
            float t = source.Top * PixelHeight;
            float b = source.Bottom * PixelHeight;
            if (flipX) { float f = l; l = r; r = f; }
            if (flipY) { float f = t; t = b; b = f; }
            Vector2f[] unturned = { new Vector2f(l, t), new Vector2f(r, t), new Vector2f(r, b), new Vector2f(l, b) };
            for (int i = 0; i < 4; i++)
                corners[i] = unturned[(i - rotations) & 3];
        }

        /// <summary>
        /// Sends the prepared corners as one quad; call between glBegin(GL_QUADS) and glEnd.
        /// </summary>
        public void DrawQuad(Rectangle dest)
        {
            Gl.glTexCoord2f(corners[0].X, corners[0].Y);
            Gl.glVertex2i(dest.Left, dest.Top);
            Gl.glTexCoord2f(corners[1].X, corners[1].Y);
            Gl.glVertex2i(dest.Right, dest.Top);
            Gl.glTexCoord2f(corners[2].X, corners[2].Y);
            Gl.glVertex2i(dest.Right, dest.Bottom);
            Gl.glTexCoord2f(corners[3].X, corners[3].Y);
            Gl.glVertex2i(dest.Left, dest.Bottom);
        }

        public void Draw(Rectangle source, Rectangle dest, Color color, bool flipX, bool flipY)
        {
            Draw(source, dest, color, flipX, flipY, 0);
        }

        /// <summary>
        /// Draws one tinted, alpha-blended quad at once.
        /// </summary>
        public void Draw(Rectangle source, Rectangle dest, Color color, bool flipX, bool flipY, int rotations)
        {
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, TextureId);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glColor4ub(color.R, color.G, color.B, color.A);
            DrawPrepare(source, flipX, flipY, rotations);
            Gl.glBegin(Gl.GL_QUADS);
            DrawQuad(dest);
            Gl.glEnd();
        }
    }
}
