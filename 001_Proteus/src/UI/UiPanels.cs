/*
 * Provides the base panels for the title-screen UI. ProteusPanel builds buttons and labels inside
 * its pane and turns each rectangle into anchor offsets, so widgets stay put when the panel
 * resizes. TitleScreenPage is a fixed, full-screen panel. It passes button commands to the title
 * state as a pending command and forwards resize messages to its own OnResize. The credits page is
 * one invisible full-page button that sends "close".
 */
using Jalromex.Core;
using Jalromex.UI;
using Jalromex.Drawing;
using SdlDotNet.Graphics;
using System.Drawing;
using Jalromex.Audio;
using Proteus.Game;
using Proteus.World;
using Tao.OpenGl;

namespace Proteus.UI
{
    /// <summary>
    /// Superclass for UI panels on the title screen. 
    /// </summary>
    public abstract class TitleScreenPage : ProteusPanel
    {
        public TitleScreenPage(GameState_Title state, Jalromex.UI.UI ui)
            : base(ui, null, Video.Screen.Rectangle)
        {
            mState = state;
            Moveable = false;
            AlwaysOnTop = false;
            Resizeable = false;
            AnchorH = AnchorH.Left;
            AnchorV = AnchorV.Top;
        }

        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            // Every command message is consumed here without reaching the base class. Only
            // "previous" and "next" are left out of PendingUiCommand, which the title state reads
            // and acts on.
            if (message is InterfaceCommandEventArgs)
            {
                InterfaceCommandEventArgs command = (message as InterfaceCommandEventArgs);
                switch (command.mCmd)
                {
                    case "previous":
                    case "next":
                        // ignore these, handled by state itself
                        break;
                    default:
                        mState.PendingUiCommand = command.mCmd;
                        break;
                }
                return true; // message consumed
            }
            else if (message is OnResizeEventArgs)
            {
                // Resize is forwarded to the page and then still passed to the base window.
                OnResize();
            }
            return base.ReceiveMessage(SourceWidget, message);
        }

        public abstract void InitButtons();

        protected const int buttonSize = 32;
        public const int margin = 8;
        protected const int buttonSpacing = 8;
        protected Proteus.Game.GameState_Title mState;

