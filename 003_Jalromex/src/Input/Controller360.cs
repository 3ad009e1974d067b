namespace Jalromex.Input
{
    using System;
    using Microsoft.Xna.Framework.Input;
    using Tao.Sdl;

    /// <summary>
    /// An Xbox 360 pad read through SDL's joystick API: buttons A, B, X, Y, the shoulders, Back
    /// and Start are SDL buttons 0 to 7; axes 0 and 1 are the left stick, 2 the left trigger,
    /// 3 and 4 the right stick, 5 the right trigger. Sticks read -1 to 1, triggers 0 to 1.
    /// </summary>
    public class Controller360
    {
        public enum PadButtons
        {
            A,
            B,
            X,
            Y,
            LeftShoulder,
            RightShoulder,
            Back,
            Start
        }

        private Joystick mJoystick;
        private IntPtr mDevice;
        private bool[] mHeld = new bool[8];
        private bool[] mPreviousHeld = new bool[8];

        /// <summary>
        /// Throws when there is no pad with this index.
        /// </summary>
        public Controller360(int index)
        {
            if (!Joystick.Init() || index >= Sdl.SDL_NumJoysticks())
            {
                throw new InvalidOperationException("No game pad " + index + ".");
            }
            mJoystick = new Joystick(index);
            mDevice = Sdl.SDL_JoystickOpen(index);
        }

        public void Update()
        {
            Sdl.SDL_JoystickUpdate();
            bool[] swap = mPreviousHeld;
            mPreviousHeld = mHeld;
            mHeld = swap;
            for (int i = 0; i < mHeld.Length; i++)
            {
                mHeld[i] = Sdl.SDL_JoystickGetButton(mDevice, mJoystick.Config[i].ID) != 0;
            }
        }

        public bool ButtonHeld(PadButtons button)
        {
            return mHeld[(int)button];
        }

        public bool ButtonJustPressed(PadButtons button)
        {
            return mHeld[(int)button] && !mPreviousHeld[(int)button];
        }

        private float Axis(Microsoft.Xna.Framework.Input.Input input)
        {
            float value = Sdl.SDL_JoystickGetAxis(mDevice, input.ID) / 32768f;
            return input.Negative ? -value : value;
        }

        private float Trigger(int axis)
        {
            return (Sdl.SDL_JoystickGetAxis(mDevice, axis) + 32768) / 65535f;
        }

        public float LeftStickX { get { return Axis(mJoystick.Config.LeftStick.X); } }
        public float LeftStickY { get { return Axis(mJoystick.Config.LeftStick.Y); } }
        public float RightStickX { get { return Sdl.SDL_JoystickGetAxis(mDevice, 3) / 32768f; } }
        public float RightStickY { get { return Sdl.SDL_JoystickGetAxis(mDevice, 4) / 32768f; } }
        public float LeftTrigger { get { return Trigger(2); } }
        public float RightTrigger { get { return Trigger(5); } }
    }
}
