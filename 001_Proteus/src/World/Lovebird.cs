/*
 * Drives a pair of tailed flying critters through a seasonal state machine. They wait off the map,
 * migrate in, feed by day and sleep in a shared nest by night. They court by rising and spiralling
 * together and then falling back, and they migrate out once snow season has lasted a while. The
 * constructor wires each state's start event, movement callback and transition checks into mFSM,
 * and the base Critter update runs them. Each frame, Update then advances the tail chain and Draw
 * renders the body, then the tail. Bird 0 alone chooses the group's nest position, and each bird
 * finds its partner through Group.Critters by LocalId.
 */
using System;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using Proteus.Game;

namespace Proteus.World
{
	/// <summary>
	/// Expects to be one of two critters in its group with LocalId 0 or 1, because the courting and
	/// spiral code reaches the partner as 1 - LocalId.
	/// </summary>
	internal class Lovebird : Critter
	{
		#region Members

		// Tail
		private const float tailOffset = 0.02f;
		private Animation mTailAnim;
		/// <summary>
		/// Chain of segments, each attached to the one before it: 31 long for bird 0 and 22 for the
		/// other bird.
		/// </summary>
		private TailSegment[] mTail;
		/// <summary>
		/// Stays -1 while no spark shows; otherwise it is an index into the first ten segments.
		/// </summary>
		private int mSparkSegment = -1; // Which, if any of the tail segments to blink
		private float mSparkTimeToLive; // Counter for remaining lifetime of sparkles
		/// <summary>
		/// Counts down in seconds; when it drops below zero a spark starts and the counter is
		/// topped up by mTimeBetweenSparks.
		/// </summary>
		private float mTimeTilNextSpark; // Counter til next sparkling bird
		private const float mSparkLifetime = 0.57f;
		private const float mTimeBetweenSparks = 4f;
		/// <summary>
		/// Frame count of the tail animation; ordinary segments use frames 0 to 23 and a sparking
		/// segment uses 16 to 19.
		/// </summary>
		private static int NumTailFrames = 24;
		// Critter state
		private int mCurrentFlatIndex = 1; // Current flat flying sound
		/// <summary>
		/// Runs from 0 (retracted, tail not drawn) to 1 (full length) and is handed to every
		/// segment on each update.
		/// </summary>
		private float mCurrentTailLengthScale = 1f;
		private const float timeToChangeTailInv = 1f;
		/// <summary>
		/// Distance from the nest under which a homing bird counts as arrived and falls asleep.
		/// </summary>
		private const float atHomeDist = 0.09f;
		/// <summary>
		/// Partner distance at which joining ends and the rising courtship flight begins.
		/// </summary>
		private const float nearEachOtherDist = 1f;
		private static Critter.VelocityParams velParamsNormal = new Critter.VelocityParams(0.7f, true, 1.2f, 0.72f, 1.5f);
		private static Critter.VelocityParams velParamsRising = new Critter.VelocityParams(0.7f, true, 1f);
		private static Critter.VelocityParams velParamsFalling = new Critter.VelocityParams(0.7f, false, 1.5f);
		private static Critter.VelocityParams velParamsMigrating = new Critter.VelocityParams(0.7f, true, 0.5f, 5f, 6f);
		/// <summary>
		/// Serves both as the shortest stay in Rising and as the time scale of the rising force
		/// ramp.
		/// </summary>
		private static float riseTime = 9f;
		// Critter state
		private bool mNestPosSet = false;

		#endregion //Members

		// Animation

		static AnimInitData flyingAid1 = new AnimInitData("crabcritter", 16, 0, 4, 6, true);
		/// <summary>
		/// Bird 0 flies with flyingAid1 and the other bird with flyingAid2, so the pair animate
		/// differently.
		/// </summary>
		static AnimInitData flyingAid2 = new AnimInitData("crabcritter", 16, 0, 3, 6, true);
		static AnimInitData fallingAid = new AnimInitData("crabcritter", 16, 0, 4, 1, true);
		static AnimInitData tailAid = new AnimInitData("crabcritter", 16, 0, 5, NumTailFrames, false);

		#region Constructor

