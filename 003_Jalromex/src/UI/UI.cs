using System;
using System.Drawing;
using System.Collections.Generic;
using Jalromex.Maths;
using SdlDotNet.Graphics;
using Jalromex.Core;
using Jalromex.Input;
using Jalromex.Drawing;
using Jalromex.Audio;

namespace Jalromex.UI
{
    /// <summary>
    /// Defines the User Interface.
    /// </summary>
    public class UI
    {
        private SoundManager mSoundManager;
        private SoundBank mSoundBank;

        public SoundManager SoundManager
        {
            get { return mSoundManager; }
            set { mSoundManager = value; }
        }

        private Widget mFocusWidget = null;
        private Widget mMouseOverWidget = null;

        // Base images for the windows and buttons
        private GraphicBox mBaseWindowImage;
        private GraphicBox mBaseResizeableWindowImage;
        private GraphicBox mBaseButtonImage;
        private GraphicBox mBaseButtonPressedImage;
        private GraphicBox mBaseButtonHighlightImage;

        private bool mMouseIsOverUi = false;

        // Interface size and location settings
        private Rectangle mRect;
        private int mPressedOffsetY = 1;
        private ColorF mWindowColour = new ColorF(1.0f, 1.0f, 1.0f, 1.0f);
        private ColorF mTitleTextColour = new ColorF(1.0f, 1.0f, 1.0f, 1.0f);
        private int mGeneralElementSize = 12;
        private float mFadeSpeed = 0.3f;

        // Misc
        private BitmapFont mFont;
        /// <summary>
        /// The list order is the draw order and the reverse of the input order, so the last window
        /// is on top.
        /// </summary>
        private List<Window> mWindows = new List<Window>();
        /// <summary>
        /// Removals and additions are queued and applied in Tidy, so the window list is not changed
        /// while it is being iterated during Update.
        /// </summary>
        private List<Window> mWindowRemovals = new List<Window>();
        private List<Window> mWindowAdds = new List<Window>();

        public MessageEventHandler OnMessageEvent;
        public delegate void MessageEventHandler(object sender, UiEventArgs e);

        public UI(Rectangle rect, BitmapFont font)
        {
            mRect = rect;
            mFont = font;
        }

        /// <summary>
        /// The widget that has to handle any input
        /// </summary>
        public Widget FocusWidget
        {
            get { return mFocusWidget; }
            set { mFocusWidget = value; }
        }

        /// <summary>
        /// The widget that is under the tooltip (always the same as MouseOverWidget)
        /// </summary>
        public Widget TooltipWidget
        {
            get
            {
                return MouseOverWidget;
            }
        }

        /// <summary>
        /// The widget that we're over if we mouse over
        /// </summary>
        public Widget MouseOverWidget
        {
            get
            {
                return mMouseOverWidget;
            }
            set
            {
                mMouseOverWidget = value;
            }
        }

        /// <summary>
        /// the widget we're over's tooltip (if any)
        /// </summary>
        public string Tooltip
        {
            get
            {
                if (mMouseOverWidget != null)
                    return mMouseOverWidget.Tooltip;

                return null;
            }
        }

        /// <summary>
        /// The image used for windows
        /// </summary>
        public GraphicBox BaseWindowImage
        {
            get { return mBaseWindowImage; }
        }

        public void SetBaseWindowImage(GraphicBox image)
        {
            mBaseWindowImage = image;
        }

        /// <summary>
        /// The image used for resizeable windows (falls back to BaseWindowImage)
        /// </summary>
        public GraphicBox BaseResizeableWindowImage
        {
            get
            {
                if (mBaseResizeableWindowImage != null)
                    return mBaseResizeableWindowImage;

                return BaseWindowImage;
            }
        }

        public void SetBaseResizeableWindowImage(GraphicBox image)
        {
            mBaseResizeableWindowImage = image;
        }

        /// <summary>
        /// The image used for buttons
        /// </summary>
        public GraphicBox BaseButtonImage
        {
            get { return mBaseButtonImage; }
        }

        public void SetBaseButtonImage(GraphicBox image)
        {
            mBaseButtonImage = image;
        }

