namespace Jalromex.Input
{
    using SdlDotNet.Input;
    using Tao.Sdl;

    /// <summary>
    /// A copy of SDL's key states, taken on Update.
    /// </summary>
    public class KeyboardState
    {
        private byte[] mKeys = new byte[(int)Key.LastKey];

        /// <summary>
        /// With update set, the states are read at once; otherwise every key reads as up until Update.
        /// </summary>
        public KeyboardState(bool update)
        {
            if (update)
            {
                Update();
            }
        }

        /// <summary>
        /// Reads the key states as of the last pumped events.
        /// </summary>
        public void Update()
        {
            int count;
            mKeys = Sdl.SDL_GetKeyState(out count);
        }

        public bool this[Key key]
        {
            get { return mKeys[(int)key] != 0; }
        }
    }
}
