namespace Jalromex.Input
{
    using Jalromex.Maths;
    using SdlDotNet.Core;
    using SdlDotNet.Input;
    using Tao.Sdl;

    /// <summary>
    /// Keeps this frame's and the previous frame's buttons, so presses and releases can be told
    /// apart, and the position, the movement since the previous Update and the wheel turns since
    /// then (the wheel only arrives as events).
    /// </summary>
    public class MouseStateRecorder
    {
        private byte mButtons;
        private byte mPreviousButtons;
        private int mSdlX;
        private int mSdlY;
        private bool mWheelUpSeen;
        private bool mWheelDownSeen;

        public MouseStateRecorder()
        {
            Events.MouseButtonDown += OnMouseButtonDown;
        }

        private void OnMouseButtonDown(object sender, MouseButtonEventArgs args)
        {
            mWheelUpSeen |= args.Button == Sdl.SDL_BUTTON_WHEELUP;
            mWheelDownSeen |= args.Button == Sdl.SDL_BUTTON_WHEELDOWN;
        }

        /// <summary>
        /// Records the state as of the last pumped events.
        /// </summary>
        public void Update()
        {
            int x, y;
            mPreviousButtons = mButtons;
            mButtons = Sdl.SDL_GetMouseState(out x, out y);
            Movement = new Vector2i(x - mSdlX, y - mSdlY);
            X = mSdlX = x;
            Y = mSdlY = y;
            WheelUp = mWheelUpSeen;
            WheelDown = mWheelDownSeen;
            mWheelUpSeen = mWheelDownSeen = false;
        }

        /// <summary>
        /// Moves the pointer and reads back where it landed; the jump does not count as movement.
        /// </summary>
        public void WarpMouse(short x, short y)
        {
            Sdl.SDL_WarpMouse(x, y);
            Sdl.SDL_GetMouseState(out mSdlX, out mSdlY);
            X = mSdlX;
            Y = mSdlY;
        }

        /// <summary>
        /// A copy of the state recorded so far.
        /// </summary>
        public MouseStateRecorder GetState()
        {
            return (MouseStateRecorder)MemberwiseClone();
        }

        public int X { get; set; }
        public int Y { get; set; }
        public Vector2i Position { get { return new Vector2i(X, Y); } }
        public Vector2i Movement { get; private set; }
        public bool WheelUp { get; private set; }
        public bool WheelDown { get; private set; }

        public bool LButtonHeld { get { return Held(mButtons, Sdl.SDL_BUTTON_LMASK); } }
        public bool RButtonHeld { get { return Held(mButtons, Sdl.SDL_BUTTON_RMASK); } }
        public bool LButtonJustPressed { get { return JustChanged(mButtons, mPreviousButtons, Sdl.SDL_BUTTON_LMASK); } }
        public bool MButtonJustPressed { get { return JustChanged(mButtons, mPreviousButtons, Sdl.SDL_BUTTON_MMASK); } }
        public bool RButtonJustPressed { get { return JustChanged(mButtons, mPreviousButtons, Sdl.SDL_BUTTON_RMASK); } }
        public bool LButtonJustReleased { get { return JustChanged(mPreviousButtons, mButtons, Sdl.SDL_BUTTON_LMASK); } }
        public bool MButtonJustReleased { get { return JustChanged(mPreviousButtons, mButtons, Sdl.SDL_BUTTON_MMASK); } }
        public bool RButtonJustReleased { get { return JustChanged(mPreviousButtons, mButtons, Sdl.SDL_BUTTON_RMASK); } }

        private static bool Held(byte buttons, byte mask)
        {
            return (buttons & mask) != 0;
        }

        /// <summary>
        /// Whether the button is down in now and was up in before.
        /// </summary>
        private static bool JustChanged(byte now, byte before, byte mask)
        {
            return Held(now, mask) && !Held(before, mask);
        }
    }
}
