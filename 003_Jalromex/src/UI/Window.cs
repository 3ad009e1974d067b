using System.Drawing;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Input;
using Jalromex.Maths;

namespace Jalromex.UI
{
    /// <summary>
    /// A widget the UI lists on its own, holding its content in a Pane. A framed window draws the
    /// UI's window image with its Name as a title bar above the Pane.
    /// </summary>
    public class Window : Widget
    {
        private Widget mPane;
        private bool mFramed;
        private bool mMoveable = true;
        private bool mResizeable;
        private bool mAlwaysOnTop;
        private bool mDragging;
        private bool mResizing;
        private Size mUiSize;

        public Window(UI manager, Widget parent, Rectangle rect)
            : this(manager, parent, rect, true)
        {
        }

        public Window(UI manager, Widget parent, Rectangle rect, bool framed)
            : base(manager, parent, rect)
        {
            Name = "Window";
            mFramed = framed;
            mUiSize = manager.Rect.Size;
            mPane = new Widget(manager, this, PaneRect);
            mPane.Name = "Pane";
            AddWidget(mPane);
        }

        /// <summary>
        /// The widget the window's content goes in.
        /// </summary>
        public Widget Pane
        {
            get { return mPane; }
        }

        public bool Moveable
        {
            get { return mMoveable; }
            set { mMoveable = value; }
        }

        public bool Resizeable
        {
            get { return mResizeable; }
            set { mResizeable = value; }
        }

        /// <summary>
        /// The UI sorts such windows above all the others.
        /// </summary>
        public bool AlwaysOnTop
        {
            get { return mAlwaysOnTop; }
            set { mAlwaysOnTop = value; }
        }

        private Rectangle PaneRect
        {
            get
            {
                int bar = mFramed ? Manager.GeneralElementSize : 0;
                return new Rectangle(0, bar, Width, Height - bar);
            }
        }

        /// <summary>
        /// The deepest shown widget at the position (this window's Pane or itself if no other),
        /// or null when the position is outside or the window is hidden. Without recursion only
        /// the window's own children are looked at.
        /// </summary>
        public Widget GetTopMostWidgetUnder(Vector2i position, bool recursive)
        {
            if (Hidden || !Contains(position))
                return null;

            return TopMostUnder(this, position, recursive);
        }

        private static Widget TopMostUnder(Widget widget, Vector2i position, bool recursive)
        {
            for (int i = widget.Widgets.Count - 1; i >= 0; i--)
            {
                Widget w = widget.Widgets[i];
                if (!w.Hidden && w.Contains(position))
                    return recursive ? TopMostUnder(w, position, true) : w;
            }

            return widget;
        }

        /// <summary>
        /// Children first; then a press on the window itself or its Pane drags it (Moveable) or,
        /// in the bottom right corner, resizes it (Resizeable). A press inside is used up.
        /// </summary>
        public override bool HandleInput(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            if (base.HandleInput(keys, mouse))
                return true;

            if (!mouse.LButtonHeld)
            {
                mDragging = false;
                mResizing = false;
            }

            if (mouse.LButtonJustPressed && Contains(mouse.Position))
            {
                Widget under = GetTopMostWidgetUnder(mouse.Position, true);
                if (under == this || under == mPane)
                {
                    Rectangle r = WorldRect;
                    int size = Manager.GeneralElementSize;
                    mResizing = mResizeable && mouse.Position.X >= r.Right - size && mouse.Position.Y >= r.Bottom - size;
                    mDragging = !mResizing && mMoveable;
                }
                return true;
            }

            if (mDragging)
            {
                X += mouse.Movement.X;
                Y += mouse.Movement.Y;
            }
            else if (mResizing)
            {
                Width += mouse.Movement.X;
                Height += mouse.Movement.Y;
            }

            return mDragging || mResizing;
        }

        /// <summary>
        /// Keeps the Pane the size of the window before the children re-anchor to it.
        /// </summary>
        public override void Update()
        {
            Rectangle paneRect = PaneRect;
            mPane.Width = paneRect.Width;
            mPane.Height = paneRect.Height;
            base.Update();
        }

        /// <summary>
        /// When the UI's rectangle changes, a window of its own keeps its distance from the UI's
        /// right and bottom edges, so a page that fills the screen goes on filling it.
        /// </summary>
        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            if (message is OnResizeEventArgs && Parent == null)
            {
                Size uiSize = Manager.Rect.Size;
                Width += uiSize.Width - mUiSize.Width;
                Height += uiSize.Height - mUiSize.Height;
                mUiSize = uiSize;
                return true;
            }

            return base.ReceiveMessage(SourceWidget, message);
        }

        public override void Draw()
        {
            if (mFramed)
            {
                GraphicBox image = mResizeable ? Manager.BaseResizeableWindowImage : Manager.BaseWindowImage;
                ColorF col = Manager.WindowColour;
                col.A *= DrawAlpha;
                if (image != null)
                    image.DrawInside(WorldRect, col);

                col = Manager.TitleTextColour;
                col.A *= DrawAlpha;
                Vector2i wp = WorldPosition;
                MyFont.Draw(Manager.ShrinkTitle(Name, Width), new RectangleF(wp.X, wp.Y, Width, Manager.GeneralElementSize),
                    BitmapFont.HorizontalJustification.Centre, BitmapFont.VerticalJustification.Centre, 0, col, 1.0f, true);
                Batcher.Instance.Flush();
            }

            base.Draw();
        }
    }
}