		// Constructor
		public Lovebird(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos,
			GameWorld world)
			: base(group, localId, additionalInfo, typename, pos, world)
		{
			this.BillboardResFactor = 8;

			// The tail must exist before any state starts, since start events and movement
			// callbacks change its length scale.
			InitTail();

			// General flying
			AnimInitData flyAid = localId == 0 ? flyingAid1 : flyingAid2;

            // Hidden parks the bird off the map until the flying season is more than three hours
            // old.
            mFSM.AddState(new CritterState(this, Critter.State.Hidden).WithStartEvent(FindNestSiteAndMoveOffMap).
				WithConditionTransition(TimeToMigrateInCheck, Critter.State.MigratingIn));

			// Sleeping puts the bird on the nest and pulls its tail in. It drops into Snoring
			// after 5.5 to 20 seconds and wakes into Feeding during daytime in the flying or snow
			// season.
			mFSM.AddState(new CritterState(this, Critter.State.Sleeping)
				.WithMovement(InNestMovement)
                .WithStartEvent(TeleportToNest)
                .WithTimeTransition(5.5f, 20f, Critter.State.Snoring)
                .WithConditionTransition(TimeToWakeCheck, Critter.State.Feeding)
                .WithSoundContinuous("birdworm_snoring")
				.WithSleepiness());

			// Snoring lasts one tiny step and returns to Sleeping, whose start event places the
			// bird on the nest again.
			mFSM.AddState(new CritterState(this, Critter.State.Snoring)
                .WithTimeTransition(0.01f, Critter.State.Sleeping)
                .WithSoundAttenuation2d(1f)
                .WithSleepiness());

			// Feeding is daytime wandering; its checks lead to courting, homing at night or
			// migrating out in snow season.
			mFSM.AddState(new CritterState(this, Critter.State.Feeding, flyAid)
				.WithStartEvent(StartFlying)
				.WithMovement(FeedingMovement)
				.WithConditionTransition(TimeToCourtCheck, Critter.State.Joining)
				.WithConditionTransition(TimeToSleepCheck, Critter.State.GoingHome)
				.WithConditionTransition(TimeToMigrateAwayCheck, Critter.State.MigratingOut));

			// Day arriving before the nest is reached sends the bird straight back to Feeding.
			mFSM.AddState(new CritterState(this, Critter.State.GoingHome, flyAid)
				.WithMovement(GoingHomeMovement)
				.WithConditionTransition(TimeToWakeCheck, Critter.State.Feeding)
				.WithConditionTransition(AtHomeCheck, Critter.State.Sleeping));

			mFSM.AddState(new CritterState(this, Critter.State.Joining, flyAid)
				.WithMovement(JoiningMovement)
				.WithConditionTransition(CloseTogetherCheck, Critter.State.Rising));

			// Rising lasts between riseTime and riseTime + 1 seconds, then the bird drops.
			mFSM.AddState(new CritterState(this, Critter.State.Rising, flyAid)
				.WithStartEvent(StartRising)
				.WithMovement(RisingMovement)
				.WithTimeTransition(riseTime, riseTime + 1f, Critter.State.Falling));

			// Falling ends below 0.6 above the terrain; Landing then returns the bird to Feeding
			// after one short step.
			mFSM.AddState(new CritterState(this, Critter.State.Falling, fallingAid)
				.WithMovement(FallingMovement)
				.WithConditionTransition(StopFallingCheck, Critter.State.Landing));

			mFSM.AddState(new CritterState(this, Critter.State.Landing, fallingAid)
				.WithTimeTransition(0.01f, Critter.State.Feeding));

			// MigratingIn hands over to GoingHome once the bird is within 6 units of the nest.
			mFSM.AddState(new CritterState(this, Critter.State.MigratingIn, flyAid)
				.WithStartEvent(StartFlying)
				.WithMovement(MigratingInMovement)
				.WithConditionTransition(FinishingApproachCheck, Critter.State.GoingHome));

            // MigratingOut ends when the bird's Y drops below -12, which returns it to Hidden.
            mFSM.AddState(new CritterState(this, Critter.State.MigratingOut, flyAid)
                .WithStartEvent(StartFlying)
                .WithMovement(MigratingAwayMovement)
                .WithConditionTransition(LeaveMapCheck, Critter.State.Hidden));

			// Start things off
			SetStartState(Critter.State.Hidden);

		}

		#endregion // Constructors

		#region Methods

		#region Init

