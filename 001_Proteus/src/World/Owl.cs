/*
 * Moves an owl between perches during the listed night-time periods. InitPerch places the owl on a
 * home position the first time one is found. While Relaxing, LookForNextPerch searches for the
 * next perch and counts down a 4 to 10 s wait. When both are ready, Relocating flies the owl there
 * in a straight line, and ReachedNextPerchCheck snaps it onto the new perch and restarts the
 * search. At any time of day not in the list, the owl is Hidden and invisible.
 */
using System;
using System.Collections.Generic;
using Jalromex;
using Jalromex.AI;
using Jalromex.Animationery;
using Jalromex.Maths;
using Lua = LuaInterface.Lua;

namespace Proteus.World
{
	/// <summary>
	/// Sort of a CodedNPC. A moving critter.
	/// </summary>
	internal class Owl: Critter
	{
		/// <summary>
		/// Stays false until FindHomePosInRegion succeeds, so InitPerch retries on every entry to
		/// Relaxing until then.
		/// </summary>
		private bool mInitialPerchPlacementDone = false;
		private Vector3f mNextPerchPos = Vector3f.Zero;
		private Vector3f mCurrentPerchPos;
		/// <summary>
		/// True while mNextPerchPos holds a usable target. SetPosToNextPerch clears it, which
		/// starts a new search.
		/// </summary>
		private bool mNextPerchPosFound = false;
		private float mTimeUntilNextPerch = 0;
		/// <summary>
		/// Fraction of the flight from mCurrentPerchPos to mNextPerchPos, where 1 means arrival.
		/// </summary>
		private float mProgressBetweenPerches = 0;

		private readonly List<string> nocturnalTimes =
			new List<string> {"dusk3", "preMidnight", "midnight", "postMidnight", "dawn1" };

		public Owl(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			AnimInitData relaxAID = new AnimInitData("owl", 32, 0, 2, 1, true);
			AnimInitData flyAID = new AnimInitData("owl", 32, 0, 2, 4, false);
			AnimInitData idleAID = new AnimInitData("owl", 32, 0, 0, 8, true);

			// Relaxing calls every 0.5 to 0.9 s through Calling. It flies once
			// NextPerchOkAndTimeToFlyCheck passes, and hides when the time of day leaves the
			// nocturnal list.
			mFSM.AddState(new CritterState(this, Critter.State.Relaxing, relaxAID)
				.WithMovement(new MovementCallback(LookForNextPerch))
				.WithStartEvent(new TransitionCallback(InitPerch))
				.WithTimeTransition(0.5f, 0.9f, Critter.State.Calling)
				.WithConditionTransition(new CheckCondition(NextPerchOkAndTimeToFlyCheck), Critter.State.Relocating)
				.WithConditionTransition(new CheckCondition(TimeToSleepCheck), Critter.State.Hidden)
				.WithSleepiness());

			mFSM.AddState(new CritterState(this, Critter.State.Hidden).WithConditionTransition(new CheckCondition(TimeToWakeCheck), Critter.State.Relaxing)
				.Invisible());

			mFSM.AddState(new CritterState(this, Critter.State.Launching, flyAID)
				.WithMovement(new MovementCallback(FlyingMovement))
				.WithAnimTransition(1, Critter.State.Relocating)
				.WithConditionTransition(new CheckCondition(ReachedNextPerchCheck), Critter.State.Relaxing));

			mFSM.AddState(new CritterState(this, Critter.State.Relocating, idleAID)
					.WithMovement(new MovementCallback(FlyingMovement))
					.WithStartEvent(new TransitionCallback(StartFlight))
					.WithConditionTransition(new CheckCondition(ReachedNextPerchCheck), Critter.State.Relaxing));

			mFSM.AddState(new CritterState(this, Critter.State.Calling, relaxAID)
				.WithTimeTransition(1, Critter.State.Relaxing)
				.WithSound(group.InitData.SoundCueName)
				.WithSleepiness());

			SetStartState(Critter.State.Relaxing);

			BillboardResFactor = 4;
		}

