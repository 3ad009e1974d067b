using System;
using System.Collections.Generic;
using System.Drawing;
using Jalromex.Drawing;
using Jalromex.Input;
using Jalromex.Maths;

namespace Jalromex.UI
{
    /// <summary>
    /// Which horizontal edge of its parent a widget keeps its distance from. Centre, Center and
    /// Middle all keep the widget's offset from the parent's centre.
    /// </summary>
    public enum AnchorH { None, Left, Right, Centre, Center, Middle }

    /// <summary>
    /// Which vertical edge of its parent a widget keeps its distance from.
    /// </summary>
    public enum AnchorV { None, Top, Bottom, Centre, Center }

    /// <summary>
    /// Base of every UI element: a rectangle local to its parent, holding child widgets that are
    /// drawn in list order and offered input last first.
    /// </summary>
    public class Widget
    {
        private UI mManager;
        private Widget mParent;
        private string mName = "Widget";
        protected Rectangle mLocalRect;
        private List<Widget> mWidgets = new List<Widget>();
        private bool mHidden;
        private float mDrawAlpha = 1.0f;
        private string mTooltip;
        private BitmapFont mFont;

        public AnchorH AnchorH = AnchorH.None;
        public AnchorV AnchorV = AnchorV.None;

        /// <summary>
        /// Distances kept from the parent's edges. A centred widget sits half their difference
        /// off the parent's centre, so equal offsets centre it.
        /// </summary>
        public uint AnchorOffsetLeft;
        public uint AnchorOffsetRight;
        public uint AnchorOffsetTop;
        public uint AnchorOffsetBottom;

        public Widget(UI manager, Widget parent, Rectangle localRect)
        {
            mManager = manager;
            mParent = parent;
            mLocalRect = localRect;
        }

        public UI Manager
        {
            get { return mManager; }
        }

        public Widget Parent
        {
            get { return mParent; }
        }

        public string Name
        {
            get { return mName; }
            set { mName = value; }
        }

        internal List<Widget> Widgets
        {
            get { return mWidgets; }
        }

        public void AddWidget(Widget widget)
        {
            mWidgets.Add(widget);
        }

        public int X
        {
            get { return mLocalRect.X; }
            set { mLocalRect.X = value; }
        }

        public int Y
        {
            get { return mLocalRect.Y; }
            set { mLocalRect.Y = value; }
        }

        public int Width
        {
            get { return mLocalRect.Width; }
            set { mLocalRect.Width = value; }
        }

        public int Height
        {
            get { return mLocalRect.Height; }
            set { mLocalRect.Height = value; }
        }

        public Vector2i LocalPosition
        {
            get { return new Vector2i(mLocalRect.X, mLocalRect.Y); }
            set { mLocalRect.Location = new Point(value.X, value.Y); }
        }

        public Rectangle LocalRect
        {
            get { return mLocalRect; }
        }

        /// <summary>
        /// The parent's world position plus the local one.
        /// </summary>
        public Vector2i WorldPosition
        {
            get
            {
                if (mParent == null)
                    return LocalPosition;

                return mParent.WorldPosition + LocalPosition;
            }
        }

        public Rectangle WorldRect
        {
            get
            {
                Vector2i wp = WorldPosition;
                return new Rectangle(wp.X, wp.Y, mLocalRect.Width, mLocalRect.Height);
            }
        }

        public bool Contains(Vector2i position)
        {
            return WorldRect.Contains(position.X, position.Y);
        }

        /// <summary>
        /// A hidden widget takes no input and fades out; it is drawn until its alpha is gone.
        /// </summary>
        public bool Hidden
        {
            get { return mHidden; }
            set { mHidden = value; }
        }

        public void Hide()
        {
            mHidden = true;
        }

        public void Show()
        {
            mHidden = false;
        }

        /// <summary>
        /// A widget of the UI's own (a window) fades out when hidden and in when shown, at the UI's
        /// FadeSpeed; a widget inside takes its parent's alpha, and has none while hidden.
        /// </summary>
        public float DrawAlpha
        {
            get
            {
                if (mParent == null)
                    return mDrawAlpha;

                return mHidden ? 0.0f : mParent.DrawAlpha;
            }
        }

        public string Tooltip
        {
            get { return mTooltip; }
            set { mTooltip = value; }
        }

        public BitmapFont MyFont
        {
            get { return mFont != null ? mFont : mManager.Font; }
            set { mFont = value; }
        }

        /// <summary>
        /// Draws the children that are shown.
        /// </summary>
        public virtual void Draw()
        {
            foreach (Widget w in mWidgets)
            {
                if (!w.Hidden)
                    w.Draw();
            }
        }

        /// <summary>
        /// Steps the fade (one call per frame, at about 60 frames per second), re-applies the
        /// anchoring against the parent's size (the UI's for a window) and updates the children.
        /// </summary>
        public virtual void Update()
        {
            float step = mManager.FadeSpeed / 60.0f;
            if (mHidden)
                mDrawAlpha = Math.Max(0.0f, mDrawAlpha - step);
            else
                mDrawAlpha = Math.Min(1.0f, mDrawAlpha + step);

            int parentWidth = mParent != null ? mParent.Width : mManager.Rect.Width;
            int parentHeight = mParent != null ? mParent.Height : mManager.Rect.Height;

            switch (AnchorH)
            {
                case AnchorH.Left:
                    mLocalRect.X = (int)AnchorOffsetLeft;
                    break;
                case AnchorH.Right:
                    mLocalRect.X = parentWidth - mLocalRect.Width - (int)AnchorOffsetRight;
                    break;
                case AnchorH.Centre:
                case AnchorH.Center:
                case AnchorH.Middle:
                    mLocalRect.X = (parentWidth - mLocalRect.Width + (int)AnchorOffsetLeft - (int)AnchorOffsetRight) / 2;
                    break;
            }

            switch (AnchorV)
            {
                case AnchorV.Top:
                    mLocalRect.Y = (int)AnchorOffsetTop;
                    break;
                case AnchorV.Bottom:
                    mLocalRect.Y = parentHeight - mLocalRect.Height - (int)AnchorOffsetBottom;
                    break;
                case AnchorV.Centre:
                case AnchorV.Center:
                    mLocalRect.Y = (parentHeight - mLocalRect.Height + (int)AnchorOffsetTop - (int)AnchorOffsetBottom) / 2;
                    break;
            }

            foreach (Widget w in mWidgets)
            {
                w.Update();
            }
        }

        /// <summary>
        /// Offers the input to the shown children, topmost first; true once one has used it.
        /// </summary>
        public virtual bool HandleInput(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            for (int i = mWidgets.Count - 1; i >= 0; i--)
            {
                Widget w = mWidgets[i];
                if (!w.Hidden && w.HandleInput(keys, mouse))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the message was handled.
        /// </summary>
        public virtual bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            return false;
        }
    }
}
