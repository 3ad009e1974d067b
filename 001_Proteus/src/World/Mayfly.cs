/*
 * Runs a mayfly's yearly cycle as a state machine. It starts Hidden underground, then either peeps
 * up briefly or, in summer, hatches and rises. Outside the dying season it bounces between a
 * random floor and ceiling above the terrain, with Rising and Falling handing over at those
 * heights. In the dying season a falling mayfly lands and sleeps. From Sleeping it struggles
 * upward and tumbles back, and each landing uses up one struggle until the animation freezes on a
 * random frame.
 */
using Jalromex;
using Jalromex.AI;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using MonoSource;

namespace Proteus.World
{
	/// <summary>
	/// Big pretty bugs with alien life-cycles. Bang.
	/// </summary>
	internal class Mayfly: Critter
	{
		private static AnimInitData grubAid = new AnimInitData("mightfly", 16, 0, 2, 8, true);
		private static AnimInitData hatchAid = new AnimInitData("mightfly", 16, 0, 3, 6, true);
		private static AnimInitData riseAid = new AnimInitData("mightfly", 16, 0, 0, 4, true);
		private static AnimInitData fallAid = new AnimInitData("mightfly", 16, 4, 0, 2, true);
		private static AnimInitData struggleAid = new AnimInitData("mightfly", 16, 6, 0, 2, true);
		private static AnimInitData sleepAid = new AnimInitData("mightfly", 16, 0, 1, 7, true);

		/// <summary>
		/// Set from World.RNG.Next(25, 35) each time Rising starts. StartSleeping decrements it on
		/// each landing. At zero or below, StruggleToFlyCheck allows no more struggles.
		/// </summary>
		private int mStrugglesUntilDeath;

		/// <summary>
		/// Upward speed while rising. It starts as the negative of the current fall speed and grows
		/// by 1 per second.
		/// </summary>
		private float mRiseSpeed;
		/// <summary>
		/// Downward speed used by FallingMovement. It is not reset between falls, and StartRising
		/// continues from it.
		/// </summary>
		private float mFallSpeed;
		private float mMaxFallSpeed;
		/// <summary>
		/// Rising ends above this height over the terrain (1.3 to 1.5). Falling turns back into
		/// rising below mMinFallHeight (0.5 to 0.65). StartRising re-rolls both.
		/// </summary>
		private float mMaxRiseHeight;
		private float mMinFallHeight;
		private float wanderSpeed = 0.1f;

		/// <summary>
		/// Compared directly with World.CurrentSeason in InDyingSeason.
		/// </summary>
		private int mDyingSeason = 2;

