namespace Proteus.World
{
	/// <summary>
	/// Tuning of the player's run energy on slopes (PlayerObject.ModifyMovementInput). Rates are
	/// per second; energy and suppression run from 0 to 1.
	/// </summary>
	public static class Constants
	{
		/// <summary>Energy drain while no movement is asked for.</summary>
		public const float RUN_ENERGY_DEPLETION_REQUEST = 0.5f;
		/// <summary>Energy drain while moving.</summary>
		public const float RUN_ENERGY_DEPLETION_GOT = 0.2f;
		public const float RUN_SUPPRESSION_REQUEST = 0.5f;
		/// <summary>How fast a suppression of 1 (set on landing and on sitting) wears off.</summary>
		public const float RUN_SUPPRESSION_RATE = 0.5f;
		/// <summary>Length of the wandering tendency added to the slope's pull.</summary>
		public const float EXTRA_SPEED_WIGGLE = 0.1f;
		public const float STRUGGLE_OSCILLATOR_RATE = 1f;
		/// <summary>Energy gained per second walking downhill, up to the slope's target.</summary>
		public const float RUN_ACCEL_FACTOR_DOWNHILL = 0.6f;
		public const float SPEED_LOSS_GOT_UPHILL = 2f;
		/// <summary>Range of the pulsing slowdown on an uphill walk.</summary>
		public const float UPHILL_STRUGGLE_MIN = 0.2f;
		public const float UPHILL_STRUGGLE_MAX = 0.5f;
	}
}