		private void InitPerch(CritterState state, Critter owner)
		{
			if (!mInitialPerchPlacementDone)
			{
				Vector3f perchPos;
				mNextPerchPosFound = FindHomePosInRegion(Position, false, out perchPos);
				if (mNextPerchPosFound)
				{
					mNextPerchPos = perchPos;
					SetPosToNextPerch();
					mInitialPerchPlacementDone = true;
				}
			}
		}

		private void LookForNextPerch(CritterState state, Critter owner, float timeDelta)
		{
			// Makes one search attempt per frame, 5 to 10 units away, until a perch is found.
			if (!mNextPerchPosFound)
				FindNextPerchPos(5, 10);
			
			mTimeUntilNextPerch -= timeDelta;
		}

		private void FindNextPerchPos(float minDistanceAway, float maxDistanceAway)
		{
			// Combines a random heading with a random distance from the current position. Nothing
			// is chosen if no tile lies there or the tile offers no home position.
			Vector3f candidateDir = new Vector3f((World.RNG.NextDouble() * Math.PI * 2.0));
			candidateDir *= World.RNG.RandomInRange(minDistanceAway, maxDistanceAway);
			candidateDir += Position;

			MapTile candidateTile = World.GetTile(candidateDir);
			if (candidateTile != null)
			{
				Vector3f perchPos;
				mNextPerchPosFound = FindHomePosOnTile(candidateTile, false, out perchPos);
				if (mNextPerchPosFound)
				{
					mNextPerchPos = perchPos;
				}
			}
		}

		private void SetPosToNextPerch()
		{
			// On arrival the target becomes the new current perch, and both the search and the 4
			// to 10 s wait start again.
			Position = mCurrentPerchPos = mNextPerchPos;
			mNextPerchPosFound = false;
			mProgressBetweenPerches = 0;
			mTimeUntilNextPerch = World.RNG.RandomInRange(4, 10);
		}

		private void FlyingMovement(CritterState state, Critter owner, float timeDelta)
		{
			// Linear interpolation. The position is set before progress advances, so each frame
			// shows the previous frame's progress.
			Vector3f flyingVec = mNextPerchPos - mCurrentPerchPos;

			float flyingDistance = flyingVec.Length;

			Position = mCurrentPerchPos + flyingVec * mProgressBetweenPerches;

			float flyingSpeed = 1.4f;

			// Progress grows by 1.4 / distance per second, so a 7-unit flight takes 7 / 1.4 = 5 s.
			// A zero-length flight divides by zero, which makes progress infinite and counts as
			// arrival at once.
			mProgressBetweenPerches += timeDelta / (flyingDistance / flyingSpeed);

			// Sideways axis relative to the player's view. The sign of its dot product with the
			// flight direction decides whether the sprite is mirrored.
			Vector3f facingVec = (Position - World.Player.Position).CrossProduct(Vector3f.UnitZ);

			float dotProduct = flyingVec.DotProduct(facingVec);

			BillboardFlip = dotProduct < 0;
		}

		/// <summary>
		/// Has side effects: on arrival it snaps the owl onto the perch before Relaxing starts.
		/// </summary>
		private bool ReachedNextPerchCheck(CritterState state, Critter owner)
		{
			if (mProgressBetweenPerches >= 1.0f)
			{
				SetPosToNextPerch();
				return true;
			}
			return false;
		}

		private bool NextPerchOkAndTimeToFlyCheck(CritterState state, Critter owner)
		{
			return mNextPerchPosFound && mTimeUntilNextPerch <= 0;
		}

		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			return nocturnalTimes.Contains(World.CelestialSphere.CurrentTimeOfDay);
		}

		private bool TimeToSleepCheck(CritterState state, Critter owner)
		{
			return !nocturnalTimes.Contains(World.CelestialSphere.CurrentTimeOfDay);
		}

		private void StartFlight(CritterState state, Critter owner)
		{
			// Each flight starts from the owl's current position, which is the current perch after
			// SetPosToNextPerch.
			mCurrentPerchPos = Position;
		}
	}
}