        /// <summary>
        /// The image used for pressed buttons
        /// </summary>
        public GraphicBox BaseButtonPressedImage
        {
            get { return mBaseButtonPressedImage; }
        }

        public void SetBaseButtonPressedImage(GraphicBox image)
        {
            mBaseButtonPressedImage = image;
        }

        /// <summary>
        /// The image used for highlighted buttons (falls back to BaseButtonImage)
        /// </summary>
        public GraphicBox BaseButtonHighlightImage
        {
            get
            {
                if (mBaseButtonHighlightImage != null)
                    return mBaseButtonHighlightImage;

                return BaseButtonImage;
            }
        }

        public void SetBaseButtonHighlightImage(GraphicBox image)
        {
            mBaseButtonHighlightImage = image;
        }

        /// <summary>
        /// Set the pressed button y offset
        /// </summary>
        public int PressedOffsetY
        {
            get { return mPressedOffsetY; }
            set { mPressedOffsetY = value; }
        }

        /// <summary>
        /// The window color, that is applied to any Window elements
        /// </summary>
        public ColorF WindowColour
        {
            get { return mWindowColour; }
            set { mWindowColour = value; }
        }

        /// <summary>
        /// The color of any text that appears on Window titles
        /// </summary>
        public ColorF TitleTextColour
        {
            get { return mTitleTextColour; }
            set { mTitleTextColour = value; }
        }

        /// <summary>
        /// The width of any element that is part of the Window
        /// </summary>
        public int GeneralElementSize
        {
            get { return mGeneralElementSize; }
            set { mGeneralElementSize = value; }
        }

        /// <summary>
        /// the amount of fade shift per second for fade in/out
        /// </summary>
        public float FadeSpeed
        {
            get { return mFadeSpeed; }
            set { mFadeSpeed = value; }
        }

        public bool MouseIsOverUi
        {
            get { return mMouseIsOverUi; }
        }

        /// <summary>
        /// Shrink a string to fit a width, using some text shortening logic if there are periods ('.') in the final string
        /// </summary>
        public string ShrinkTitle(string title, int width)
        {
            // Shortens one character per pass until the string fits or is down to 3 characters,
            // keeping a trailing run of up to three dots as an ellipsis.
            while (title.Length > 3 && Font.GetStringWidth(title) > width)
            {
                // The text already ends in "...", so the character just before the dots is removed
                // and the three dots stay.
                if (title.EndsWith("..."))
                    title = title.Remove(title.LastIndexOf('.') - 3, 1);
                else if (title.EndsWith(".."))
                {
                    // From ".." the character before the dots is removed and a third dot is added;
                    // "Title.." becomes "Titl...".
                    title = title.Remove(title.LastIndexOf('.') - 2, 1);
                    title += ".";
                }
                else if(title.EndsWith("."))
                {
                    title = title.Remove(title.LastIndexOf('.') - 1, 1);
                    title += ".";
                }
                else
                {
                    // A plain ending loses its last character and gains one dot, so "Window"
                    // becomes "Windo.", then "Wind..", then "Win...".
                    title = title.Remove(title.Length - 1, 1);
                    title += ".";
                }
            }

            return title;
        }

        /// <summary>
        /// The rendering context
        /// </summary>
        public Rectangle Rect
        {
            get
            {
                return mRect;
            }
            set
            {
                mRect = value;

                // notify the windows of the change
                foreach (Window win in mWindows)
                {
                    // Each window is addressed directly as its own destination and has no source
                    // widget.
                    win.ReceiveMessage(null, new OnResizeEventArgs().WithDestinationWidget(win));
                }
            }
        }

        /// <summary>
        /// The font used to provide the text rendering
        /// </summary>
        public BitmapFont Font
        {
            get
            {
                return mFont;
            }
        }

        /// <summary>
        /// The windows that are drawn for the UI
        /// </summary>
        protected List<Window> Windows
        {
            get { return mWindows; }
        }

        public void AddWindow(Window window, int depth)
        {
            // A depth below zero clamps to the bottom, and one at or past the count appends on
            // top.
            if (depth < 0) depth = 0;
            if (depth >= mWindows.Count)
                mWindows.Add(window);
            else
                mWindows.Insert(depth, window);
        }

