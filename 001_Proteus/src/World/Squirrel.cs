/*
 * A squirrel critter run by a state machine. It sleeps hidden in a home tree, spirals down the
 * trunk in daytime, hops between random clear spots in its group's home region, then pauses and
 * squeaks. At bedtime, or when a moving player comes within range, it runs to the nearest tree and
 * climbs back up to sleep. The states share data through fields: mHomeTree, mAngleOnTrunk for the
 * spiral, and mItchyFeetTimer and mSqueaks, which are set on each pause and used up while waiting.
 * The season changes the pause length, the squeak count and the player detection range.
 */
using System;
using System.Collections.Generic;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Animationery;
using Jalromex.AI;

namespace Proteus.World
{
	public class Squirrel : Critter
	{
		private static float attenuation = 1f; //smallish noise
		/// <summary>
		/// One velocity setting shared by every squirrel; Goto passes it to ApplyVelDoomStyle.
		/// </summary>
		private static Critter.VelocityParams velParamsNormal = new Critter.VelocityParams(0.7f, true, 1.2f, 0.72f, 1.5f);

		#region members

		//vars
		private Tree mHomeTree;
		/// <summary>
		/// Target of the Relocating state, picked by BeginWalkChooseTarget or replaced each frame
		/// by the player's position in animal friend mode.
		/// </summary>
		private Vector3f mHangoutSpot;

		private float frameTime, runFrameTime;
		private float mRunSpeedFactor;

		/// <summary>
		/// Step-sound cue sets keyed by additionalInfo. It is static, so the first squirrel builds
		/// it and the rest share it.
		/// </summary>
		private static Dictionary<string, string[]> mStepCueDict;

		/// <summary>
		/// Angle around the home tree's trunk. UpdatePositionOnTreeTrunk turns it into a point at
		/// 0.75 of the tree's collision radius.
		/// </summary>
		private float mAngleOnTrunk;
		/// <summary>
		/// Counted down by PausingMovement; once it goes below zero, TimeToWalkCheck sends the
		/// squirrel hopping again.
		/// </summary>
		private float mItchyFeetTimer;
		/// <summary>
		/// Squeaks left in this pause. It is set by BeginStanding and reduced by one on each
		/// Calling.
		/// </summary>
		private int mSqueaks;
		private string[] mStepCueSets;
		/// <summary>
		/// Rotated before each use. With four cues the order is 1, 2, 3, 0, 1, and with set "3"
		/// (two cues) it alternates 1, 0.
		/// </summary>
		private int mCurrentStepIdx;
		/// <summary>
		/// Set when the squirrel flees home in fear, and cleared when it falls asleep. While set,
		/// GoingHomeMovement cues a looping run sound every frame.
		/// </summary>
		bool mRememberingFearOfPlayer;
		/// <summary>
		/// Latched by TimeToGoHomeCheck when the player scares the squirrel. It keeps
		/// TimeToWakeCheck false until OnSeasonChange clears it.
		/// </summary>
		bool mBearingGrudgeAgainstPlayer;

		#endregion

		#region initialization

