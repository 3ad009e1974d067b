using Jalromex;
using Jalromex.Core;

namespace Proteus.World
{
	/// <summary>
	/// Represents a modifier for the colour values stored in a <see cref="Clut"/>, as
	/// provided by the various <see cref="Biome"/> sub-classes.
	/// </summary>
	/// <devdoc>
	/// Derived classes MUST ensure that DoModify preserves the alpha-channel value.
	/// </devdoc>
	internal abstract class ClutEffect
	{
		/// <summary>
		/// The scalar effect level for this effect.
		/// </summary>
		private float mEffectScale;

		/// <summary>
		/// The 'target' (see Update) effect level for this effect.
		/// </summary>
		private float mEffectScaleTarget;

		protected ClutManager mClutManager;

		/// <summary>
		/// The multiplying factor to apply to a <see cref="ClutEntry"/>'s colour when it passes through
		/// <see cref="ClutManager.GetModifiedColour"/>.
		/// </summary>
		public float EffectScale { get { return mEffectScale; } protected set { mEffectScale = value; } }
		/// <summary>
		/// A target effect (scalar) value for this effect. <see cref="ClutEffect.Update"/> attempts to make
		/// <see cref="ClutEffect.EffectScale"/> arrive at this value at a uniform rate per unit time.
		/// </summary>
		public float EffectScaleTarget { get { return mEffectScaleTarget; } set { mEffectScaleTarget = value; } }
		/// <summary>
		/// This value is shared by every effect instance and also sets the per-palette fade speed
		/// in the replacement effect.
		/// </summary>
		public static float InterpSpeed = 0.31f;

		/// <summary>
		/// Implementations must keep the incoming alpha, as the class contract requires.
		/// </summary>
		protected abstract ColorF DoModify(ColorF litColour, ClutEntry ce);

		/// <summary>
		/// Returns a modified colour value for the supplied <see cref="ColorF"/> and <see cref="ClutEntry"/>.
		/// </summary>
		/// <param name="colour">A ColorF that represents the raw colour from a CLUT at a position.</param>
		/// <param name="ce">The CLUT entry at the position of <see cref="colour"/> in the ClutManager's CLUT.</param>
		public void Modify(ref ColorF colour, ClutEntry ce)
		{
			// A scale of exactly zero skips the effect entirely, so a faded-out effect costs
			// nothing and leaves the colour untouched.
			if (EffectScale > 0.0f)
			{
				colour = DoModify(colour, ce);
			}
		}

		/// <summary>
		/// Performs a progressive update on the effect.
		/// </summary>
		/// <param name="time">The amount of elapsed time since the last call to Update. (E.g.
		/// delta time.)</param>
		/// <param name="world">The <see cref="GameWorld"/> instance owning the effect.</param>
		/// <remarks>This method will cause <see cref="ClutEffect.EffectScale"/> to attempt to arrive
		/// at <see cref="ClutEffect.EffectScaleTarget"/> at a uniform rate per unit time. This is useful
		/// for animating the fade-in/out of an effect.</remarks>
		public virtual void Update(float time, GameWorld world)
		{
			// Moves the scale toward the target at InterpSpeed per unit time both up and down, so
			// a full 0 to 1 fade takes about 3.2 time units.
			Utils.StepTowards(ref mEffectScale, mEffectScaleTarget, InterpSpeed, InterpSpeed, time);
		}

		/// <summary>
		/// Resets the effect to its initial state. (EffectScale = 0).
		/// </summary>
		public void Reset()
		{
			mEffectScale = 0.0f;
			mEffectScaleTarget = 0.0f;
		}

		/// <summary>
		/// Only the target is cleared; the scale then falls gradually through Update, unlike Reset,
		/// which zeroes it at once.
		/// </summary>
		public void FadeOut()
		{
			mEffectScaleTarget = 0.0f;
		}

		/// <summary>
		/// Instantiates this <see cref="ClutEffect"/> to use CLUT stylings
		/// provided via a given <see cref="ClutManager"/>.
		/// </summary>
		/// <param name="cm">A ClutManager from which to use CLUT stylings.</param>
		public ClutEffect(ClutManager cm)
		{
			mClutManager = cm;
		}
	}
}
