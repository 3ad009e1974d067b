using System;
using System.Collections.Generic;
using Tao.Sdl;
using Joy = Microsoft.Xna.Framework.Input.Joystick;

namespace Microsoft.Xna.Framework.Input
{
    public class Joystick
    {
        int id;

        /// <summary>
        /// internal device object
        /// </summary>
        IntPtr device;

        /// <summary>
        /// Is the device open
        /// </summary>
        public bool Open { get; private set; }

        /// <summary>
        /// Name of the device
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Configuration object for this device
        /// </summary>
        public PadConfig Config { get; private set; }

        /// <summary>
        /// Gets the capabilities of the device
        /// </summary>
        public Capabilities Details { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Joy"/> class.
        /// </summary>
        /// <param name="id">The id.</param>
        public Joystick(int id)
        {
            // Config is built from Name and id before SetDefaults runs, because SetDefaults writes
            // into Config.
            this.id = id;

            // Open device, set basic properties and update device information
            device = Sdl.SDL_JoystickOpen(id);
            Open = true;
            Name = Sdl.SDL_JoystickName(id);
            Details = new Capabilities(device);
            Config = new PadConfig(Name, id);
            SetDefaults(Details);

        }

        /// <summary>
        /// Sets some default settings on the current configuration
        /// </summary>
        void SetDefaults(Capabilities capabilities)
        {
            // A null capabilities object leaves Config exactly as PadConfig built it.
            if (capabilities != null)
            {
                // Set default axises for devices that have more than one
                if (capabilities.NumberOfAxis > 1)
                {
                    // Only done when there are at least two axes, so index 1 exists. Axes 0 and 1
                    // become the left stick, not inverted.
                    Config.LeftStick.X.AssignAxis(0, false);
                    Config.LeftStick.Y.AssignAxis(1, false);
                }

                // Set default for pov hats
                if (capabilities.NumberOfPovHats > 0)
                    Config.Dpad.AssignPovHat(0);

                // Set default buttons
                if (capabilities.NumberOfButtons > 0)
                    for (int i = 0; i < capabilities.NumberOfButtons; i++)
                    {
                        // Button i is written into Config slot i. Slots for which Config returns
                        // null are skipped, so those buttons get no mapping.
                        Input saveInput = Config[i];
                        if (saveInput != null)
                        {
                            saveInput.ID = i;
                            saveInput.Negative = false;
                            saveInput.Type = InputType.Button;
                        }
                    }
            }
        }

        public int ID
        {
            get { return id; }
        }

        /// <summary>
        /// True only when SDL_Init reports 0, meaning the joystick subsystem started. Call this
        /// before GrabJoysticks.
        /// </summary>
        public static bool Init()
        {
            return Sdl.SDL_Init(Sdl.SDL_INIT_JOYSTICK) == 0;
        }

        /// <summary>
        /// Opens every device SDL reports, so each stick's ID equals its SDL index. Returns an
        /// empty list when none are attached.
        /// </summary>
        public static List<Joystick> GrabJoysticks()
        {
            int numDevices = Sdl.SDL_NumJoysticks();
            var sticks = new List<Joystick>();

            // Turns off SDL joystick events, so device state has to be polled.
            Sdl.SDL_JoystickEventState(Sdl.SDL_DISABLE);

            for (int i = 0; i < numDevices; i++)
            {
                sticks.Add(new Joystick(i));
            }
            return sticks;
        }

    }

}