		public Mayfly(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			mThinkingSpeed = World.RNG.RandomInRange(0.75f, 1.25f);
			BillboardResFactor = 6;

			// Hidden goes to Emerging in summer, or to Peeping through PeepFromGroundCheck, which
			// reads this state's 3 to 25 s timer. StartPeeping flips the sprite each time Hidden
			// is entered, so peeps alternate sides.
			mFSM.AddState(new CritterState(this, Critter.State.Hidden)
			         .WithConditionTransition(new CheckCondition(HatchCheck), Critter.State.Emerging)
			         .WithConditionTransition(new CheckCondition(PeepFromGroundCheck), Critter.State.Peeping)
			         .WithTimeTransition(3, 25, Critter.State.Null)
			         .WithStartEvent(new TransitionCallback(StartPeeping))
			         .WithSleepiness());

			mFSM.AddState(new CritterState(this, Critter.State.Peeping, grubAid)
			         .WithAnimTransition(1, Critter.State.Hidden)
			         .WithSleepiness());

			mFSM.AddState(new CritterState(this, Critter.State.Emerging, hatchAid)
			         .WithAnimTransition(1, Critter.State.Rising));

			// Rising hands over to Falling once StopRisingCheck passes. StartRising picks new
			// heights and a new struggle count.
			mFSM.AddState(new CritterState(this, Critter.State.Rising, riseAid)
			         .WithConditionTransition(new CheckCondition(StopRisingCheck), Critter.State.Falling)
			         .WithMovement(new MovementCallback(RisingMovement))
			         .WithStartEvent(new TransitionCallback(StartRising))
			         .WithSoundContinuous(group.InitData.SoundCueName));

			mFSM.AddState(new CritterState(this, Critter.State.Calling, fallAid)
			         .WithAnimTransition(1, Critter.State.Falling)
				.WithMovement(new MovementCallback(FallingMovement))
			         .WithSoundContinuous(group.InitData.SoundCueName));

			// Falling returns to Rising near the floor. In the dying season it instead continues
			// to the ground and goes to Sleeping.
			mFSM.AddState(new CritterState(this, Critter.State.Falling, fallAid)
			         .WithConditionTransition(new CheckCondition(StartRisingCheck), Critter.State.Rising)
				.WithConditionTransition(new CheckCondition(CollapseOnGroundCheck), Critter.State.Sleeping)
			         .WithMovement(new MovementCallback(FallingMovement))
			         .WithSoundContinuous(group.InitData.SoundCueName));

			mFSM.AddState(new CritterState(this, Critter.State.Tumbling, struggleAid)
				.WithConditionTransition(new CheckCondition(CollapseOnGroundCheck), Critter.State.Sleeping)
			         .WithMovement(new MovementCallback(FallingMovement)));

			// Sleeping rises again once the dying season is over, or struggles through
			// StruggleToFlyCheck. StartSleeping snaps the mayfly to the ground and counts the
			// landing.
			mFSM.AddState(new CritterState(this, Critter.State.Sleeping, sleepAid)
				.WithConditionTransition(new CheckCondition(ReturnToLifeCheck), Critter.State.Rising)
				.WithConditionTransition(new CheckCondition(StruggleToFlyCheck), Critter.State.Struggling)
				.WithTimeTransition(7, 15, Critter.State.Null)
			         .WithStartEvent(new TransitionCallback(StartSleeping))
				.WithMovement(new MovementCallback(SleepingMovement))
			         .WithSoundContinuous(group.InitData.SoundCueName).WithSleepiness());

			// A short upward spasm of 0.05 to 0.25 s, after which Tumbling carries the mayfly back
			// down to Sleeping.
			mFSM.AddState(new CritterState(this, Critter.State.Struggling, struggleAid)
			         .WithTimeTransition(0.05f, 0.25f, Critter.State.Tumbling)
			         .WithMovement(new MovementCallback(StrugglingMovement))
			         .WithSound("mayfly spasm").WithSleepiness());
	

			SetStartState(Critter.State.Hidden);
		}

		public override void OnSeasonChange()
		{
			// Resetting before base.OnSeasonChange puts every mayfly back underground each spring,
			// whatever state it was in.
			if (World.CurrentSeason == Seasons.Spring)
			{
				mFSM.Reset(Critter.State.Hidden);
			}
			base.OnSeasonChange();
		}

		private bool StartRisingCheck(CritterState state, Critter owner)
		{
			if (InDyingSeason())
				return false;

			// Applies only outside the dying season. True once the mayfly drops below
			// mMinFallHeight over the terrain at its XY position.
			float terrainHeight = World.GetTerrainHeight(Position.X, Position.Y);
			return Position.Z < mMinFallHeight + terrainHeight;
		}

		private bool InDyingSeason()
		{
			return World.CurrentSeason == mDyingSeason;
		}

		private bool ReturnToLifeCheck(CritterState state, Critter owner)
		{
			return !InDyingSeason();
		}

		/// <summary>
		/// Snaps Z to the terrain height, then uses up one struggle. When none remain, the sleeping
		/// animation is stopped on a random frame and left there.
		/// </summary>
		private void StartSleeping(CritterState state, Critter owner)
		{
			Position = new Vector3f(Position.X, Position.Y, World.GetTerrainHeight(Position.X,
			                                                                        Position.Y));

			mStrugglesUntilDeath--;

			if (mStrugglesUntilDeath <= 0)
			{
				state.Anim.Stop();
				state.Anim.SetRandomFrame(World.RNG);
			}
		}

