/*
 * Reads the axis, button and hat counts of an SDL joystick handle once, at construction; the
 * values stay fixed afterwards.
 */
using System;
using Tao.Sdl;

namespace Microsoft.Xna.Framework.Input
{
    public class Capabilities
    {
        public Capabilities(IntPtr device)
        {
            NumberOfAxis = Sdl.SDL_JoystickNumAxes(device);
            NumberOfButtons = Sdl.SDL_JoystickNumButtons(device);
            NumberOfPovHats = Sdl.SDL_JoystickNumHats(device);
        }

        public int NumberOfAxis { get; private set; }
        public int NumberOfButtons { get; private set; }
        public int NumberOfPovHats { get; private set; }
    }
}