		private void InitTail()
		{
		    mTailAnim = Animation.FromInitData(tailAid);

			mTail = new TailSegment[LocalId == 0 ? 31 : 22];

			for (int i = 0; i < mTail.Length; i++)
			{
				if (i == 0)
				{
                    // The first segment has no parent and zero offset; each later one trails its
                    // predecessor by tailOffset.
                    mTail[i] = new TailSegment(this, null, 0f);
				}
				else
				{
                    mTail[i] = new TailSegment(this, mTail[i - 1], tailOffset);
				}
			}

			// Initialisation runs in a second pass, after every segment and its parent link exist.
			for (int i = 0; i < mTail.Length; i++)
			{
                mTail[i].Init(Vector3f.Zero);
			}
		}
		#endregion // Init

		#region Util

		/// <summary>
		/// On entering Feeding or either migration state, bird 1 starts half a spark interval ahead
		/// of bird 0, so their sparks alternate.
		/// </summary>
		private void StartFlying(CritterState state, Critter owner)
		{
			ResetSparkTimer(true);
		}

		/// <summary>
		/// On entering Rising, both birds restart on the same full interval and spark together.
		/// </summary>
		private void StartRising(CritterState state, Critter owner)
		{
			ResetSparkTimer(false);
		}

		/// <summary>
		/// Only bird 0 calls this. If no home position is found in the region, the nest keeps its
		/// old position, but the flag is set anyway.
		/// </summary>
		private void SetNestPos()
		{
		    Vector3f pos;

		    if (this.FindHomePosInRegion(Group.Position, true, out pos))
		    {
				Group.SetNestPos(pos);
		    }

		    mNestPosSet = true;
		}

		// event
		private void FindNestSiteAndMoveOffMap(CritterState state, Critter owner)
        {
            // The tail starts fully retracted so that it grows out again during migration.
            mCurrentTailLengthScale = 0f;
            // Bird 0 picks a fresh nest site each time the pair becomes hidden.
            if (LocalId == 0)
            {
                SetNestPos();
            }
            // Parks the bird at Y = -12 and height 4, within one unit of the nest's X.
            Position = new Vector3f(Group.NestPos.X + World.RNG.RandomInRange(-1f, 1f), -12f, 4f);
        }

		// event
        private void TeleportToNest(CritterState state, Critter owner)
        {
            TeleportToNest();
        }

        private void TeleportToNest()
        {
            // Sets the nest lazily when Sleeping is reached without passing through Hidden, as
            // after a season reset straight to Sleeping.
            if (LocalId == 0 && !mNestPosSet)
            {
                SetNestPos();
            }
            Position = Group.NestPos;
        }

		private bool TimeToMigrateInCheck(CritterState state, Critter owner)
		{
			if (World.CurrentSeason == Seasons.Flying &&
				owner.World.SeasonTransitionGate.HoursInCurrentSeason > 3f)
			{
				return true;
			}
			return false;
		}

		// check
		private bool TimeToWakeCheck(CritterState state, Critter owner)
		{
			// Daytime means hours 6 to 18, and only in the flying or snow season; in any other
			// season a sleeping bird stays asleep.
			return (World.CurrentSeason == Seasons.Flying || World.CurrentSeason == Seasons.Snow)
			       && TimeIsBetween(6f, 18f);
		}

		/// <summary>
		/// Mirrors the migrate-in check, but for the snow season.
		/// </summary>
		private bool TimeToMigrateAwayCheck(CritterState state, Critter owner)
		{
			if (World.CurrentSeason != Seasons.Snow)
			{
				return false;
			}
			return owner.World.SeasonTransitionGate.HoursInCurrentSeason > 3f;
		}

		private bool TimeToCourtCheck(CritterState state, Critter owner)
		{
			if (World.CurrentSeason != Seasons.Flying)
			{
				return false;
			}
			// Courting also needs more than 15 seconds in Feeding, so it cannot start again right
			// after landing.
			return TimeIsBetween(10f, 16f) && state.TimeInState > 15f;
		}

		// check
		private bool TimeToSleepCheck(CritterState state, Critter owner)
		{
			// The night check ignores the season.
			return !TimeIsBetween(6f, 18f);
		}


		// check
		private bool AtHomeCheck(CritterState state, Critter owner)
		{
			return NearTarget(Group.NestPos, atHomeDist);
		}

		// check
		private bool CloseTogetherCheck(CritterState state, Critter owner)
		{
            // Uses the partner's live position, so the gap closes from both sides while both birds
            // are joining.
            Vector3f otherPos = GetOtherPos();
		    return NearTarget(otherPos, nearEachOtherDist);
		}

        private Vector3f GetOtherPos()
        {
			// Maps 0 to 1 and 1 to 0.
			int otherInd = 1 - LocalId;
			Critter critterOther = Group.Critters[otherInd];
			Vector3f critterOtherPos = critterOther.Position;
            return critterOtherPos;
        }