		/// <summary>
		/// additionalInfo must be "1" to "4". It picks the run speed and the step cues, and any
		/// other value throws KeyNotFoundException at the dictionary lookup below.
		/// </summary>
		public Squirrel(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			frameTime = absoluteMinHeight;
			runFrameTime = 0.075f;

			AvoidCollisions = true;
			SetDoomStyleAnimData(AnimSpeedScale / 4f, 16, "squirrel");

			mRunSpeedFactor = 1f;
			// Values not listed keep the default factor of 1.
			switch (additionalInfo)
			{
				case "1": mRunSpeedFactor = 1.0f; break;
				case "2": mRunSpeedFactor = 0.8f; break;
				case "3": mRunSpeedFactor = 0.75f; break;
				case "4": mRunSpeedFactor = 1.25f; break;
			}

			DoomAnim idle = new DoomAnim(1, mDoomFrameSize, new Vector2i(0, 0), frameTime, true);
			DoomAnim pause = new DoomAnim(2, mDoomFrameSize, new Vector2i(1, 0), frameTime, false);

			// Five beat flags, one per run frame. BeginWalkChooseTarget attaches the step sounds
			// to these beats.
			DoomAnim run = new DoomAnim(5, mDoomFrameSize, new Vector2i(3, 0), runFrameTime, true)
				.WithBeats(1, 0, 0, 1, 0);
			run = run.WithVelocityBasedAnimSpeed(1);

			DoomAnim descend = new DoomAnim(4, mDoomFrameSize, new Vector2i(0, 3), new Vector2i(0, 3), new Vector2i(0, 4), runFrameTime, true);
			DoomAnim ascend = new DoomAnim(4, mDoomFrameSize, new Vector2i(4, 3), new Vector2i(4, 3), new Vector2i(4, 4), runFrameTime, true);


			if(mStepCueDict == null)
			{
				mStepCueDict = new Dictionary<string, string[]>();
				mStepCueDict["1"] = new string[4] { "squirrel1_stepA", "squirrel1_stepB", "squirrel1_stepC", "squirrel1_stepD" };
				mStepCueDict["2"] = new string[4] { "squirrel2_stepA", "squirrel2_stepB", "squirrel2_stepC", "squirrel2_stepD" };
				mStepCueDict["3"] = new string[2] { "squirrel3_stepA", "squirrel3_stepB" };
				mStepCueDict["4"] = new string[4] { "squirrel4_stepA", "squirrel4_stepB", "squirrel4_stepC", "squirrel4_stepD" };
			}
			mStepCueSets = mStepCueDict[additionalInfo];


			// Cycle: Sleeping, Descending, Relocating, ChoosingIdleAction, Waiting (which may loop
			// through Calling), then back to Relocating. Relocating or Waiting can break off to
			// GoingHome, then Ascending, then Sleeping.
			mFSM.AddState(new CritterState(this, State.Sleeping)
				.WithStartEvent(PickTreeAndTeleport)
				.WithConditionTransition(TimeToWakeCheck, State.Descending)
				.WithSoundContinuous("squirrel_intree")
				.WithSleepiness()
				);
			mFSM.AddState(new CritterState(this, State.Descending, descend)
				.WithSound("squirrel" + additionalInfo + "_descent")
				.WithStartEvent(BeginDescent)
				.WithMovement(DescendingTreeMovement)
				.WithConditionTransition(AtGroundCheck, State.Relocating)
				.WithSleepiness()
				.WithSoundAttenuation(attenuation)
				);
			mFSM.AddState(new CritterState(this, State.Relocating, run)
				.WithSoundContinuous("squirrel_dance_bg")
				.WithStartEvent(BeginWalkChooseTarget)
				.WithMovement(HoppingAlongMovement)
				.WithConditionTransition(TimeToPauseCheck, State.ChoosingIdleAction)
				.WithConditionTransition(TimeToGoHomeCheck, State.GoingHome)
				.WithSoundAttenuation(attenuation)
				);

			// Entered after every hop, not only the first landing, so BeginStanding resets the
			// timer and squeaks each time. PausingMovement counts down here too, so this 0.5 s is
			// part of the itchy-feet wait.
			mFSM.AddState(new CritterState(this, State.ChoosingIdleAction, idle)
				.WithStartEvent(BeginStanding)
				.WithMovement(PausingMovement)
				.WithTimeTransition(0.5f, State.Waiting)
				);
			mFSM.AddState(new CritterState(this, State.Waiting, idle)
				.WithMovement(PausingMovement)
				.WithConditionTransition(TimeToSqueakCheck, State.Calling)
				.WithConditionTransition(TimeToWalkCheck, State.Relocating)
				.WithConditionTransition(TimeToGoHomeCheck, State.GoingHome)
				.WithSoundContinuous("squirrel_sqeak_bg")
				.WithSoundAttenuation(attenuation)
				);
			// One play of the pause animation per squeak, then back to Waiting. In summer this
			// allows up to three squeaks per pause.
			mFSM.AddState(new CritterState(this, State.Calling, pause)
				.WithStartEvent(Squeak)
				.WithAnimTransition(1, State.Waiting)
				.WithSoundContinuous("squirrel_sqeak_bg")
				.WithSoundAttenuation(attenuation)
				);

			mFSM.AddState(new CritterState(this, State.GoingHome, run)
				.WithStartEvent(StartGoingHome)
				.WithMovement(GoingHomeMovement)
				.WithConditionTransition(AtHomeTreeCheck, State.Ascending)
				);
			mFSM.AddState(new CritterState(this, State.Ascending, ascend)
				.WithSound("squirrel" + additionalInfo + "_ascent")
				.WithStartEvent(BeginAscent)
				.WithMovement(ClimbingTreeMovement)
				.WithConditionTransition(InNestCheck, State.Sleeping)
				.WithSleepiness()
				.WithSoundAttenuation(attenuation)
				);

			SetStartState(State.Sleeping);
		}

