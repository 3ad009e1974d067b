using System;

namespace Jalromex.Core
{
	/// <summary>
	/// Swings a colour's hue back and forth; hue is measured in turns (1 is a full rotation).
	/// </summary>
	public class HueOscillator
	{
		private Oscillator mOscillator = new Oscillator(0, 1, 0);
		private float mDelay;

		/// <param name="amplitude">largest hue swing, in turns</param>
		/// <param name="variableComponents">draw delay, direction, phase and period for this
		/// oscillator; otherwise it starts at once, in phase, with the shortest period</param>
		public void Set(WwRandom rng, float amplitude, float minPeriod, float maxPeriod, bool variableComponents)
		{
			if (variableComponents)
			{
				float period = rng.RandomInRange(minPeriod, maxPeriod);
				mDelay = rng.RandomInRange(0, period);
				mOscillator = new Oscillator(amplitude * rng.RandomSign(), period, rng.RandomFloat());
			}
			else
			{
				mDelay = 0;
				mOscillator = new Oscillator(amplitude, minPeriod, 0);
			}
		}

		public void Update(float time)
		{
			if (mDelay > 0)
				mDelay -= time;
			else
				mOscillator.Update(time);
		}

		/// <summary>
		/// Turns the colour's hue about the grey axis by the current swing times scale; alpha is
		/// kept.
		/// </summary>
		public void ModifyColour(ref ColorF colour, float scale)
		{
			double angle = mOscillator.GetValue() * scale * Utils.TWOPI;
			float cos = (float)Math.Cos(angle);
			float third = (1 - cos) / 3;
			float sin = (float)(Math.Sin(angle) * Math.Sqrt(1.0 / 3));
			float a = cos + third, b = third - sin, c = third + sin;
			float r = colour.R, g = colour.G, bl = colour.B;
			colour.R = r * a + g * b + bl * c;
			colour.G = r * c + g * a + bl * b;
			colour.B = r * b + g * c + bl * a;
		}
	}
}