		private bool StopFallingCheck(CritterState state, Critter owner)
		{
			float groundHeight = World.GetTerrainHeight(Position.X, Position.Y);
			// Example: terrain at 2.0 and a bird at 2.5 gives 0.5, which ends the fall.
			return (Position.Z - groundHeight < 0.6f);
		}

		private bool FinishingApproachCheck(CritterState state, Critter owner)
		{
			return NearTarget(Group.NestPos, 6f);
		}

        private bool LeaveMapCheck(CritterState state, Critter owner)
        {
            return Position.Y < -12f;
        }

		// movement
		private void InNestMovement(CritterState state, Critter owner, float timeDelta)
		{
			// Only the tail changes; the position stays where TeleportToNest put it.
			RetractTail(state.TimeInState, timeDelta);
		}

		private void GoingHomeMovement(CritterState state, Critter owner, float timeDelta)
		{
			ExtendTail(state.TimeInState, timeDelta);
			Vector3f totalForce = Vector3f.Zero;
			// Attraction to the nest alone steers the bird home; AtHomeCheck detects arrival.
			totalForce += Group.GetAttractForce(LocalId, 0f, 0.0001f, Group.NestPos);
			
			ApplyVel(timeDelta, totalForce, velParamsNormal);
			CueLinearSound(state);
		}

		private void JoiningMovement(CritterState state, Critter owner, float timeDelta)
		{
			ExtendTail(state.TimeInState, timeDelta);
			Vector3f totalForce = Vector3f.Zero;
			totalForce += GetMaintainHeightForce(0.2f, 0.2f);

			int otherInd = 1 - LocalId;
			Critter critterOther = Group.Critters[otherInd];
			Vector3f critterOtherPos = critterOther.Position;

			// Pulls toward the partner's current position, so both birds converge.
			totalForce += Group.GetAttractForce(LocalId, 0f, absoluteMinHeight, critterOtherPos);
			ApplyVel(timeDelta, totalForce, velParamsNormal);

			CueRisingSound(state);
		}

		private void RisingMovement(CritterState state, Critter owner, float timeDelta)
		{
			ExtendTail(state.TimeInState, timeDelta);
			// Starts from light wander plus a constant upward push.
			Vector3f totalForce = WanderDir * 0.2f;

			totalForce += Vector3f.UnitZ;

			// Time in state is divided by riseTime, and the sigmoid result is lerped into
			// 0.5..1.5. This makes the group pull and the spiral grow stronger as the rise goes
			// on.
			float ramp = Utils.Sigmoid(state.TimeInState / riseTime);
			ramp = Utils.Lerp(0.5f, 1.5f, ramp);

			totalForce += Group.GetAttractForce(LocalId, 0f, 1f) * ramp;
			totalForce += SpiralForce(true)*ramp;
			totalForce += Group.GetSeparationForce(LocalId, absoluteMinHeight, 0.5f);

			ApplyVel(timeDelta, totalForce, velParamsRising);

			CueRisingSound(state);

			UpdateSparks(timeDelta, state);
		}

        /// <summary>
        /// Returns a direction across the line to the partner, so adding it makes the birds circle
        /// each other. With flatten, the partner direction loses its Z and is crossed with up,
        /// giving a horizontal tangent. Without flatten, it is crossed with the heading and
        /// normalised again. If the bird sits on its partner or is not moving, the raw offset to
        /// the partner is returned instead.
        /// </summary>
        private Vector3f SpiralForce(bool flatten)
        {
			Vector3f otherPos = GetOtherPos();
            Vector3f otherDir = otherPos - Position;
            Vector3f vel = BugVel;
            if (!otherDir.IsZero() && !vel.IsZero())
            {
                otherDir.Normalize();
                if (flatten)
                {
                    otherDir.Z = 0;
                    otherDir = otherDir.CrossProduct(Vector3f.UnitZ);
                }
                else
                {
                    vel.Normalize();
                    otherDir = otherDir.CrossProduct(vel);
                    if (!otherDir.IsZero())
                    {
                        otherDir.Normalize();
                    }
                }
            }
            if (LocalId == 0)
            {
                return otherDir;
            }
            else
            {
                return otherDir;
            }  
        }

