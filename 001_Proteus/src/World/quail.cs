/*
 * Drives a quail-like ground bird as a finite-state machine built in the constructor. Each state
 * pairs a sprite animation with movement, sound and condition checks that pick the next state.
 * Per-frame Update refreshes the group wander direction, the direction to the camera used by Draw,
 * the interval between alarm squeaks and a hunger level, then hands over to the base Critter
 * update. The squeak interval and hunger feed the transition checks. Starting to flee or calling
 * raises the group alarm, which in turn can make group members panic. OnSeasonChange rescales
 * alarm and hunger settings from the group's size.
 */
using Jalromex;
using System;
using Jalromex.Core;
using Jalromex.AI;
using Jalromex.Maths;

namespace Proteus.World
{
    class Quail : Critter
    {
        /// <summary>
        /// Shared by every quail for all movement in this class.
        /// </summary>
        static VelocityParams velParamsNormal = new VelocityParams(0.7f, true, 1.2f);

        TerrainProbes mTerrainProbes;
        /// <summary>
        /// Sound cue for calls, such as "partridge1_chirp" for additionalInfo "1".
        /// </summary>
        string alarmChirpCue;

        /// <summary>
        /// Random per-bird offsets, so a flock doesn't fall asleep and wake at the same moment.
        /// They shift the awake window and the minimum time spent in the sitting and waking states.
        /// </summary>
        float mSleepTimeOffset;
        float mWakeTimeOffset;
        float mRunSpeedFactor;

        /// <summary>
        /// Group alarm level above which a Worried bird starts fleeing; set to the group's size in
        /// OnSeasonChange.
        /// </summary>
        float mAlarmRunThreshold;

        float mFleeSqueakTimer = 0f;

        MapTile mLastValidTile;
        /// <summary>
        /// Counts down while a fleeing bird pushes through bad terrain using the avoidance force
        /// remembered in mLastTerrainAvoidForce.
        /// </summary>
        float mPanicSlipPastTimer = 0f;
        Vector3f mLastTerrainAvoidForce;

        // Cache
        Vector2f mToCameraDir;
        float mToCameraDist;

        /// <summary>
        /// Time a bird must spend in a state before TimeToSqueakCheck passes. It is 999 when no
        /// threat warrants calling.
        /// </summary>
        float mTimeBetweenSqueaks;
        
        float mMaxHunger = DEFAULT_MAX_HUNGER;
        /// <summary>
        /// Rises toward mMaxHunger in Update and drops by 2 each time eating starts.
        /// </summary>
        float mHunger;
        const float DEFAULT_MAX_HUNGER = 5f;