        public void AddWindow(Window window)
        {
            AddWindow(window, mWindows.Count);
        }

        /// <summary>
        /// adds a window safely while the UI is being updated
        /// </summary>
        public void AddWindowDeferred(Window window)
        {
            mWindowAdds.Add(window);
        }

        public virtual void RemoveWindow(Window window)
        {
            // only remove listed windows
            if (mWindows.Contains(window))
            {
                // Only queued here; the window stays in the list until the next Tidy.
                mWindowRemovals.Add(window);
            }
        }

        public bool ContainsWindow(string name)
        {
            foreach (Window w in mWindows)
            {
                if (w.Name == name)
                    return true;
            }

            return false;
        }

        public bool GetWindow(string name, out Window result)
        {
            foreach (Window w in mWindows)
            {
                if (w.Name == name)
                {
                    result = w;
                    return true;
                }
            }

            result = null;
            return false;
        }

        /// <summary>
        /// Sends a message to the given Widget, providing all the relevant information
        /// </summary>
        public void SendMessage(Widget sourceWidget, UiEventArgs eventArgs)
        {
            bool messageHandled = false;

            if (eventArgs.DestinationWidget != null)
            {
                messageHandled = eventArgs.DestinationWidget.ReceiveMessage(sourceWidget, eventArgs);
            }

            // if it wasn't handled, check for sound (can be over-ridden)
            if (!messageHandled && eventArgs is UiSoundEventArgs)
            {
                UiSoundEventArgs soundArgs = (UiSoundEventArgs)eventArgs;
                messageHandled = true;
                
                // if we don't have a sound bank, create one for UI (local one takes precedence)
                if (mSoundBank == null && mSoundManager != null)
                {
                    // The UI sound bank is created lazily on the first unhandled sound event, and
                    // only once a SoundManager has been assigned.
                    mSoundBank = new SoundBank(8, "UI", mSoundManager);
                    mSoundBank.Load();
                }

                // add sound based on filename, play it by filename
                if (mSoundBank != null && mSoundBank.AddSound(soundArgs.Filename, soundArgs.Filename))
                {
                    mSoundBank.PlaySound(soundArgs.Filename);
                }
            }

            // not handled by specific window
            // give the Ui object a shot
            if (!messageHandled && OnMessageEvent != null)
            {
                OnMessageEvent(sourceWidget, eventArgs);
            }
        }

        /// <summary>
        /// Your function that updates not only the visual elements of the ui but also can respond
        /// to mouse events using the state pocessor. All of this must be called AFTER input is processed
        /// by the state machine, since input will feed through directly.
        /// </summary>
        public bool Update(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            bool actionInput = false;

            // handle any input
            actionInput = HandleInput(keys, mouse);

            // then update all the windows
            UpdateWindows();

            // handle any remaning focus, mouse-over, etc
            ProcessMousePosition(mouse);

            // sort the windows by depth, so that any "always on top" windows etc get put above the
            // others. This prevents trapping an always-on-top window underneath
            // a list of windows. It also prevents the ordering of those windows from changing which would be
            // bad.
            SortWindows();

            // Queued additions and removals take effect only at the end of the frame, after
            // sorting.
            Tidy();

            return actionInput;
        }

        public void UpdateAdminOnly()
        {
            Tidy();
        }

        /// <summary>
        /// Removals run before additions, so a window queued for both ends up in the list.
        /// </summary>
        private void Tidy()
        {
            // tidy up the removals
            foreach (Window win in mWindowRemovals)
            {
                mWindows.Remove(win);
            }
            mWindowRemovals.Clear();

            // tidy up the adds
            foreach (Window win in mWindowAdds)
            {
                mWindows.Add(win);
            }
            mWindowAdds.Clear();
        }

