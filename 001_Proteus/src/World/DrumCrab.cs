/*
 * Builds a crab critter's state machine and the movement it uses each frame. The constructor links
 * the swarming, relaxing, submerging, sleeping, snoring, waking and calling states through timers,
 * animation ends and check callbacks. SwarmingMovement drives Swarming, Relaxing and Waking,
 * mixing group flocking forces with the player's position and the season. The sleep and wake
 * checks read the world hour, so crabs sleep through the evening and early morning, and summer
 * shortens that window. Calls are only made in summer, and each crab's local id staggers when it
 * calls.
 */
using System;
using Jalromex;
using Jalromex.AI;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using MonoSource;
using Tao.OpenGl;

namespace Proteus.World
{
	/// <summary>
	/// A small swarmy thing that acts a lot like a crab.
	/// </summary>
	internal class DrumCrab: Critter
	{
		/// <summary>
		/// These animation descriptions are static, so every crab shares them. Swarming, Relaxing,
		/// Submerging and Waking all reuse walkingAid.
		/// </summary>
		static private AnimInitData chattingAid = new AnimInitData("crabcritter", 16, 0, 0, 1, false);
		static private AnimInitData walkingAid = new AnimInitData("crabcritter", 16, 1, 0, 3, true);
		static private AnimInitData sleepingAid = new AnimInitData("crabcritter", 16, 0, 1, 1, true);
		static private AnimInitData snoringAid = new AnimInitData("crabcritter", 16, 1, 1, 7, true);

		public DrumCrab(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			AvoidCollisions = true;
			// Each crab draws its own thinking speed from 0.8 to 1.2 from the world RNG.
			mThinkingSpeed = World.RNG.RandomInRange(0.8f, 1.2f);
			BillboardResFactor = 6;

			// Swarming goes to Calling once TimeToHopCheck passes, which happens only in summer.
			// It goes to Relaxing once TimeToSleepCheck reports sleeping hours. It plays the
			// group's sound cue continuously.
			mFSM.AddState(new CritterState(this, Critter.State.Swarming,
			                               walkingAid)
					.WithConditionTransition(new CheckCondition(TimeToHopCheck), Critter.State.Calling)
					.WithMovement(new MovementCallback(SwarmingMovement))
						.WithStartEvent(new TransitionCallback(StartMoving))
						.WithSoundContinuous(group.InitData.SoundCueName)
					.WithSoundAttenuation(3.0f)
					.WithConditionTransition(new CheckCondition(TimeToSleepCheck), Critter.State.Relaxing));

			// Relaxing keeps moving for 3 to 6 s, slowed by SwarmingMovement, then goes to
			// Submerging.
			mFSM.AddState(new CritterState(this, Critter.State.Relaxing,
			                               walkingAid)
					.WithMovement(new MovementCallback(SwarmingMovement))
					.WithTimeTransition(3.0f, 6.0f, Critter.State.Submerging));

			// Submerging plays a thud and restores the animation speed through StartSleeping
			// before the crab reaches Sleeping.
			mFSM.AddState(new CritterState(this, Critter.State.Submerging,
			                               walkingAid)
					.WithTimeTransition(absoluteMinHeight, Critter.State.Sleeping)
					.WithStartEvent(new TransitionCallback(StartSleeping))
					.WithSound("crab thud"));

			// Waking keeps the sleepiness marker for 2 to 3 s while SwarmingMovement brings the
			// crab back up to speed, then Swarming resumes.
			mFSM.AddState(new CritterState(this, Critter.State.Waking,
			                               walkingAid)
					.WithMovement(new MovementCallback(SwarmingMovement))
					.WithTimeTransition(2.0f, 3.0f, Critter.State.Swarming).WithSleepiness());

			 // Calling plays the chatting animation once and then returns to Swarming.
			 mFSM.AddState(new CritterState(this, Critter.State.Calling,
			                               chattingAid)
					.WithAnimTransition(1, Critter.State.Swarming)
					.WithSoundContinuous(group.InitData.SoundCueName));

			// Sleeping wakes as soon as TimeToWakeCheck passes. Otherwise it snores after 5 to 35
			// s, and Snoring returns to Sleeping when its animation ends, so snores repeat through
			// the night.
			mFSM.AddState(new CritterState(this, Critter.State.Sleeping,
			                               sleepingAid)
					.WithConditionTransition(new CheckCondition(TimeToWakeCheck), Critter.State.Waking)
					.WithTimeTransition(5.0f, 35.0f, Critter.State.Snoring).WithSleepiness());

			mFSM.AddState(new CritterState(this, Critter.State.Snoring,
			                               snoringAid)
			        .WithAnimTransition(1, Critter.State.Sleeping)
					.WithSound("crab sneeze").WithSleepiness());

			SetStartState(State.Swarming);
		}

