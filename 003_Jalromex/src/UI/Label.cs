using System.Drawing;
using Jalromex.Core;
using Jalromex.Debugging;
using Jalromex.Drawing;
using Jalromex.Drawing.Primitives;
using Jalromex.Entities;
using Jalromex.Filing;
using Jalromex.Input;
using Jalromex.Maths;

namespace Jalromex.UI
{
    /// <summary>
    /// Label class. A label is a widget that can display string of text.
    /// </summary>
    public class Label : Widget
    {


        /// <summary>
        /// A null Text skips text drawing entirely; an empty string still goes through the font
        /// calls.
        /// </summary>
        private string mText = null;

        /// <summary>
        /// The size of the text in the label. 
        /// </summary>
        public float TextSize
        {
            get
            {
                return mTextSize;
            }
            set { mTextSize = value; }
        }

        /// <summary>
        /// Gets and sets the text of the label.
        /// </summary>
        public string Text
        {
            get { return mText; }
            set { mText = value; }
        }


        float mTextSize = 1.0f;

        /// <summary>
        /// The colour of the text drawn by the label.
        /// </summary>
        public ColorF TextColour
        {
            get
            {
                return mTextColour;
            }
            set { mTextColour = value; }
        }

        /// <summary>
        /// Default text colour is opaque black.
        /// </summary>
        ColorF mTextColour = new ColorF(0, 0, 0, 1.0f);

        /// <summary>
        /// Gets and sets the horizontal text alignment of the label.
        /// </summary>
        public BitmapFont.HorizontalJustification AlignH
        {
            get { return mAlignH; }
            set { mAlignH = value; }
        }

        BitmapFont.HorizontalJustification mAlignH = BitmapFont.HorizontalJustification.Centre;

        /// <summary>
        /// Gets and sets the vertical text alignment of the label.
        /// </summary>
        public BitmapFont.VerticalJustification AlignV
        {
            get { return mAlignV; }
            set { mAlignV = value; }
        }

        BitmapFont.VerticalJustification mAlignV = BitmapFont.VerticalJustification.Centre;

        /// <summary>
        /// Create a label.
        /// Usually used in conjunction with the UI class, rather than by itself.
        /// </summary>
        /// <param name="manager">Top level UI widget.</param>
        /// <param name="parent">Widget's parent</param>
        /// <param name="rect">Local boundaries of the widget.</param>
        public Label(UI manager, Widget parent, Rectangle rect)
            : base(manager, parent, rect)
        {
            Name = "Label";
        }

        /// <summary>
        /// Draws the label to the screen.
        /// </summary>
        public override void Draw()
        {
            // No concept of drawing order at this level. Can be overwritted
            // by derived classes.
            base.Draw();

            ColorF col;

            // Draw the label text
            if (Text != null)
            {
                Vector2i wp = WorldPosition;
                col = mTextColour;
                // Text alpha is scaled by the widget's DrawAlpha, so a label at half alpha with an
                // opaque colour draws its text at alpha 0.5.
                col.A *= DrawAlpha;

                // Formatting codes are stripped for the width measurement only; the raw Text is
                // still passed to Draw below so the font can apply them.
                string text = MyFont.Deformat(Text);

                // labX and labY centre the text inside the label by hand, but neither is used:
                // placement comes from mAlignH and mAlignV in the Draw call.
                int labX = Width / 2;
                labX -= MyFont.GetStringWidth(text, mTextSize) / 2;

                int labY = Height / 2;
                labY -= (int)MyFont.GetLineHeight(mTextSize) / 2;

                MyFont.Draw(Text,
                            new RectangleF(wp.X, wp.Y, mLocalRect.Width, mLocalRect.Height),
                            mAlignH, mAlignV, 0, col, mTextSize, true);

                // Flushing here makes the text reach the screen before anything drawn after this
                // label, so batched widgets cannot end up over or under it out of order.
                Batcher.Instance.Flush();
            }
        }
    }
}