        private void SortWindows()
        {
            // 'count' limits the pass to one visit per window, since windows moved to the end
            // would otherwise be met again. 'i' steps back after a move because the next window
            // slides into the vacated slot.
            int i = 0;
            for (int count = 0; count < mWindows.Count; count++)
            {
                Window window = mWindows[i];
                if (window.AlwaysOnTop)
                {
                    // move to the end of the list
                    mWindows.Remove(window);
                    mWindows.Add(window);

                    // backtrack, for ordering
                    i--;
                }
                i++;
            }

        }

        private void ProcessMousePosition(MouseStateRecorder mouse)
        {
            // find the window that the mouse is over
            mMouseIsOverUi = false;
            Widget newMouseOverWidget = null;
            // Goes front to back over the visible windows, so the last hit, the topmost window,
            // wins.
            for (int i = 0; i < mWindows.Count; i++)
            {
                Window window = mWindows[i];
                if (!window.Hidden)
                {
                    // The position is read straight from SDL rather than from the recorder passed
                    // in.
                    Vector2i mousePosition = (Vector2i)SdlDotNet.Input.Mouse.MousePosition;
                    Widget w = window.GetTopMostWidgetUnder(mousePosition, true);
                    if (w != null)
                    {
                        newMouseOverWidget = w;
                    }
                }
            }

            if (newMouseOverWidget != null)
            {
                mMouseIsOverUi = true;
            }

            // Exit is sent to the old widget before enter goes to the new one, and only when the
            // hovered widget actually changes.
            if (newMouseOverWidget != mMouseOverWidget)
            {
                if (mMouseOverWidget != null)
                {
                    mMouseOverWidget.ReceiveMessage(null, new OnMouseExitArgs(mouse.GetState()));
                }

                if (newMouseOverWidget != null)
                {
                    newMouseOverWidget.ReceiveMessage(null, new OnMouseEnterArgs(mouse.GetState()));
                }

                mMouseOverWidget = newMouseOverWidget;
            }

            // process mouse over, mouse move, mouse click and mouse release events
            if (mMouseOverWidget != null)
            {
                if (mouse.Movement.X != 0 || mouse.Movement.Y != 0)
                {
                    mMouseOverWidget.ReceiveMessage(null, new OnMouseMoveArgs(mouse.GetState()));
                }

                if (mouse.LButtonJustPressed || mouse.MButtonJustPressed || mouse.RButtonJustPressed)
                {
                    mMouseOverWidget.ReceiveMessage(null, new OnMouseClickArgs(mouse.GetState()));
                }

                if (mouse.LButtonJustReleased || mouse.MButtonJustReleased || mouse.RButtonJustReleased)
                {
                    mMouseOverWidget.ReceiveMessage(null, new OnMouseReleaseArgs(mouse.GetState()));
                }
            }
        }

        private bool HandleInput(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            bool anyInput = false;

            // handle input
            // cycle backwards, so topmost windows are handled first
            for (int i = mWindows.Count - 1; i >= 0; i--)
            {
                Window window = mWindows[i];
                if (!window.Hidden)
                {
                    if (window.HandleInput(keys, mouse))
                    {
                        // move this window to the end of the list so that it appears on top of everything else
                        // no matter the draw/depth order
                        // ensures that window always gets input before anything else would
                        MoveWindowToTop(window);
                        
                        // no more input for the rest
                        anyInput = true;

                        break;
                    }
                }
            }

            return anyInput;
        }

        public void MoveWindowToTop(Window window)
        {
            if(mWindows.Contains(window))
            {
                mWindows.Remove(window);
                mWindows.Add(window);
            }
        }

        /// <summary>
        /// update the windows, including any status changes etc
        /// </summary>
        private void UpdateWindows()
        {
            // iterate in reverse so the updates happen in the opposite order
            for (int i = mWindows.Count - 1; i >= 0; i--)
            {
                Window window = mWindows[i];

                window.Update();
            }
        }

        public void Draw()
        {
            foreach (Window window in mWindows)
            {
                // if we need to draw, it should be ok to.  First we check not hidden, then since it may be partially hidden, we want to draw it
                // if we're still doing anything with it.  This could be making it hidden, or making it visible, so lets check for that
                if (!window.Hidden || window.DrawAlpha > 0.01f)
                {
                    window.Draw();
                }
            }
        }
    }
} // end namespace Jalromex.UI