		/// <summary>
		/// Movement callback for Swarming, Relaxing and Waking. It sums the group wander,
		/// separation, attraction and player forces, then scales the result by season and state,
		/// adds collision avoidance and places the crab on the terrain.
		/// </summary>
		private void SwarmingMovement(CritterState state, Critter owner, float timeDelta)
		{
			float scale = 1;

			// Waking and Relaxing derive a velocity scale from the time left in the state through
			// a clamped Lerp. Every other state moves at the full scale of 1.
			if (state.Name == Critter.State.Waking)
			{
				scale = Jalromex.Core.Utils.Lerp(state.TimeLeftInState, 0, 2, 1, 0, true);
			}
			else if (state.Name == Critter.State.Relaxing)
			{
				scale = Jalromex.Core.Utils.Lerp(state.TimeLeftInState, 1, 3, 0, 1, true);
			}

			// Each flocking term is weighted by 0.15. Separation uses the distances 0.09 and 0.23,
			// attraction uses 0.3 and 0.7.
			Vector2f swarmForce = Group.WanderDir * 0.15f;

			swarmForce += Group.GetSeparationForce(LocalId,
			                                       0.09f,
			                                       0.23f).XY * 0.15f;
			swarmForce += Group.GetAttractForce(LocalId,
			                                    0.3f,
			                                    0.7f).XY * 0.15f;

			// In AnimalFriendMode, a player within InSquareRange(2) on the XY plane adds an
			// attraction toward the player. Unlike the other terms it is not weighted by 0.15, so
			// it outweighs them.
			if (World.Player.AnimalFriendMode)
			{
				Vector3f playerDiff = World.Player.Position - Position;
				if (playerDiff.XY.InSquareRange(2f))
				{
					swarmForce += Group.GetAttractForce(LocalId,
					                                    0.5f,
					                                    1.7f,
					                                    World.Player.Position).XY;
				}
			}

			// Repulsion from the player is added in every case, including after the friend-mode
			// attraction.
			swarmForce += Group.GetRepulsionForce(LocalId,
			                                      0.3f,
			                                      0.7f, World.Player.Position).XY * 0.15f;

			// Outside summer, both the force and the animation speed are halved. In summer,
			// AnimSpeedScale is set back to 1 every frame.
			if (World.CurrentSeason != Seasons.Summer)
			{
				swarmForce *= 0.5f;
				AnimSpeedScale = 0.5f;
			}
			else
			{
				AnimSpeedScale = 1;
			}

			// The state scale is applied before collision avoidance, so the avoidance correction
			// is computed from the slowed velocity and added to it unscaled.
			BugVel = swarmForce.XYZ * scale;
			BugVel += Group.ModifyToAvoidCollision(Position, timeDelta, BugVel, null);

			// Only X and Y of the candidate position are used. The height comes from the terrain,
			// with an offset of 0.
			Vector3f candidatePos = Position + BugVel * timeDelta;
			SetPosOnTerrain(candidatePos.X, candidatePos.Y, 0);
		}

		/// <summary>
		/// Submerging has no movement callback. Without this reset, a 0.5 animation scale set by
		/// SwarmingMovement outside summer would carry over into the sleep animations.
		/// </summary>
		private void StartSleeping(CritterState state, Critter owner)
		{
			AnimSpeedScale = 1;
		}

		private void StartMoving(CritterState state, Critter owner)
		{

		}

		/// <summary>
		/// The hop delay grows with local id. With 10 crabs, id 4 waits 4/10*5+5 = 7 s in Swarming.
		/// Ids below the count give delays from 5 to 10 s. Outside summer this check never passes.
		/// </summary>
		private bool TimeToHopCheck(CritterState state, Critter owner)
		{
			if (World.CurrentSeason == Seasons.Summer)
			{
				float hopTime = (float)(LocalId) / (float)(Group.Critters.Count) * 5 + 5;
				if (state.TimeInState > hopTime)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Sleep hours are after 19 or before 7 in summer, and after 16.5 or before 8 in other
		/// seasons. The boundary hours themselves count as awake.
		/// </summary>
		private bool TimeToSleepCheck(CritterState state, Critter owner)
		{
			float currentHour = World.CelestialSphere.CurrentHour;

			if (World.CurrentSeason == Seasons.Summer)
				return currentHour > 19 || currentHour < 7;

			return currentHour > 16.5f || currentHour < 8;
		}

		/// <summary>
		/// This is the exact inverse of the sleep check, so Sleeping ends as soon as the hour
		/// leaves the sleep window.
		/// </summary>
		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			return !TimeToSleepCheck(state, owner);
		}

        /// <summary>
        /// Acts only when the player is on the ground, moving faster than 1 in XY, and between 0
        /// and 5 units away on the XY plane. Influence falls linearly with distance: 1 unit gives 1
        /// - 1/5 = 0.8. The escape vector points from crab to player, with length equal to the
        /// influence. Inside 0.5 units (influence above 0.9) it is reversed and halved. Player
        /// velocity times influence, plus the escape vector, is averaged into BugVel.
        /// </summary>
        private void PlayWithPlayer()
        {
            if (World.Player.OnGround)
            {
                if (World.Player.VelXY.Length > 1f)
                {
                    Vector3f playerPos = World.Player.Position;
                    Vector3f diff = playerPos - this.Position;
                    diff.Z = 0f;
                    float distance = diff.Length;
                    float maxDistance = 5f;
                    if (distance > 0 && distance < maxDistance)
                    {
                        float influenceFactor = 1f - (distance / maxDistance);
                        Vector3f escapeDirection = diff;
                        escapeDirection.Length = influenceFactor;

                        if (influenceFactor > 0.9f)
                        {
                            escapeDirection *= -0.5f;
                        }
                        Vector3f repulsiveForce = new Vector3f(World.Player.VelXY) * influenceFactor + escapeDirection;
                        BugVel = (BugVel + repulsiveForce) * 0.5f;  // Average
                    }
                }
            } 
        }



	}
}
