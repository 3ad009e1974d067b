/*
 * A clickable UI element driven by the mouse messages it receives. ReceiveMessage turns those
 * messages into highlighted and pressed flags. Draw reads the flags to choose a colour and a base
 * image, or draws a custom image instead, then draws the text and the children on top. A release
 * over the button sends OnReleasedMessage through the Manager only if a press came first and the
 * mouse has not left in between.
 */
using System.Drawing;
using SdlDotNet.Graphics;
using Jalromex.Core;
using Jalromex.Drawing;

namespace Jalromex.UI
{
    /// <summary>
    /// A button showing text or an image, coloured by its state, that sends OnReleasedMessage
    /// when the mouse is released over it after pressing it.
    /// </summary>
    public class Button : Widget
    {
        private string mText;
        private string mImage;
        /// <summary>
        /// Built lazily from mImage in Draw and kept until Image is set again.
        /// </summary>
        private GLSprite mSprite;
        private bool mHighlighted;
        private bool mPressed;

        public bool TextUsesButtonColour;
        public bool Inert;
        public ColorF NeutralColor = new ColorF(1.0f, 1.0f, 1.0f, 1.0f);
        public ColorF HighlightedColor = new ColorF(1.0f, 1.0f, 1.0f, 1.0f);
        public ColorF PressedColor = new ColorF(1.0f, 1.0f, 1.0f, 1.0f);
        public BitmapFont.HorizontalJustification HorizTextJust = BitmapFont.HorizontalJustification.Centre;
        public BitmapFont.VerticalJustification VertTextJust = BitmapFont.VerticalJustification.Centre;
        public UiEventArgs OnReleasedMessage;

        public Button(UI manager, Widget parent, Rectangle localRect)
            : base(manager, parent, localRect)
        {
            Name = "Button";
        }

        public string Text
        {
            get { return mText; }
            set { mText = value; }
        }

        /// <summary>
        /// The file of the image drawn in place of the base button image; loaded on first draw.
        /// </summary>
        public string Image
        {
            get { return mImage; }
            set
            {
                mImage = value;
                // Drops the cached sprite so that the next Draw loads the new file.
                mSprite = null;
            }
        }

        /// <summary>
        /// An inert button shows no state and sends nothing.
        /// </summary>
        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            if (message is OnMouseEventArgs && !Inert)
            {
                // A move also highlights the button, so the highlight is set even without an enter
                // message.
                if (message is OnMouseEnterArgs || message is OnMouseMoveArgs)
                {
                    mHighlighted = true;
                }
                else if (message is OnMouseExitArgs)
                {
                    mHighlighted = false;
                    // Leaving clears the press, so pressing, moving out and then releasing sends
                    // nothing, even after coming back in.
                    mPressed = false;
                }
                else if (message is OnMouseClickArgs)
                {
                    mPressed = true;
                }
                else if (message is OnMouseReleaseArgs)
                {
                    // A hidden button that is still fading out shows its state but sends nothing.
                    if (mPressed && !Hidden && OnReleasedMessage != null)
                    {
                        Manager.SendMessage(this, OnReleasedMessage);
                    }
                    mPressed = false;
                }
                // Every mouse message stops here. Non-mouse messages, or any message to an inert
                // button, go to the base, which reports them unhandled.
                return true;
            }

            return base.ReceiveMessage(SourceWidget, message);
        }

        public override void Draw()
        {
            // Pressed wins over highlighted.
            ColorF col = mPressed ? PressedColor : (mHighlighted ? HighlightedColor : NeutralColor);
            // Ties the colour to the fade: an alpha of 1.0 at DrawAlpha 0.5 is drawn at 0.5.
            col.A *= DrawAlpha;
            Rectangle rect = WorldRect;

            if (mImage != null)
            {
                if (mSprite == null)
                    mSprite = new GLSprite(new Surface(mImage));
                mSprite.Draw(mSprite.Surface.Rectangle, rect, col.GetColor(), false, false, 0);
            }
            else
            {
                GraphicBox box = mPressed ? Manager.BaseButtonPressedImage : (mHighlighted ? Manager.BaseButtonHighlightImage : Manager.BaseButtonImage);
                if (box != null)
                {
                    // The base image is tinted by both the UI's window colour and the state
                    // colour.
                    ColorF boxCol = Manager.WindowColour * col;
                    box.DrawInside(rect, boxCol);
                }
            }

            if (!string.IsNullOrEmpty(mText))
            {
                // Text stays white unless it takes the state colour, but it always fades with
                // DrawAlpha.
                ColorF textCol = TextUsesButtonColour ? col : new ColorF(1.0f, 1.0f, 1.0f, DrawAlpha);
                // A pressed button draws its text lower by PressedOffsetY.
                int offsetY = mPressed ? Manager.PressedOffsetY : 0;
                MyFont.Draw(mText, new RectangleF(rect.X, rect.Y + offsetY, rect.Width, rect.Height),
                    HorizTextJust, VertTextJust, 0, textCol, 1.0f, true);
                Batcher.Instance.Flush();
            }

            base.Draw();
        }
    }
}