		/// <summary>
		/// Aims the climb-down at the player's side of the tree. It takes the unit direction from
		/// tree to player and adds up to 0.3 of random jitter. With no home tree the squirrel stays
		/// where it is.
		/// </summary>
		private void BeginDescent(CritterState state, Critter owner)
		{
			if (mHomeTree != null)
			{
				Vector3f playerToTree1 = World.Player.Position - mHomeTree.Position;
				Vector2f playerToTree = playerToTree1.XY;
				playerToTree.Normalize();
				playerToTree += World.RNG.RandomVec2fDir() * 0.3f;
				SetPositionOnTreeTrunk(mHomeTree.GetHiddenPosition().Z, playerToTree);
			}
		}

		private void SetPositionOnTreeTrunk(float z, Vector2f radVec)
		{
			// Stores the angle, then snaps the squirrel onto the trunk at height z.
			mAngleOnTrunk = radVec.Direction;
			this.Position = new Vector3f(Position.X, Position.Y, z);
			UpdatePositionOnTreeTrunk();
		}

		private void UpdatePositionOnTreeTrunk()
		{
			// Turns the angle into a unit direction pointing out from the trunk. The sprite faces
			// the opposite way, toward the trunk. The squirrel sits at 0.75 of the collision
			// radius (radius 0.4 gives 0.3 from the centre) and keeps its current height.
			// mHomeTree must be set.
			Vector2f faceToPlayer = new Vector2f((double)(mAngleOnTrunk));
			mDoomFacingDir = -faceToPlayer;
			Vector3f p = mHomeTree.GetHiddenPosition() + faceToPlayer.XYZ * (mHomeTree.CollisionRadius * 0.75f);
			p.Z = Position.Z;
			this.Position = p;
		}

		private void BeginAscent(CritterState state, Critter owner)
		{
			// Keeps the current height and takes the angle from the tree toward the squirrel, so
			// the climb starts where it arrived.
			SetPositionOnTreeTrunk(Position.Z, (Position - mHomeTree.Position).XY);
		}

		/// <summary>
		/// A scared squirrel starts silently and then loops its run sound each frame; otherwise it
		/// gets one run cue. The home tree is re-picked as the nearest tree in the region, so it
		/// may change.
		/// </summary>
		private void StartGoingHome(CritterState state, Critter owner)
		{
			if(IsScaredOfPlayer())
			{
				mRememberingFearOfPlayer = true;
			}
			else
			{
				state.CueSound("squirrel_run", 1f);
			}
			mHomeTree = FindTreeInRegion(Group.HomeRegion, ScoreSquirrelTreeNearest);
		}

		private bool IsScaredOfPlayer()
		{
			// Only a player who is both inside the trigger range and moving scares the squirrel; a
			// player standing still does not.
			return Group.Threat.InTriggerRange && Group.Threat.Moving;
		}

		/// <summary>
		/// Squared distance keeps the same order as true distance without a square root.
		/// </summary>
		private float ScoreSquirrelTreeNearest(Tree candidateTree)
		{
			// Lower scores win. This uses X and Y like the other distance checks.
			return (candidateTree.Position - Position).XY.LengthSquared;
		}