		private void StartPeeping(CritterState state, Critter owner)
		{
			BillboardFlip = !BillboardFlip;
		}

		/// <summary>
		/// With no struggles left, it never struggles. With a threat in trigger range, it struggles
		/// once its time asleep passes a wait derived from the remaining struggles through a
		/// clamped Lerp. Otherwise it falls back to the state's own time transition.
		/// </summary>
		private bool StruggleToFlyCheck(CritterState state, Critter owner)
		{
			if (mStrugglesUntilDeath <= 0)
				return false;

			float maxFlyingWait = Utils.Lerp((float)mStrugglesUntilDeath, 25, 0, 2, 6, true);

			if (owner.Group.Threat.InTriggerRange && state.TimeInState > maxFlyingWait)
				return true;

			return state.CheckTimeTransition();
		}

		private bool CollapseOnGroundCheck(CritterState state, Critter owner)
		{
			if (!InDyingSeason())
				return false;

			float terrainHeight = World.GetTerrainHeight(Position.X, Position.Y);
			return Position.Z <= terrainHeight;
		}

		private bool StopRisingCheck(CritterState state, Critter owner)
		{
			float terrainHeight = World.GetTerrainHeight(Position.X, Position.Y);
			return Position.Z > mMaxRiseHeight + terrainHeight;
		}

		private bool HatchCheck(CritterState state, Critter owner)
		{
			return World.CurrentSeason == Seasons.Summer;
		}

		/// <summary>
		/// Rain with cloud cover at this position stops peeping. Otherwise the mayfly peeps when
		/// the Hidden timer expires.
		/// </summary>
		private bool PeepFromGroundCheck(CritterState state, Critter owner)
		{
			if (World.CloudLayer.IsRaining())
			{
				bool cloudAtLocation = World.CloudLayer.CloudCoverAtPos(Position);
				if (cloudAtLocation)
					return false;
			}

			return state.CheckTimeTransition();
		}

		private void StartRising(CritterState state, Critter owner)
		{
			mMinFallHeight = World.RNG.RandomInRange(0.5f, 0.65f);
			mMaxRiseHeight = World.RNG.RandomInRange(1.3f, 1.5f);

			// Starting at minus the fall speed lets the downward motion continue and then reverse
			// smoothly. With a fall speed of 0.5, the rise speed starts at -0.5, passes zero after
			// 0.5 s and then climbs.
			mRiseSpeed = -mFallSpeed;
			mMaxFallSpeed = 0.5f;

			mStrugglesUntilDeath = World.RNG.Next(25, 35);
		}

		private void RisingMovement(CritterState state, Critter owner, float timeDelta)
		{
			ChangePosition(0, 0, mRiseSpeed * timeDelta);
			
			HorizontalFlight(timeDelta);

			mRiseSpeed += timeDelta * 1;
		}

		private void StrugglingMovement(CritterState state, Critter owner, float timeDelta)
		{
			// Moves up at 0.45 of whatever mRiseSpeed was left from the last rise.
			ChangePosition(0, 0, mRiseSpeed * timeDelta * 0.45f);
		}

		private void SleepingMovement(CritterState state, Critter owner, float timeDelta)
		{
		}

		private void FallingMovement(CritterState state, Critter owner, float timeDelta)
		{

			// Moves down by mFallSpeed, then steps mFallSpeed toward mMaxFallSpeed (0.5), passing
			// rate arguments of three times that value.
			ChangePosition(0, 0, -mFallSpeed * timeDelta);
			HorizontalFlight(timeDelta);

			Jalromex.Core.Utils.StepTowards(ref mFallSpeed, mMaxFallSpeed, mMaxFallSpeed * 3, mMaxFallSpeed * 3, timeDelta);
		}

		private void HorizontalFlight(float timeDelta)
		{
			// Drifts along the group wander direction at wanderSpeed (0.1) per second. Both rising
			// and falling use this.
			Vector3f swarmForce = Group.WanderDir.XYZ * wanderSpeed * timeDelta;

			Position += swarmForce;
		}
	}
}
