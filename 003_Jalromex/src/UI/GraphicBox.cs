/*
 * Draws a resizable frame from one square texture cut into nine regions: four fixed-size corners,
 * four stretching edge strips and a stretching centre, all placed around a centre rectangle the
 * caller gives. The region rectangles are derived from the border size and the texture width. Each
 * draw method sets OpenGL texture and blend state, then emits its pieces in one GL_QUADS batch.
 * For each piece it passes the texture region to DrawPrepare and the screen rectangle to DrawQuad.
 * Draw builds a full frame and DrawTab one without a bottom row, while the Inside variants shrink
 * an outer rectangle so the border fits within it.
 */
using SdlDotNet.Graphics;
using Jalromex.Drawing;
using Tao.OpenGl;
using System.Drawing;
using Jalromex.Core;

namespace Jalromex.UI
{
    /// <summary>
    /// Defines a graphical item drawn as a "9" slice.
    /// </summary>
    public class GraphicBox
    {
        /// <summary>
        /// offsets:
        ///   /  \
        /// A|1 2 3
        /// B|4 5 6
        /// C|7 8 9
        ///
        /// +y
        /// |
        /// /--+x
        /// | |
        /// |_|
        /// -y
        /// </summary>

        private GLSprite mDrawingSprite;

        /// <summary>
        /// The uncut border size of the box
        /// </summary>
        private int mBorderSize;

        /// <summary>
        /// The 'size' of the centre piece - texture rect not actual rect
        /// </summary>
        private int mInnerSize;

        /// <summary>
        /// The full texture width/height
        /// </summary>
        private int mTextureSize;

        #region Rectangles
        /// <summary>
        /// Regions are in texture pixels. With a 64-pixel texture and border 16 the inner size is
        /// 32, so TopLeft is (0,0,16,16), Top is (16,0,32,16), TopRight is (48,0,16,16) and
        /// BottomRight is (48,48,16,16).
        /// </summary>
        private Rectangle TopLeft
        {
            get { return new Rectangle(/*offsetX*/ 0, /*offsetY*/ 0, mBorderSize, mBorderSize); }
        }

        private Rectangle Top
        {
            get { return new Rectangle( /*offsetX*/ mBorderSize, /*offsetY*/ 0, mInnerSize, mBorderSize); }
        }

        private Rectangle TopRight
        {
            get { return new Rectangle( /*offsetX*/ mBorderSize + mInnerSize, 0, mBorderSize, mBorderSize); }
        }

        private Rectangle Left
        {
            get { return new Rectangle( /*offsetX*/ 0, mBorderSize, mBorderSize, mInnerSize); }
        }

        private Rectangle Centre
        {
            get { return new Rectangle( /*offsetX*/ mBorderSize, mBorderSize, mInnerSize, mInnerSize); }
        }

        private Rectangle Right
        {
            get { return new Rectangle( /*offsetX*/ mBorderSize + mInnerSize, mBorderSize, mBorderSize, mInnerSize); }
        }

        private Rectangle BottomLeft
        {
            get { return new Rectangle( /*offsetX*/ 0, mBorderSize + mInnerSize, mBorderSize, mBorderSize); }
        }

        private Rectangle Bottom
        {
            get { return new Rectangle(/*offsetX*/ mBorderSize, mBorderSize + mInnerSize, mInnerSize, mBorderSize); }
        }

        private Rectangle BottomRight
        {
            get { return new Rectangle(/*offsetX*/ mBorderSize + mInnerSize, mBorderSize + mInnerSize, mBorderSize, mBorderSize); }
        }
        #endregion

        public int Border
        {
            get
            {
                return mBorderSize;
            }
        }

        public GraphicBox(string textureFilename, int borderSize)
        {
            mDrawingSprite = new GLSprite(new Surface(textureFilename));
            mBorderSize = borderSize;

            // Only the width is used, so the texture is treated as square. The border must be
            // under half of it for mInnerSize to stay positive.
            mTextureSize = (int)(mDrawingSprite.TextureWidth * mDrawingSprite.WidthRatio);
            mInnerSize = mTextureSize - 2 * mBorderSize;
        }

        public GraphicBox(Surface s, int borderSize)
        {
            mDrawingSprite = new GLSprite(s);
            mBorderSize = borderSize;

            mTextureSize = (int)(mDrawingSprite.TextureWidth * mDrawingSprite.WidthRatio);
            mInnerSize = mTextureSize - 2 * mBorderSize;
        }


        /// <summary>
        /// Rectangle is a value type, so these changes touch only the local copy. For Rect
        /// (0,0,100,50) and border 8 the centre becomes (8,8,84,34), which puts the whole frame
        /// inside the original rectangle.
        /// </summary>
        public void DrawInside(Rectangle Rect, ColorF color)
        {
            Rect.X += Border;
            Rect.Y += Border;
            Rect.Width -= 2 * Border;
            Rect.Height -= 2 * Border;

            Draw(Rect, color);
        }

        /// <summary>
        /// Draws at the texture's own border thickness.
        /// </summary>
        public void Draw(Rectangle centreRect, ColorF color)
        {
            Draw(centreRect, color, 1);
        }

