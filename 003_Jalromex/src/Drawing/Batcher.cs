using System.Collections.Generic;
using System.Drawing;
using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Filing;
using Jalromex.Maths;

namespace Jalromex.Drawing
{
    /// <summary>
    /// Keeps one Blitter per texture for opaque quads and one for translucent quads, and draws
    /// them all in Flush: the opaque ones first, then the translucent ones blended over them.
    /// Blending stays on after Flush: text drawn straight through a font's own blitter needs it.
    /// </summary>
    public class Batcher
    {
        private static Batcher mInstance = new Batcher();
        public static Batcher Instance { get { return mInstance; } }

        private Dictionary<long, Blitter> mBlitters = new Dictionary<long, Blitter>();
        private Dictionary<long, Blitter> mAlphaBlitters = new Dictionary<long, Blitter>();

        private Batcher()
        {
        }

        private static Blitter Get(Dictionary<long, Blitter> blitters, long crc)
        {
            lock (blitters)
            {
                Blitter blitter;
                if (!blitters.TryGetValue(crc, out blitter))
                {
                    blitter = new Blitter(crc);
                    blitters.Add(crc, blitter);
                }
                return blitter;
            }
        }

        public Blitter Blitter(long crc)
        {
            return Get(mBlitters, crc);
        }

        public Blitter Blitter(TextureHandle handle)
        {
            return Get(mBlitters, handle.crc);
        }

        public Blitter AlphaBlitter(long crc)
        {
            return Get(mAlphaBlitters, crc);
        }

        /// <summary>
        /// A quad goes to the translucent blitter when any corner's alpha is below 1.
        /// </summary>
        public void Draw(long crc, Vector3f[] verts, Vector2f[] texcoords, ColorF[] colors)
        {
            bool alpha = false;
            for (int i = 0; i < 4; i++)
                alpha |= colors[i].A < 1f;
            Get(alpha ? mAlphaBlitters : mBlitters, crc).Draw(verts, texcoords, colors);
        }

        public void Draw(TextureHandle handle, Vector3f[] verts, Vector2f[] texcoords, ColorF color)
        {
            Get(color.A < 1f ? mAlphaBlitters : mBlitters, handle.crc).Draw(verts, texcoords, color);
        }

        public void Blit(TextureHandle handle, Rectangle source, Rectangle dest, Color color, float zoom, bool flipX, bool flipY, int rotations)
        {
            Blit(handle, source, dest, 0f, color, zoom, flipX, flipY, rotations);
        }

        public void Blit(TextureHandle handle, Rectangle source, Rectangle dest, float z, Color color, float zoom, bool flipX, bool flipY, int rotations)
        {
            Get(color.A < 255 ? mAlphaBlitters : mBlitters, handle.crc).Draw(source, dest, z, color, zoom, flipX, flipY, rotations);
        }

        public void Flush()
        {
            lock (mBlitters)
            {
                foreach (Blitter blitter in mBlitters.Values)
                    blitter.Flush();
            }
            lock (mAlphaBlitters)
            {
                Gl.glEnable(Gl.GL_BLEND);
                Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
                foreach (Blitter blitter in mAlphaBlitters.Values)
                    blitter.Flush();
            }
        }
    }
}
