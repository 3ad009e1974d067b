namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Structure of directional-pad (Dpad) states.
    /// </summary>
    public struct GamePadDPad
    {
        /// <summary>
        /// Creates a new GamePadDPad instance.
        /// </summary>
        /// <param name="upValue">State of the Dpad up button.</param>
        /// <param name="downValue">State of the Dpad down button.</param>
        /// <param name="leftValue">State of the Dpad left button.</param>
        /// <param name="rightValue">State of the Dpad right button.</param>
        public GamePadDPad(
            ButtonState upValue, ButtonState downValue, ButtonState leftValue, ButtonState rightValue)
            : this()
        {
            // Sets all four directions from the values passed in, in no particular combination.
            this.Up = upValue;
            this.Down = downValue;
            this.Left = leftValue;
            this.Right = rightValue;
        }

        /// <summary>
        /// Create an object from the <see cref="Buttons"/>
        /// mask.
        /// </summary>
        /// <param name="b">Buttons state mask.</param>
        internal GamePadDPad(Buttons b)
            : this()
        {
            // this() leaves every direction at the enum's default value, so only the bits found
            // here change a state.
            if ((b & Buttons.DPadDown) == Buttons.DPadDown)
            {
                this.Down = ButtonState.Pressed;
            }

            if ((b & Buttons.DPadLeft) == Buttons.DPadLeft)
            {
                this.Left = ButtonState.Pressed;
            }

            if ((b & Buttons.DPadRight) == Buttons.DPadRight)
            {
                this.Right = ButtonState.Pressed;
            }

            if ((b & Buttons.DPadUp) == Buttons.DPadUp)
            {
                this.Up = ButtonState.Pressed;
            }
        }

        /// <summary>
        /// Gets the state of the Dpad down button.
        /// </summary>
        public ButtonState Down { get; internal set; }

        /// <summary>
        /// Gets the state of the Dpad left button.
        /// </summary>
        public ButtonState Left { get; internal set; }

        /// <summary>
        /// Gets the state of the Dpad right button.
        /// </summary>
        public ButtonState Right { get; internal set; }

        /// <summary>
        /// Gets the state of the Dpad up button.
        /// </summary>
        public ButtonState Up { get; internal set; }
    }
}