        public void Draw(Rectangle centreRect, ColorF color, float borderMultiplier)
        {
            // This texture, blend and colour state stays set after the method returns.
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, mDrawingSprite.TextureId);
            Gl.glColor4f((float)color.R, (float)color.G, (float)color.B, (float)color.A);

            Gl.glBegin(Gl.GL_QUADS);
            {
                Rectangle immediateRect = new Rectangle();
                int l = centreRect.Left;
                int r = centreRect.Right;
                // Screen thickness of the border pieces: border 16 with multiplier 0.5 gives 8,
                // and fractions are truncated. Texture regions are not scaled.
                int b = (int)(mBorderSize * borderMultiplier);
                // The top row sits directly above the centre and is b high, with columns starting
                // at l - b, l and r.
                immediateRect.Y = centreRect.Y - b;
                immediateRect.Height = b;

                mDrawingSprite.DrawPrepare(TopLeft);
                immediateRect.X = l - b;
                immediateRect.Width = b;
                mDrawingSprite.DrawQuad(immediateRect);

                mDrawingSprite.DrawPrepare(Top);
                immediateRect.X = l;
                immediateRect.Width = centreRect.Width;
                mDrawingSprite.DrawQuad(immediateRect);

                mDrawingSprite.DrawPrepare(TopRight);
                immediateRect.X = r;
                immediateRect.Width = b;
                mDrawingSprite.DrawQuad(immediateRect);

                // The middle row spans the centre's own height.
                immediateRect.Y = centreRect.Y;
                immediateRect.Height = centreRect.Height;

                mDrawingSprite.DrawPrepare(Left);
                immediateRect.X = l - b;
                immediateRect.Width = b;
                mDrawingSprite.DrawQuad(immediateRect);

                mDrawingSprite.DrawPrepare(Centre);
                immediateRect.X = l;
                immediateRect.Width = centreRect.Width;
                mDrawingSprite.DrawQuad(centreRect);

                mDrawingSprite.DrawPrepare(Right);
                immediateRect.X = r;
                immediateRect.Width = b;
                mDrawingSprite.DrawQuad(immediateRect);

                // The bottom row starts at centreRect.Bottom, just below the centre.
                immediateRect.Y = centreRect.Bottom;
                immediateRect.Height = b;

                mDrawingSprite.DrawPrepare(BottomLeft);
                immediateRect.X = l - b;
                immediateRect.Width = b;
                mDrawingSprite.DrawQuad(immediateRect);

                mDrawingSprite.DrawPrepare(Bottom);
                immediateRect.X = l;
                immediateRect.Width = centreRect.Width;
                mDrawingSprite.DrawQuad(immediateRect);

                mDrawingSprite.DrawPrepare(BottomRight);
                immediateRect.X = r;
                immediateRect.Width = b;
                mDrawingSprite.DrawQuad(immediateRect);
            }
            Gl.glEnd();
        }

        /// <summary>
        /// Same shrink as DrawInside, but DrawTab draws no bottom row, so a band Border high at the
        /// bottom of Rect is left undrawn.
        /// </summary>
        public void DrawTabInside(Rectangle Rect, ColorF color)
        {
            Rect.X += Border;
            Rect.Y += Border;
            Rect.Width -= 2 * Border;
            Rect.Height -= 2 * Border;

            DrawTab(Rect, color);
        }

        /// <summary>
        /// Draws only the top and middle rows, six pieces in all, always at full border size with
        /// no multiplier, so the shape stays open at the bottom.
        /// </summary>
        public void DrawTab(Rectangle centreRect, ColorF color)
        {
            Gl.glEnable(Gl.GL_TEXTURE_2D);
            Gl.glEnable(Gl.GL_BLEND);
            Gl.glBlendFunc(Gl.GL_SRC_ALPHA, Gl.GL_ONE_MINUS_SRC_ALPHA);
            Gl.glBindTexture(Gl.GL_TEXTURE_2D, mDrawingSprite.TextureId);
            Gl.glColor4f((float)color.R, (float)color.G, (float)color.B, (float)color.A);

            Gl.glBegin(Gl.GL_QUADS);
            {
                mDrawingSprite.DrawPrepare(TopLeft);
                mDrawingSprite.DrawQuad(new Rectangle(centreRect.Left - mBorderSize, centreRect.Y - mBorderSize, mBorderSize, mBorderSize));

                mDrawingSprite.DrawPrepare(Top);
                mDrawingSprite.DrawQuad(new Rectangle(centreRect.Left, centreRect.Y - mBorderSize, centreRect.Width, mBorderSize));

                mDrawingSprite.DrawPrepare(TopRight);
                mDrawingSprite.DrawQuad(new Rectangle(centreRect.Right, centreRect.Y - mBorderSize, mBorderSize, mBorderSize));

                mDrawingSprite.DrawPrepare(Left);
                mDrawingSprite.DrawQuad(new Rectangle(centreRect.Left - mBorderSize, centreRect.Y, mBorderSize, centreRect.Height));

                mDrawingSprite.DrawPrepare(Centre);
                mDrawingSprite.DrawQuad(centreRect);

                mDrawingSprite.DrawPrepare(Right);
                mDrawingSprite.DrawQuad(new Rectangle(centreRect.Right, centreRect.Y, mBorderSize, centreRect.Height));
            }
            Gl.glEnd();
        }
    }
}
