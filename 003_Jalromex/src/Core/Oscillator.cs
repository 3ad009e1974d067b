using System;

namespace Jalromex.Core
{
	/// <summary>
	/// A sine wave between -amplitude and amplitude, advanced by Update.
	/// </summary>
	public class Oscillator
	{
		private float mAmplitude;
		private float mPeriod;
		private float mPhase;

		/// <param name="period">seconds per cycle</param>
		/// <param name="phase">starting point in the cycle, 0..1</param>
		public Oscillator(float amplitude, float period, float phase)
		{
			mAmplitude = amplitude;
			mPeriod = period;
			mPhase = phase;
		}

		public void Update(float time)
		{
			mPhase = (mPhase + time / mPeriod) % 1f;
		}

		public float GetValue()
		{
			return GetValue(0);
		}

		/// <summary>
		/// The value at a point phaseOffset cycles on from the current one.
		/// </summary>
		public float GetValue(float phaseOffset)
		{
			return mAmplitude * (float)Math.Sin((mPhase + phaseOffset) * Utils.TWOPI);
		}
	}
}
