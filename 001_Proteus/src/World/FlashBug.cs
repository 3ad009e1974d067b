/*
 * Flies a bug in circling loops above the terrain at night. Swarming turns the bug at a rate that
 * SetSteer picks on each entry, and an oscillator makes it bob up and down. Calling plays the
 * group sound once and then returns to Swarming, which picks a new turning direction and rate.
 * Hidden holds for as long as TimeIsBetween(6.5, 19) is true.
 */
using Tao.OpenGl;
using Jalromex;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{
	internal class FlashBug: Critter
	{
		/// <summary>
		/// Advanced each frame in SwarmingMovement. Its value is added to a base height of 0.5
		/// above the terrain.
		/// </summary>
		private Oscillator mHeightOscillator;
		/// <summary>
		/// Turning rate in degrees per second; its sign sets the turning direction.
		/// </summary>
		private float mSteerAngVel = 0;

		public FlashBug(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			mHeightOscillator = new Oscillator(0.25f, 4, World.RNG.RandomInRange(0f, 1f));
			mThinkingSpeed = World.RNG.RandomInRange(0.75f, 1.25f);

			BillboardResFactor = 6;

			AnimInitData idleAID = new AnimInitData("flycritter", 16, 0, 0, 1, false);
			AnimInitData moveAID = new AnimInitData("flycritter", 16, 1, 0, 5, false);

			mFSM.AddState(new CritterState(this, Critter.State.Swarming, moveAID)
					.WithTimeTransition(10, 16, Critter.State.Calling)
					.WithConditionTransition(new CheckCondition(TimeToSleepCheck), Critter.State.Hidden)
					.WithMovement(new MovementCallback(SwarmingMovement))
					.WithStartEvent(new TransitionCallback(SetSteer)));

			mFSM.AddState(new CritterState(this, Critter.State.Calling, idleAID)
					.WithAnimTransition(1, Critter.State.Swarming)
					.WithSound(group.InitData.SoundCueName));

			mFSM.AddState(new CritterState(this, Critter.State.Hidden)
					.WithConditionTransition(new CheckCondition(TimeToWakeCheck), Critter.State.Swarming));

			SetStartState(Critter.State.Swarming);
		}

		private void SwarmingMovement(CritterState state, Critter owner, float timeDelta)
		{
			mHeightOscillator.Update(timeDelta);

			// FacingAngle is kept in degrees and converted only to build the heading. A small
			// group wander drift, weighted by 0.15, is then added to the heading.
			FacingAngle += mSteerAngVel * timeDelta;
			Vector2f facingVec = new Vector2f(Utils.DegToRad(FacingAngle));

			BugVel = (facingVec + Group.WanderDir * 0.15f).XYZ;
			Vector3f candidatePos = Position + BugVel * timeDelta;
			SetPosOnTerrain(candidatePos.X, candidatePos.Y, 0.5f + mHeightOscillator.GetValue());
		}

		private void SetSteer(CritterState state, Critter owner)
		{
			// Picks 400 to 700 degrees per second and negates it when RandomBool returns true.
			mSteerAngVel = owner.World.RNG.RandomInRange(400f, 700f);
			if (owner.World.RNG.RandomBool())
				mSteerAngVel *= -1;
		}

		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			return !TimeToSleepCheck(state, owner);
		}

		/// <summary>
		/// The bug is hidden from 6.5 to 19, so it is out only at night.
		/// </summary>
		private bool TimeToSleepCheck(CritterState state, Critter owner)
		{
			return TimeIsBetween(6.5f, 19.0f);
		}
	}
}