		private void PickTreeAndTeleport(CritterState state, Critter owner)
		{
			// An existing home tree is kept; a new one is chosen only when none is set.
			if(mHomeTree == null)
			{
				mHomeTree = FindTreeInRegion(Group.HomeRegion, ScoreSquirrelTreeNearest);
			}
			mRememberingFearOfPlayer = false;

			if(mHomeTree != null)
			{
				// Teleports to the tree's hidden position, which Descending later starts from and
				// Ascending treats as the nest height.
				Position = mHomeTree.GetHiddenPosition();
			}
		}

		private void Squeak(CritterState state, Critter owner)
		{
			state.CueSound("squirrel_squeak", 1f);
			mSqueaks--;
		}

		//called once on arriving at the ground
		private void BeginStanding(CritterState state, Critter owner)
		{
			// In summer the squirrel waits 2.7 s and squeaks three times. In other seasons it
			// waits 15 s and stays silent.
			if(World.CurrentSeason == Seasons.Summer)
			{
				mItchyFeetTimer = 2.7f;
				mSqueaks = 3;
			}
			else
			{
				mItchyFeetTimer = 15f;
				mSqueaks = 0;
			}
		}

		//choose next running direction and step sounds
		private void BeginWalkChooseTarget(CritterState state, Critter owner)
		{
			// Replaces the Relocating state's beat sounds on each hop, so the step cues rotate
			// through the set.
			mCurrentStepIdx++;
			mCurrentStepIdx %= mStepCueSets.Length;
			GetState(State.Relocating).WithAnimBeatSounds(mStepCueSets[mCurrentStepIdx]);

			mHangoutSpot = PickRandomClearSpot(Group.HomeRegion).XYZ;
		}

		#endregion

		#region conditions & transitions

		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			// always wait for at least 5 seconds - ensures we don't wake up and run off just after mail Critter
			// jumps out of the tree (to stop zoetrope effect!)
			return NotSquirrelBedtime() && !mBearingGrudgeAgainstPlayer && !PlayerNearHomeTree() && state.TimeInState > 5f;
		}

		private bool PlayerNearHomeTree()
		{
			// 4 is 2 squared: a horizontal distance under 2 units counts as near.
			return mHomeTree != null && (mHomeTree.Position - Group.Threat.Position).XY.LengthSquared < 4f;
		}

		private bool NotSquirrelBedtime()
		{
			// CurrentHour must lie strictly between 6.5 and 17.5.
			return World.CelestialSphere.CurrentHour > 6.5f && World.CelestialSphere.CurrentHour < 17.50f;
		}

		private bool TimeToGoHomeCheck(CritterState state, Critter owner)
		{
			// Fear wins over the time of day and also latches the grudge that stops the next
			// wake-up.
			if(IsScaredOfPlayer())
			{
				mBearingGrudgeAgainstPlayer = true;
				return true;
			}
			return !NotSquirrelBedtime();
		}

		private bool TimeToPauseCheck(CritterState state, Critter owner)
		{
			// The hop ends after 1.5 s, or within 0.5 units in 3D (0.25 squared).
			if(state.TimeInState > 1.5f || (mHangoutSpot - Position).LengthSquared < 0.25f)
			{
				return true;
			}
			float distThresh = 0.05f;
			// This horizontal check also ends the hop when the target is 0.05 away in XY but its
			// height differs by 0.5 or more.
			return (mHangoutSpot.XY - Position.XY).LengthSquared <= distThresh * distThresh;
		}

		private bool TimeToSqueakCheck(CritterState state, Critter owner)
		{
			// Waits 0.5 s in Waiting before each squeak while squeaks remain.
			if(state.TimeInState > 0.5f && mSqueaks > 0)
			{
				return true;
			}
			return false;
		}

		private bool TimeToWalkCheck(CritterState state, Critter owner)
		{
			if(mItchyFeetTimer < 0f)
			{
				return true;
			}
			return false;

		}

		private bool AtGroundCheck(CritterState state, Critter owner)
		{
			float terrainZ = World.GetTerrainHeight(Position.X, Position.Y);
			// Counts as landed within 0.05 above the terrain at the current XY.
			return Position.Z < terrainZ + 0.05f;
		}