		private void FallingMovement(CritterState state, Critter owner, float timeDelta)
		{
            ExtendTail(state.TimeInState, timeDelta);
			// Constant downward pull, plus separation with the same parameters as feeding.
			Vector3f totalForce = Vector3f.UnitZ * -1f;
			totalForce += Group.GetSeparationForce(LocalId, 3f, 4f);
			ApplyVel(timeDelta, totalForce, velParamsFalling, 0f);
		}

		private void MigratingInMovement(CritterState state, Critter owner, float timeDelta)
		{
			ExtendTail(state.TimeInState, timeDelta);
			// A pull toward the nest plus a pull toward the group brings the pair in together.
			Vector3f totalForce = WanderDir * 0.2f;

			totalForce += Group.GetAttractForce(LocalId, 0f, 3f, Group.NestPos);
			totalForce += Group.GetAttractForce(LocalId, 0f, 1f);
			
			totalForce += SpiralForce(false) * 0.5f;
			totalForce += Group.GetSeparationForce(LocalId, absoluteMinHeight, 0.5f);

			ApplyVel(timeDelta, totalForce, velParamsMigrating);

			CueLinearSound(state);

			UpdateSparks(timeDelta, state);
		}

		private void MigratingAwayMovement(CritterState state, Critter owner, float timeDelta)
		{
            ExtendTail(state.TimeInState, timeDelta);
			Vector3f totalForce = WanderDir * 1.2f;
			// A strong push toward negative Y carries the bird off the map until LeaveMapCheck
			// fires.
			totalForce.Y -= 5;
			totalForce += Group.GetAttractForce(LocalId, 0f, 1f);

			totalForce += SpiralForce(false) * 0.25f;
			totalForce += Group.GetSeparationForce(LocalId, absoluteMinHeight, 0.5f);

			ApplyVel(timeDelta, totalForce, velParamsMigrating);

			CueLinearSound(state);

			UpdateSparks(timeDelta, state);
		}

		private void FeedingMovement(CritterState state, Critter owner, float timeDelta)
		{
            ExtendTail(state.TimeInState, timeDelta);
			Vector3f totalForce = WanderDir * 1.2f;
            // Z is zeroed so that the nest pushes feeding birds away only sideways and leaves
            // their height alone.
            Vector3f repellForce = Group.GetRepulsionForce(LocalId, 1f, 2f, Group.NestPos);
            repellForce.Z = 0;
			totalForce += repellForce;
			totalForce += Group.GetSeparationForce(LocalId, 3f, 4f);

			ApplyVel(timeDelta, totalForce, velParamsNormal);

			CueLinearSound(state);

			UpdateSparks(timeDelta, state);
		}

		private void CueLinearSound(CritterState state)
		{
			CueFlightSound(state);
		}

		private void CueRisingSound(CritterState state)
		{
			CueFlightSound(state);
		}

		private void CueFlightSound(CritterState state)
		{
			float vol = state.MakeAttenuatedVolume(1f);
			float vertVel = BugVel.Z;
			bool pickNewFlatVariant = true;

			// Vertical speed picks the clip: up above absoluteMinHeight, down below -0.1, and
			// level for anything between.
			if (vertVel > absoluteMinHeight)
			{
				// Going up
				World.AudioManager.Cue("birdworm_up", vol * this.World.DivineAdministrator.mCacheMuteCreatures);
			}
			else if (vertVel < -0.1f)
			{
				// Going down
				World.AudioManager.Cue("birdworm_down", vol * this.World.DivineAdministrator.mCacheMuteCreatures);
			}
			else
			{
				// Flat
				pickNewFlatVariant = false;
				// Level flight keeps its current variant, so a steady glide repeats the same clip.
				this.World.AudioManager.Cue("birdworm_level" + mCurrentFlatIndex, vol * this.World.DivineAdministrator.mCacheMuteCreatures);
			}
			if (pickNewFlatVariant)
			{
				// After any climb or dive, a new level variant from 1 to 3 is chosen for the next
				// level stretch.
				mCurrentFlatIndex = World.RNG.Next(3) + 1;
			}
		}

		private void UpdateSparks(float timeDelta, CritterState state)
		{
			// Sparks happen only in the Never season; in any other season both timers stay frozen.
			if (World.CurrentSeason != Seasons.Never)
			{
				return;
			}

			if (mSparkTimeToLive > 0)
			{
				// Sparkle timer
				mSparkTimeToLive -= timeDelta;
				if (mSparkTimeToLive <= 0)
				{
					// Turn off the spark
					mSparkSegment = -1;
				}
			}

			mTimeTilNextSpark -= timeDelta;

			if (mTimeTilNextSpark < 0)
			{
				// Spark?
				mTimeTilNextSpark += mTimeBetweenSparks;
				// Only the first ten segments, or fewer on a shorter tail, can spark.
				int numNonlastSegments = Math.Min(mTail.Length, 10);
				mSparkSegment = World.RNG.Next(numNonlastSegments);
				mSparkTimeToLive = mSparkLifetime;
				state.CueSoundFromBank("birdworm chatter", 1f, mSparkSegment);
			}
		}