        public Quail(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
            : base(group, localId, additionalInfo, typename, pos, world)
        {
            alarmChirpCue = "partridge" + additionalInfo + "_chirp";

            // Uses 9 probes, whose results steer movement through GetTerrainAvoidanceForce and
            // trigger the panic slip-past.
            mTerrainProbes = new TerrainProbes(this, 9);

            mSleepTimeOffset = World.RNG.RandomFloat();
            mWakeTimeOffset = World.RNG.RandomFloat();

            AvoidCollisions = true;
            Group.GetsScaredByOtherCreatures = true;

            SetDoomStyleAnimData(0.3f, 24, "quail");
            float runFps = 0.066f;
            mRunSpeedFactor = 1f;
            int row = 0;
            // Variant "2" runs at 0.7 speed and uses sprite row 6 plus a column offset of 5 for
            // its sit and sleep frames. Variants "0" and "1" differ only in their sound cues.
            switch (additionalInfo)
            {
                case "0":
                    mRunSpeedFactor = 1f;
                    break;
                case "1":
                    mRunSpeedFactor = 1f;
                    break;
                case "2":
                    mRunSpeedFactor = 0.7f;
                    row = 6;
                    Group.PlayerDetectionRange = 3.2f;
                    break;
            }

            float landHeight = absoluteMinHeight;

            DoomAnim idleAnim = new DoomAnim(1, mDoomFrameSize, new Vector2i(1, row), landHeight, true);
            DoomAnim idleAnim2 = new DoomAnim(1, mDoomFrameSize, new Vector2i(0, row), landHeight);
            DoomAnim runAnim = new DoomAnim(4, mDoomFrameSize, new Vector2i(4, row), runFps, true).WithVelocityBasedAnimSpeed(1f);
            DoomAnim pecking = new DoomAnim(3, mDoomFrameSize, new Vector2i(2, row), landHeight);

            int col = additionalInfo == "2" ? 5 : 0;
            // Descending and Ascending use the same frames, the latter reversed; Sleeping and
            // Waking do likewise.
            DoomAnim dropAnim = new DoomAnim(2, mDoomFrameSize, new Vector2i(0 + col, 3), landHeight);
            DoomAnim sitAnim = new DoomAnim(2, mDoomFrameSize, new Vector2i(0 + col, 3), landHeight).Reverse();
            DoomAnim sleepAnim = new DoomAnim(3, mDoomFrameSize, new Vector2i(2 + col, 3), landHeight);
            DoomAnim wakeAnim = new DoomAnim(3, mDoomFrameSize, new Vector2i(2 + col, 3), landHeight).Reverse();

            // Panicking lasts until NoDangerCheck passes, then drops to Worried rather than
            // straight to Waiting.
            mFSM.AddState(new CritterState(this, State.Panicking, runAnim)
                            .WithStartEvent(StartFleeing)
                            .WithMovement(PanickingMovement)
                            .WithSoundContinuous("partridge" + additionalInfo + "_run")
                            .WithConditionTransition(TimeToStopFleeingCheck, State.Worried));

            // From Waiting, a bird descends to sleep outside the awake window, eats when hungry
            // and safe, or calls when a squeak is due.
            mFSM.AddState(new CritterState(this, State.Waiting, idleAnim)
                            .WithMovement(WaitingMovement)
                            .WithConditionTransition(TimeToSleepCheck, State.Descending)
                            .WithConditionTransition(TimeToEatCheck, State.Eating)
                            .WithConditionTransition(TimeToSqueakCheck, State.Calling));

            // Worried is the hub state: it is the start state and the target after eating, calling
            // and ascending. It leads to Panicking when the alarm is too high or the bird strays
            // from the group.
            mFSM.AddState(new CritterState(this, State.Worried, idleAnim)
                            .WithMovement(WorriedMovement)
                            .WithConditionTransition(TimeToSqueakCheck, State.Calling)
                            .WithTimeTransition(3,5 ,State.Waiting)
                            .WithConditionTransition(TimeToRunAwayCheck, State.Panicking));

            mFSM.AddState(new CritterState(this, State.Eating, pecking)
                            .WithStartEvent(EatStart)
                            .WithSound("partridge"+additionalInfo+"_peck")
                            .WithAnimTransition(1, State.Worried));

            mFSM.AddState(new CritterState(this, State.Calling, idleAnim2)
                            .WithStartEvent(Squeak)
                            .WithSound(alarmChirpCue)
                            .WithAnimTransition(1, State.Worried));

            mFSM.AddState(new CritterState(this, State.Descending, dropAnim)
                            .WithConditionTransition(FinishedSittingTimeCheck, State.Sleeping)
                            .WithConditionTransition(TimeToSqueakCheck, State.Calling));

            // Sleeping is left only through TimeToWakeCheck, which also passes when a squeak is
            // due, so a close threat wakes the bird.
            mFSM.AddState(new CritterState(this, State.Sleeping, sleepAnim)
                            .WithConditionTransition(TimeToWakeCheck, State.Waking)
                            .WithSleepiness());

            mFSM.AddState(new CritterState(this, State.Waking, wakeAnim)
                            .WithConditionTransition(FinishedWakingTimeCheck, State.Ascending));

            mFSM.AddState(new CritterState(this, State.Ascending, sitAnim)
                            .WithConditionTransition(TimeToSqueakCheck, State.Calling)
                            .WithAnimTransition(1, State.Worried));

            SetStartState(State.Worried);
            Group.PlayerDetectionRange = 3f;
        }

        private bool TimeToWakeCheck(CritterState state, Critter owner)
        {
            // The bird is awake when TimeIsBetween holds for 5 plus half the sleep offset and 18
            // minus the wake offset. Offsets of 0.4 and 0.2 give 5.2 to 17.8.
            return TimeIsBetween(5 + mSleepTimeOffset * 0.5f, 18 - mWakeTimeOffset) || TimeToSqueakCheck(state, owner);
        }

        private bool TimeToSleepCheck(CritterState state, Critter owner)
        {
            // This is the exact negation, so a Waiting bird descends whenever it is outside the
            // awake window and no squeak is due.
            return !TimeToWakeCheck(state, owner);
        }

        private bool FinishedWakingTimeCheck(CritterState state, Critter owner)
        {
            // Needs at least one full loop of the wake animation, plus either the per-bird delay
            // or a due squeak.
            return (state.TimeInState > mWakeTimeOffset || TimeToSqueakCheck(state, owner)) && state.DoneLoops(1);
        }

        bool FinishedSittingTimeCheck(CritterState state, Critter owner)
        {
            return state.TimeInState > mSleepTimeOffset && state.DoneLoops(1);
        }

        public override void OnSeasonChange()
        {           
            // For N birds, the alarm decays at N * 0.5 and an alarm above N is needed to run. Max
            // hunger is 5 + LocalId / N, such as 5.5 for bird 2 of 4, so birds get hungry at
            // different levels.
            Group.AlarmDecSpeed = Group.Critters.Count * 0.5f;

            mAlarmRunThreshold = Group.Critters.Count;

            mMaxHunger = DEFAULT_MAX_HUNGER + (float)LocalId / (float)Group.Critters.Count;
            base.OnSeasonChange();
        }

        void BeginDescent(CritterState state, Critter owner)
        {
        }

        void StartFleeing(CritterState state, Critter owner)
        {
            // Clears per-flight state left from any earlier flight before the alarm goes up.
            mPanicSlipPastTimer = 0f;
            mLastTerrainAvoidForce = new Vector3f();
            mFleeSqueakTimer = 0;            

            // Fleeing raises the group alarm, which can push other members past their run
            // threshold.
            Group.AddAlarm(1.5f);
        }

        void EatStart(CritterState state, Critter owner)
        {
            // Each meal removes 2 hunger, floored at 0. With max hunger 5, a bird eats again once
            // hunger climbs back over 2.5.
            mHunger -= 2f;
            if (mHunger < 0) mHunger = 0;
        }

        void Squeak(CritterState state, Critter owner)
        {
            Group.AddAlarm(1.4f);
        }

        bool TimeToEatCheck(CritterState state, Critter owner)
        {
            // Needs no danger, more than 0.25 in the current state, and hunger over half the
            // maximum.
            if (NoDangerCheck() && state.TimeInState > 0.25 && mHunger > mMaxHunger * 0.5f)
                return true;
            else return false;
        }

        bool TimeToStopFleeingCheck(CritterState state, Critter owner)
        {
            return NoDangerCheck();
        }

        bool NoDangerCheck()
        {
            // Danger means either a standing threat in trigger range or a group alarm above
            // UvMargin.
            return !PlayerIsAlarming() && Group.AlarmLevel <= UvMargin;
        }

        private bool TimeToSqueakCheck(CritterState state, Critter owner)
        {
            // Passes once the bird has been in its current state longer than the interval set in
            // Update.
            if (state.TimeInState > mTimeBetweenSqueaks)
            {
                return true;
            }

            else return false;
        }

        private bool PlayerIsAlarming()
        {
            return Group.Threat.InTriggerRange && Group.Threat.Standing;
        }

        private bool TimeToRunAwayCheck(CritterState state, Critter owner)
        {
            // A squared distance over 2 means more than about 1.41 from the group position, so a
            // straying bird panics too.
            return Group.AlarmLevel > mAlarmRunThreshold || (Position - Group.Position).LengthSquared > 2;
        }

        private bool TimeToRegroupCheck(CritterState state, Critter owner)
        {
            return (Position - Group.Position).LengthSquared > 2;
        }

        private void WaitingMovement(CritterState state, Critter owner, float timeDelta)
        {
            var newVel = new Vector3f();
            // Wander, separation, attraction and terrain avoidance are summed. Only a large enough
            // sum moves the bird; smaller ones just turn its sprite.
            newVel += WanderDir * 0.5f;
            newVel += Group.GetSeparationForce(LocalId, 0.09f, 0.7f) * 0.5f;
            newVel += Group.GetAttractForce(LocalId, 0.3f, 0.7f) * 1.15f; ;
            newVel += GetTerrainAvoidanceForce();
            if (newVel.LengthSquared > absoluteMinHeight)
            {
                ApplyVelDoomStyle(timeDelta, newVel, velParamsNormal);
            }
            else
            {
                SetDoomFacingDirFromVel(newVel.XY);
            }
        }

        Vector3f GetTerrainAvoidanceForce()
        {
            return mTerrainProbes.Test(0.5f).XYZ;
        }

        void WorriedMovement(CritterState state, Critter owner, float timeDelta)
        {
            // Worried birds stand still and only turn to face along the separation force.
            Vector3f newVel = Group.GetSeparationForce(LocalId, 0, 1.23f);
            SetDoomFacingDirFromVel(newVel.XY);
        }

        private void PanickingMovement(CritterState state, Critter owner, float timeDelta)
        {
            mFleeSqueakTimer += timeDelta;
            if (mFleeSqueakTimer > mTimeBetweenSqueaks)
            {
                mFleeSqueakTimer = 0;
            }
            
            // Standing on a bad spot, or more than 0.4 bad probes, starts 5 time units of
            // slip-past movement.
            if (!mTerrainProbes.CurrentPosGood || mTerrainProbes.BadProbes > 0.4f)
            {
                mPanicSlipPastTimer = 5f;
            }

            // Only the bird with LocalId 0 posts the scary event, so each group posts one per
            // frame at its own position.
            if (LocalId == 0)
            World.EventPinboard.AddEvent(Group.Position, timeDelta * 2f, EventPinboard.EvType.Scary, Group.GlobalId);

            Vector3f newVel = new Vector3f();
            
            // While slipping past, the avoidance force saved before the slip began is added to the
            // fresh one. The threat repulsion is cut to 0.5 and the wander term is dropped, so the
            // bird keeps pushing the way it was already heading.
            if (mPanicSlipPastTimer > 0f)
            {
                mPanicSlipPastTimer -= timeDelta;

                newVel += GetTerrainAvoidanceForce();
                newVel += Group.GetRepulsionForce(LocalId, 0.3f, 10.7f, Group.Threat.Position) * 0.5f;
                newVel += Group.GetSeparationForce(LocalId, 0.09f, 0.23f) * 1.15f;
                newVel += Group.GetAttractForce(LocalId, 0.3f, 0.7f) * 1.15f;
                newVel += mLastTerrainAvoidForce;

            }
            else
            {
                // Stored for reuse if the next frames switch to slip-past.
                mLastTerrainAvoidForce = GetTerrainAvoidanceForce();
                newVel += Group.WanderDir.XYZ * 0.5f;
                newVel += Group.GetRepulsionForce(LocalId, 0.3f, 10.7f, Group.Threat.Position) * 2.15f;
                newVel += Group.GetSeparationForce(LocalId, 0.09f, 0.23f) * 1.15f;
                newVel += Group.GetAttractForce(LocalId, 0.3f, 0.7f) * 1.15f;
                newVel += mLastTerrainAvoidForce;
            }
            // The whole sum is scaled by the variant's run speed factor.
            ApplyVelDoomStyle(timeDelta, newVel * mRunSpeedFactor, velParamsNormal);
        }

        /// <summary>
        /// An emergency from the group replaces the velocity outright; otherwise the seek force is
        /// added. mLastValidTile is passed by reference so the group can update it.
        /// </summary>
        private Vector3f ModifyVelToSeekGoodGround(Vector3f vel)
        {
            bool isEmergency;
            var seekingVel = Group.GetSeekGoodTerrainForce(Position, ref mLastValidTile, out isEmergency);
            if (isEmergency)
                vel = seekingVel.XYZ;
            else
            vel += seekingVel.XYZ;

            return vel;
        }

        /// <summary>
        /// Steers toward targetPos using the group's attraction force with near-zero bounds.
        /// </summary>
        private void Goto(float timeDelta, Vector3f targetPos)
        {
            Vector3f vel = Group.GetAttractForce(LocalId, 0f, 0.0001f, targetPos);
            ApplyVelDoomStyle(timeDelta, vel, velParamsNormal);
        }

        internal override void Update(float time)
        {
            // The group updates the 2D wander direction and the last valid tile by reference, and
            // the Z part of WanderDir is kept.
            var wanderDir2d = WanderDir.XY;
            Group.UpdateWander2(time, Position, ref mLastValidTile, ref wanderDir2d, 7, 13);
            WanderDir = new Vector3f(wanderDir2d, WanderDir.Z);

            // Normalised direction and distance to the camera, cached for Draw.
            mToCameraDir = World.TxRenderer.Camera.Position.XY - Position.XY;
            mToCameraDist = mToCameraDir.Length;
            mToCameraDir /= mToCameraDist;

            float min = 0.5f;
            float max = 6.5f;

            // Utils.Lerp is given distance bounds 2 and 4 and interval bounds 0.5 and 6.5 with the
            // last flag off. The lines below then bound the result.
            mTimeBetweenSqueaks = Utils.Lerp(Group.Threat.Distance, 2f, 4f, min, max, false);

            // No threat in range, a result past 6.5, or a player who isn't standing gives 999, so
            // squeaks effectively stop. Anything under 0.5 is raised to 0.5.
            if (!Group.Threat.InTriggerRange || mTimeBetweenSqueaks > max || (Group.Threat.Player && !Group.Threat.Standing))
                mTimeBetweenSqueaks = 999f;
            if (mTimeBetweenSqueaks < min)
                mTimeBetweenSqueaks = min;

            // Hunger climbs toward its maximum, with limits of 1 passed to Utils.StepTowards.
            Utils.StepTowards(ref mHunger, mMaxHunger, 1f, 1f, time);

            // Runs after the caches above are set, so anything the base update triggers sees this
            // frame's values.
            base.Update(time);
        }

        public override void Draw()
        {
            // Skips drawing until an animation is active.
            if (GetCurrentAnimInfo() != null)
                DrawDoomStyle(mToCameraDir, World.Player.RightVec, mDoomFacingDir);
        }
    }

    

}
