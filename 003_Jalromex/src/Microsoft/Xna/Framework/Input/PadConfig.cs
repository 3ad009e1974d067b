namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Which device input each part of a pad reads: the left stick's axes, the Dpad's hat and
    /// one slot per button.
    /// </summary>
    public class PadConfig
    {
        private Input[] buttons = new Input[16];

        public PadConfig(string name, int id)
        {
            this.LeftStick = new Stick();
            this.Dpad = new Input();
            for (int i = 0; i < this.buttons.Length; i++)
            {
                this.buttons[i] = new Input();
            }
        }

        public Stick LeftStick { get; private set; }
        public Input Dpad { get; private set; }

        /// <summary>
        /// The button slot, or null past the last one.
        /// </summary>
        public Input this[int index]
        {
            get { return index < this.buttons.Length ? this.buttons[index] : null; }
        }
    }

    public class Stick
    {
        public Input X { get; } = new Input();
        public Input Y { get; } = new Input();
    }

    /// <summary>
    /// One device input: a button, an axis (Negative reverses it) or a hat, by its SDL index.
    /// </summary>
    public class Input
    {
        public int ID { get; set; }
        public bool Negative { get; set; }
        public InputType Type { get; set; }

        public void AssignAxis(int id, bool negative)
        {
            this.ID = id;
            this.Negative = negative;
            this.Type = InputType.Axis;
        }

        public void AssignPovHat(int id)
        {
            this.ID = id;
            this.Negative = false;
            this.Type = InputType.PovHat;
        }
    }

    public enum InputType
    {
        None,
        Button,
        Axis,
        PovHat
    }

    [System.Flags]
    public enum Buttons
    {
        DPadUp = 1,
        DPadDown = 2,
        DPadLeft = 4,
        DPadRight = 8
    }

    public enum ButtonState
    {
        Released,
        Pressed
    }
}