        public virtual void OnResize()
        {
        }
    }

    public class TSP_Credits : TitleScreenPage
    {
        public TSP_Credits(GameState_Title state, Jalromex.UI.UI ui)
            : base(state, ui)
        {
        }

        public override void InitButtons()
        {
            // An empty-text button the size of the whole page, so a click released anywhere sends
            // "close".
            AddButtonText("", "", "close", new Rectangle(0, 0, Width, Height), AnchorH.Center, AnchorV.Center);
        }

        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            return base.ReceiveMessage(SourceWidget, message);
        }
    }


    public class ProteusPanel : Window
    {
        protected ColorF mButtonColor = new ColorF(0.7f, 0.7f, 0.7f, 1);
        public ProteusPanel(Jalromex.UI.UI manager, Widget parent, Rectangle rect)
            : base(manager, parent, rect, false)
        {
        }

        // Anchor a widget correctly.
        protected void AnchorWidget(Widget w, AnchorH anh, AnchorV anv)
        {
            if (anh == AnchorH.Center)
            {
                // Half the panel width minus half the widget width. It goes negative when the
                // widget is wider than the panel, and then it is flipped onto the left offset.
                int leftPad = Width / 2 - w.Width / 2;
                if (leftPad < 0)
                {
                    w.AnchorOffsetLeft = (uint)(-leftPad);
                    w.AnchorOffsetRight = 0;
                }
                else
                {
                    w.AnchorOffsetLeft = 0;
                    w.AnchorOffsetRight = (uint)leftPad;
                }
            }
            w.AnchorH = anh;
        }

        protected Button AddButtonText(string text, string tooltip, string message, Rectangle rect, AnchorH anh, AnchorV anv)
        {
            // A width of -1 asks for the button to be sized to its text.
            if (rect.Width == -1)
                rect.Width = Pane.Manager.Font.GetStringWidthNoFormatting(text);
            Button btn = CreateButton(rect, anh, anv);
            btn.Text = text;
            btn.TextUsesButtonColour = true;
            // The release message is addressed to this panel, so it arrives at ReceiveMessage.
            btn.OnReleasedMessage = new InterfaceCommandEventArgs(message).WithDestinationWidget(this);
            btn.Tooltip = tooltip;
            return btn;
        }

        protected Button AddButton(string image, string tooltip, string message, Rectangle rect, AnchorH anh, AnchorV anv)
        {
            Button btn = CreateButton(rect, anh, anv);
            btn.Image = "resources/bitmaps/" + image + ".png";
            btn.OnReleasedMessage = new InterfaceCommandEventArgs(message).WithDestinationWidget(this);
            btn.Tooltip = tooltip;
            return btn;
        }

        private Button CreateButton(Rectangle rect, AnchorH anh, AnchorV anv)
        {
            // A negative coordinate is measured back from the far edge. X = -8 with width 32 in a
            // 640-wide pane gives 640 − 32 − 8 = 600.
            if (rect.X < 0)
                rect.X += Pane.Width - rect.Width;
            if (rect.Y < 0)
                rect.Y += Pane.Height - rect.Height;

            Button btn = new Button(Manager, Pane, rect);
            btn.PressedColor = new ColorF(0.8f, 0.8f, 0.8f, 1);
            btn.NeutralColor = mButtonColor;
            btn.HighlightedColor = new ColorF(1, 1, 1, 1);
            Pane.AddWidget(btn);
            // set up anchor settings. if center, convert x offset to appropriate left/right and clear other, and same for top/bottom.
            btn.AnchorH = anh;
            btn.AnchorV = anv;
            // The offsets are set only on an anchored axis and only when the position is not
            // negative after that adjustment. They record the gaps to both edges of the panel.
            if (btn.AnchorH != AnchorH.None && rect.X >= 0)
            {
                btn.AnchorOffsetLeft = (uint)(rect.X);
                btn.AnchorOffsetRight = (uint)(Width - (rect.X + rect.Width));
            }
            if (btn.AnchorV != AnchorV.None && rect.Y >= 0)
            {
                btn.AnchorOffsetTop = (uint)(rect.Y);
                btn.AnchorOffsetBottom = (uint)(Height - (rect.Y + rect.Height));
            }
            if (anh == AnchorH.Center)
            {
                // A centred widget is placed by the difference of its two offsets, so the smaller
                // is taken from the larger and becomes zero, and only one side's offset is kept.
                // Equal offsets, meaning a rect already centred, are left as they are.
                if (btn.AnchorOffsetLeft < btn.AnchorOffsetRight)
                {
                    btn.AnchorOffsetRight -= btn.AnchorOffsetLeft;
                    btn.AnchorOffsetLeft = 0;
                }
                else if (btn.AnchorOffsetLeft > btn.AnchorOffsetRight)
                {
                    btn.AnchorOffsetLeft -= btn.AnchorOffsetRight;
                    btn.AnchorOffsetRight = 0;
                }
            }
            if (anv == AnchorV.Center)
            {
                // The same reduction as for the horizontal offsets, applied to top and bottom.
                if (btn.AnchorOffsetTop < btn.AnchorOffsetBottom)
                {
                    btn.AnchorOffsetBottom -= btn.AnchorOffsetTop;
                    btn.AnchorOffsetTop = 0;
                }
                else if (btn.AnchorOffsetTop > btn.AnchorOffsetBottom)
                {
                    btn.AnchorOffsetTop -= btn.AnchorOffsetBottom;
                    btn.AnchorOffsetBottom = 0;
                }
            }
            return btn;
        }

        protected Label MakeLabel(Rectangle rect, string text)
        {
            Label lbl = new Label(Manager, Pane, rect);
            lbl.Text = text;
            // Labels are always given white text.
            lbl.TextColour = new ColorF(1, 1, 1, 1);
            Pane.AddWidget(lbl);
            return lbl;
        }
    }
}
