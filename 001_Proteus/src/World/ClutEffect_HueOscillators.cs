using Jalromex.Core;

namespace Proteus.World
{
	internal class ClutEffect_HueOscillators : ClutEffect
	{
		/// <summary>
		/// The 32 slots stay null until Set is called; Update and DoModify index them without a
		/// null check.
		/// </summary>
		private HueOscillator[] mOscillators = new HueOscillator[32];
		private ClutEntry.Category mCategoriesToAffect = ClutEntry.Category.Objects | ClutEntry.Category.Sky | ClutEntry.Category.Celestial | ClutEntry.Category.Lighting | ClutEntry.Category.Fog;

		public ClutEffect_HueOscillators(ClutManager cm)
			: base(cm)
		{
		}

		public override void Update(float time, GameWorld world)
		{
			base.Update(time, world);
			if (EffectScale > 0.0f && mOscillators != null)
			{
				for (int i = 0; i < mOscillators.Length; ++i)
				{
					mOscillators[i].Update(time);
				}
			}
		}

		protected override ColorF DoModify(ColorF litColour, ClutEntry ce)
		{
			ColorF modifiedColour = litColour;
			if ((ce.Cat & mCategoriesToAffect) != 0)
			{
				// Hashing the entry name picks a stable oscillator per name, so entries with the
				// same name always shift together.
				int index = System.Math.Abs(ce.Name.GetHashCode()) % mOscillators.Length;
				mOscillators[index].ModifyColour(ref modifiedColour, this.EffectScale);
			}
			return modifiedColour;
		}

		/// <summary>
		/// Sets the HueOscillator instances to oscillate with a given random number generating algorithm, amplitude,
		/// and (minimum to maximum) period range
		/// </summary>
		/// <param name="rng">A random number generator.</param>
		/// <param name="amplitude">The maximum +/- amplitude (in hue 'degrees', where 1.0f is a full rotation) each oscillator can cycle by.</param>
		/// <param name="minPeriod">The minimum period in 'seconds' that an oscillator can have.</param>
		/// <param name="maxPeriod">The maximum period in 'seconds' that an oscillator can have.</param>
		/// <param name="variableComponents">Whether to independently vary the delay, direction, offset, and period of each oscillator.</param>
		internal void Set(WwRandom rng, float amplitude, float minPeriod, float maxPeriod, bool variableComponents)
		{
			// Reset zeroes the scale and target, so the effect stays off until a new target is
			// set.
			this.Reset();
			for (int i = 0; i < mOscillators.Length; ++i)
			{
				if (mOscillators[i] == null)
					mOscillators[i] = new HueOscillator();
				mOscillators[i].Set(rng, amplitude, minPeriod, maxPeriod, variableComponents);
			}
		}
	}
}