		private bool AtHomeTreeCheck(CritterState state, Critter owner)
		{
			// Arrival is horizontal distance within the collision radius plus 0.05. A radius of
			// 0.4 gives 0.45, compared as 0.2025 squared.
			float distThresh = mHomeTree.CollisionRadius + 0.05f;
			Vector3f treeTopPos = mHomeTree.Position;
			return (treeTopPos.XY - Position.XY).LengthSquared <= distThresh * distThresh;
		}

		private bool InNestCheck(CritterState state, Critter owner)
		{
			Vector3f wholeTree = mHomeTree.GetHiddenPosition();
			float topOfHiddenPart = wholeTree.Z;
			// The climb ends once the squirrel is above the hidden position's height.
			return Position.Z > topOfHiddenPart;

		}

		#endregion

		#region movement

		private void DescendingTreeMovement(CritterState state, Critter owner, float timeDelta)
		{
			// Descends at 1.25 units per second while the angle grows by 1.5 per second. Ascent is
			// slower (1.025) and turns the other way.
			Position += Vector3f.UnitZ * -1.25f * timeDelta;
			mAngleOnTrunk += 1.5f * timeDelta;
			UpdatePositionOnTreeTrunk();
		}

		private void PausingMovement(CritterState state, Critter owner, float timeDelta)
		{
			mItchyFeetTimer -= timeDelta;
		}

		private void ClimbingTreeMovement(CritterState state, Critter owner, float timeDelta)
		{
			Position += Vector3f.UnitZ * 1.025f * timeDelta;
			mAngleOnTrunk -= 1.5f * timeDelta;
			UpdatePositionOnTreeTrunk();
		}

		private void HoppingAlongMovement(CritterState state, Critter owner, float timeDelta)
		{
			if(World.Player.AnimalFriendMode) //wheee!
			{
				mHangoutSpot = World.Player.Position;
			}
			// Hopping clears the exemption so every obstacle is avoided; going home exempts the
			// home tree so the squirrel can reach its trunk.
			mCollisionAvoidanceException = null;
			Goto(timeDelta, mHangoutSpot, 1f);
		}

		private void GoingHomeMovement(CritterState state, Critter owner, float timeDelta)
		{
			if(mRememberingFearOfPlayer)
			{
				state.CueSound("squirrel_runloop", 1f);
			}
			mCollisionAvoidanceException = mHomeTree;
			Goto(timeDelta, mHomeTree.Position, 1.25f);
		}

		private void Goto(float timeDelta, Vector3f targetPos, float speedMult)
		{
			// The group's pull toward the target is scaled by this squirrel's run factor and the
			// caller's multiplier. For type "4" going home that is 1.25 × 1.25 = 1.5625.
			Vector3f accel = Group.GetAttractForce(LocalId, 0f, 0.0001f, targetPos);
			ApplyVelDoomStyle(timeDelta, accel * mRunSpeedFactor * speedMult, velParamsNormal);
		}

		#endregion

		internal override void Update(float time)
		{
			base.Update(time);
		}

		public override void Draw()
		{
			// Nothing is drawn until an animation is current.
			if (GetCurrentAnimInfo() == null)
			{
				return;
			}
			// Vector from the camera target back to the camera, flattened to XY and normalised,
			// used to pick the sprite angle.
			Vector3f camToCritterXY = World.TxRenderer.Camera.Position - World.TxRenderer.Camera.Target;
			Vector2f camSideVXY = camToCritterXY.XY;
			camSideVXY.Normalize();
			DrawDoomStyle(camSideVXY, World.Player.RightVec, mDoomFacingDir);
		}

		public override void OnSeasonChange()
		{
			base.OnSeasonChange();
			// Each season restarts in Sleeping with the grudge forgiven. Outside summer the
			// detection range rises from 1.2 to 4.2, so the squirrel flees much sooner.
			SetStartState(State.Sleeping);
			mBearingGrudgeAgainstPlayer = false;
			if(World.CurrentSeason == Seasons.Summer)
			{
				Group.PlayerDetectionRange = 1.2f;
			}
			else
			{
				Group.PlayerDetectionRange = 4.2f;
			}
		}


	}
}
