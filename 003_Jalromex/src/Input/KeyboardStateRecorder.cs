namespace Jalromex.Input
{
    using SdlDotNet.Input;

    /// <summary>
    /// Keeps two rows of key states and swaps which row is current on each Update, so the previous
    /// frame is never copied.
    /// </summary>
    public class KeyboardStateRecorder
    {
        private int mPreviousState = 1; // Technically this doesn't matter since later on mCurrentState & mPreviousState have opposite values which assume mPreviousState to be 1
        private int mCurrentState = 0;
        private bool[,] mStates = new bool[2, (int)Key.LastKey];
        private KeyboardState mCurrentKeyboardState = new KeyboardState(true);

        public KeyboardStateRecorder()
        {
        }

        /// <summary>
        /// Clearing both rows means a key that is already down reports as just pressed on the next
        /// Update.
        /// </summary>
        public void FlushData()
        {
            for (int i = 0; i < (int)Key.LastKey; i++)
            {
                this.mStates[0, i] = false;
                this.mStates[1, i] = false;
            }
        }

        /// <summary>
        /// Updates the keystate recorder and stores the current state
        /// </summary>
        public void Update()
        {
            this.mCurrentKeyboardState.Update();
            this.mCurrentState = this.mCurrentState == 0 ? 1 : 0;
            this.mPreviousState = this.mCurrentState == 0 ? 1 : 0;
            for (int i = 0; i < (int)Key.LastKey; i++)
            {
                this.mStates[this.mCurrentState, i] = this.mCurrentKeyboardState[(Key)i];
            }
        }

        /// <summary>
        /// Returns whether or not the given key is currently held down
        /// </summary>
        public bool KeyHeld(Key key)
        {
            return this.mStates[this.mCurrentState, (int)key];
        }

        /// <summary>
        /// Returns whether or not the given key was not held last frame but is held this frame.
        /// </summary>
        public bool KeyJustPressed(Key key)
        {
            return this.mStates[this.mCurrentState, (int)key] && !this.mStates[this.mPreviousState, (int)key];
        }

        /// <summary>
        /// Returns whether or not the given key was held last frame but has just been released this frame.
        /// </summary>
        public bool KeyJustReleased(Key key)
        {
            return !this.mStates[this.mCurrentState, (int)key] && this.mStates[this.mPreviousState, (int)key];
        }
    }

}