		/// <summary>
		/// Only sets the countdown; UpdateSparks starts the spark itself.
		/// </summary>
		private void ResetSparkTimer(bool offbeat)
		{
			if (offbeat && LocalId == 1)
			{
				// Other guy waits half the time
				mTimeTilNextSpark = mTimeBetweenSparks * 0.5f;
				return;
			}
			mTimeTilNextSpark = mTimeBetweenSparks;
		}

		/// <summary>
		/// Adds to the Current tail length scale
		/// </summary>
		private void ExtendTail(float timeInState, float timeDelta)
		{
			// Moves the scale toward 1 at the rate timeToChangeTailInv; RetractTail does the same
			// toward 0.
			Utils.StepTowards(ref mCurrentTailLengthScale, 1f, timeToChangeTailInv, 1f, timeDelta);
		}

		/// <summary>
		/// Reduces the Current tail length scale
		/// </summary>
		private void RetractTail(float timeInState, float timeDelta)
		{
			Utils.StepTowards(ref mCurrentTailLengthScale, 0f, timeToChangeTailInv, 1f, timeDelta);
		}

		#endregion //Util

		#region Tail Update

		// Update
		internal override void Update(float time)
		{
			// While Z is held, a hidden or arriving bird skips ahead: it is placed on the nest and
			// put to sleep.
			if (ProteusGame.CheatKeyHeld(SdlDotNet.Input.Key.Z))
			{
				State st = mFSM.GetCurrentStateName();
				if (st == State.Hidden || st == State.MigratingIn)
				{
					TeleportToNest();
					SetStartState(State.Sleeping);
				}
			}

			base.Update(time);

			// Segments update after base.Update, so they use the tail scale left by this frame's
			// state machine step.
			UpdateTail();
		}

		public override void Draw()
		{
			base.Draw();

			DrawTail();
		}

		private void UpdateTail()
		{
			// Tail Flapping
			for (int i = 0; i < mTail.Length; i++)
			{
                mTail[i].Update(mCurrentTailLengthScale);
			}
		}

		private void DrawTail()
		{
			// Unit vector from the camera target toward the camera; the division is skipped if the
			// two coincide.
			Vector3f toCam = World.TxRenderer.Camera.Position - World.TxRenderer.Camera.Target;
			float distToCam = toCam.Length;
			if (distToCam > 0)
			{
				toCam /= distToCam;
			}
            ColorF c = World.ClutManager.GetColor(ColorName);

			// Tail Flapping
			if (mCurrentTailLengthScale > 0.0001f)
			{
				// A tail at scale 0.0001 or less is not drawn at all.
				for (int i = 0; i < mTail.Length; i++)
				{
					if (i == mSparkSegment)
					{
						int frame = 16 + World.RNG.Next(4);
						mTail[i].CurrentFrame = frame;
					}
					else
					{
						// Other segments jitter one frame either side of their index, clamped to
						// 0..23. Segment 0 shows frame 0 or 1, and every segment from index 24 on
						// shows 23.
						mTail[i].CurrentFrame =
							Utils.Clamp(
								i + World.RNG.Next(3) - 1, 0, NumTailFrames-1);
					}
                    mTail[i].Draw(mTailAnim, toCam, distToCam, c);
                }

			}
        }

		#endregion // Tail Update

		#endregion // Methods

        /// <summary>
        /// Spring, Flying and Ascend restart the machine in Hidden, and Snow restarts it in
        /// Sleeping; any other season leaves the current state running.
        /// </summary>
        public override void OnSeasonChange()
        {
            switch (World.CurrentSeason)
            {
				default:
                    return;
                case Seasons.Spring:
                case Seasons.Flying:
                case Seasons.Ascend:
                    mFSM.Reset(Critter.State.Hidden);
                    break;
                case Seasons.Snow:
                    mFSM.Reset(Critter.State.Sleeping);
                    break;
            }
        }
	} //Lovebird class
} //Proteus.World namespace
