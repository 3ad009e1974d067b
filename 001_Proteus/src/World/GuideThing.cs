/*
 * Implements a guide spirit. Once BeginGuiding picks a destination region and places it at a spawn
 * point, it emerges, leads the player toward the region's central tile, and dances there until it
 * submerges and hides again. Its behaviour is a set of CritterStates built in the constructor,
 * whose checks mostly read the player vector and distance refreshed in Update. UpdateAudio turns
 * the current state into levels for five named audio cues and a hue oscillator target, and smooths
 * only the drone level over time. Movement callbacks combine group attraction, repulsion, swirl
 * and collision forces, keeping the guide on the terrain and inside a circular world bound.
 * Daytime, a season change or a player who comes too close all send the active states to
 * Submerging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Tao.OpenGl;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;

namespace Proteus.World
{

    class GuideThing : Critter
    {
        /// <summary>
        /// A separate generator from World.RNG, used only to pick regions in FindRegionToGuideTo.
        /// </summary>
        private WwRandom mMyRNG = new WwRandom();

        // This value is a little deceptive -- the steps are actually correct at 60fps, but then the 'average' change
        // required by an audio cue is non-linear--too complex to contemplate. About 100 iterations at 60fps to get
        // from 0 to 1. This slow rate but fast decay rate is to support weird behavior on aborts--timers have to be
        // quickly killed. also goes with a retriggerable philosphy.
        static float droneIncRate = 0.5f;
        
        // The same proportions are what is desired on an abort, but need to go into anim dead zone quickly.
        static float droneDecRate = 0.2f;

        /// <summary>
        /// The smoothed drone volume. UpdateAudio steps it toward each frame's target, and
        /// FinishedAudioBackToDroneCheck waits for it to reach 1 before the guide hides.
        /// </summary>
        private float mAudioDroneLevel = 0;

        private static VelocityParams velParamsNormal = new VelocityParams(0.7f, false, 1.6f, 0f, 0.0f);

        // where at the end of the quest to take you and why
        GameWorldRegion mTargetRegion;
        /// <summary>
        /// The central tile of mTargetRegion. Arrival, dance relocation, facing and the chase drone
        /// are all measured from this point.
        /// </summary>
        Vector3f mTargetPos;

        /// <summary>
        /// The player's position when guiding began. Its distance to the target sets the range of
        /// the chase drone.
        /// </summary>
        Vector3f mStartingPlayerPos;
        float mStartingPlayerFacing = 0;
        /// <summary>
        /// Grows only while in Leading; for the first 3 s of it, PlayerTooNearCheck ignores how
        /// close the player is.
        /// </summary>
        float mTimeSinceChaseStart;

        Vector2f mToPlayerVec;
        float mPlayerDist;

        /// <summary>
        /// Set by OnSeasonChange and cleared in StartPreparing. While it is set,
        /// GeneralDisappearCheck makes every active guiding state submerge.
        /// </summary>
        bool mAbort;

        private float mCallTime;

        private float mMinDist;

        private float mAtGoalDistance;
        private float mPreferredFollowDist;
        private float mSpawnDist;
        private float mIgnoreAndVanishDist;

        private float mTimeSpentLeading;


        public GuideThing(CritterGroup group, int localId, string additionalInfo, string typename,
                          Vector3f pos, GameWorld world)
            : base(group, localId, additionalInfo, typename, pos, world)
        {
            mMinDist = 3;
            mAtGoalDistance = 2; // fudge, because player is a child sometimes.
            mPreferredFollowDist = 4.5f;  // Anim follow disregards this
            // The derived distances chain together: spawn is 4.5 + 0.5 = 5 and vanish is 5 + 2 =
            // 7. So Waking gives up beyond 7.5, leading stops beyond 7, and dancing stops beyond 7
            // + 2 * 2 = 11.
            mSpawnDist = mPreferredFollowDist + 0.5f;
            mIgnoreAndVanishDist = mSpawnDist + 2;
            
            BillboardResFactor = 8;
            AvoidCollisions = true;

            Size animWh = new Size(32, 64);
            AnimInitData emergingAnim = new AnimInitData("tallspirit2", animWh, 0, 0, 1, true);
            AnimInitData wakingAnim = new AnimInitData("tallspirit2", animWh, 0, 0, 6, true);
            AnimInitData leadingAnim = new AnimInitData("tallspirit2", animWh, 0, 1, 10, true);
            AnimInitData submergingAnim = new AnimInitData("tallspirit2", animWh, 0, 2, 6, false);
            AnimInitData postSubmergerAnim = new AnimInitData("tallspirit2", animWh, 6, 2, 5, false);
            AnimInitData dancingAnim = new AnimInitData("tallspirit2", 64, 0, 3, 8, true);

            // Each state tests its conditions in the order they were added, so when several are
            // true, the first one listed decides the next state.
            mFSM.AddState(new CritterState(this, State.Hidden)
                             .WithConditionTransition(PlayerNeedsMeCheck, State.PreparingToRespond)
                             .WithStartEvent(StartHidden)
                             .WithMovement(HiddenUpdate)
                             .WithSleepiness());

            // PreparationFinishedCheck always returns true, so this state lasts one tick before
            // Emerging.
            mFSM.AddState(new CritterState(this, State.PreparingToRespond)
                             .WithConditionTransition(PreparationFinishedCheck, State.Emerging)
                             .WithStartEvent(StartPreparing)
                             .WithMovement(PreparingUpdate));

            // Plays its animation through once, then moves to Waking.
            mFSM.AddState(new CritterState(this, State.Emerging, postSubmergerAnim).WithAnimTransition(1, State.Waking));

            mFSM.AddState(new CritterState(this, State.Waking, emergingAnim)
                             .WithConditionTransition(StartLeadingCheck, State.Leading)
                             .WithConditionTransition(GiveupInitialWaitCheck, State.Submerging));

            // Order matters here: a player who has fallen behind after 2.5 s triggers Calling
            // before arrival at the target is even tested.
            mFSM.AddState(new CritterState(this, State.Leading, wakingAnim)
                             .WithConditionTransition(CallCheck, State.Calling)
                             .WithConditionTransition(ReachedDestinationCheck, State.Dancing)
                             .WithConditionTransition(StopLeadingCheck, State.Submerging)
                             .WithStartEvent(StartLeading)
                             .WithMovement(LeadingPlayerMovement));

            mFSM.AddState(new CritterState(this, State.Dancing, dancingAnim)
                             .WithConditionTransition(StopDancingCheck, State.Submerging)
                             .WithConditionTransition(ChangeDancePositionCheck, State.Relocating)
                             .WithMovement(ComingToStopMovement));
 
            // The time transition is checked before any condition, so once the 2 to 4 s roll runs
            // out, it returns to Dancing even if StopDancingCheck would also pass.
            mFSM.AddState(new CritterState(this, State.Relocating, wakingAnim)
                             .WithTimeTransition(2.0f, 4.0f, State.Dancing)
                             .WithMovement(AdjustingDancePositionMovement)
                             .WithConditionTransition(StopDancingCheck, State.Submerging));

            // PlayerNearCheck is listed first, so a player who is back within range resumes
            // Leading before another call is made.
            mFSM.AddState(new CritterState(this, State.Waiting, emergingAnim)
                             .WithConditionTransition(PlayerNearCheck, State.Leading)
                             .WithStartEvent(SetCallTime)
                             .WithConditionTransition(CallAgainCheck, State.Calling)
                             .WithConditionTransition(StopLeadingCheck, State.Submerging));

            // Sets its facing as it starts calling, then moves to Waiting after one play of the
            // animation.
            mFSM.AddState(new CritterState(this, State.Calling, leadingAnim)
                             .WithStartEvent(UpdateFacing)
                             .WithAnimTransition(1, State.Waiting));

            // Hides only once the smoothed drone has reached 1 and the submerging animation has
            // finished.
            mFSM.AddState(new CritterState(this, State.Submerging, submergingAnim)
                             .WithConditionTransition(FinishedAudioBackToDroneCheck, State.Hidden));

            SetStartState(State.Hidden);
            // Registers itself as the spirit chase's guide.
            World.SpiritChase.Guide = this;
        }

        #region AI and FSM

        private void HiddenUpdate(CritterState state, Critter owner, float timeDelta)
        {
        }

        // Only ready to return here after first time after unhiding
        private bool CallCheck(CritterState state, Critter owner)
        {
            // With a follow distance of 4.5, a player 5 away after 3 s in Leading triggers a call.
            // The 2.5 s minimum stops a call from firing right after Leading is entered.
            return mPlayerDist > mPreferredFollowDist && state.TimeInState > 2.5f;
        }

        private bool CallAgainCheck(CritterState state, Critter owner)
        {
            return state.TimeInState > mCallTime;
        }

        private bool PlayerNearCheck(CritterState state, Critter owner)
        {
            return mPlayerDist < mPreferredFollowDist;
        }

        private bool PlayerTooNearCheck(CritterState state, Critter owner)
        {
            return !World.Player.AnimalStealthMode && mPlayerDist < mMinDist && mTimeSinceChaseStart > 3f;
        }

        private void SetCallTime(CritterState state, Critter owner)
        {
            // Waiting then lasts either 1 s or 10 s before calling again; RandomBool(0.6f) picks
            // which.
            mCallTime = World.RNG.RandomBool(0.6f) ? 1 : 10;
        }

        private void UpdateFacing(CritterState state, Critter owner)
        {
            // Crosses the guide-to-target direction with Z to get a side vector. The flip is set
            // when the player lies on the side that vector points to, judged by a dot product with
            // mToPlayerVec.
            Vector2f toRightVec = mTargetPos.XY - Position.XY;
            toRightVec.CrossWithZ();
            float dotPlayerOrth = toRightVec.DotProduct(mToPlayerVec);
            BillboardFlip = dotPlayerOrth > 0;
        }

        private bool PlayerNeedsMeCheck(CritterState state, Critter owner)
        {
            return World.GetTile(World.Player.Position) == null && false;
        }

        private void StartHidden(CritterState state, Critter owner)
        {
            // Entering Hidden resets the chase start timer and fades out the hue oscillator that
            // BeginGuiding started.
            World.SpiritChase.ResetStartTimer();
            World.ClutManager.HueOscillator.FadeOut();
        }

        private void StartPreparing(CritterState state, Critter owner)
        {
            // Clears any abort left from an earlier run, so the new run is not cut short straight
            // away.
            World.GhostDust.CurrentState = GhostDust.State.Trail;
            mAbort = false;
            mTimeSpentLeading = 0;
        }

        private void PreparingUpdate(CritterState state, Critter owner, float timeDelta)
        {
            SetPosOnTerrain(Position.XY, 0);
        }

        private bool PreparationFinishedCheck(CritterState state, Critter owner)
        {
            return true;
        }

        private void StartLeading(CritterState state, Critter owner)
        {
            
        }

        // Goal: correct reset to a new position around guide target:
        // Picks a new spot which side it ends up around the target, not a predetermined side
        private void ChangeDancePosition(CritterState state, Critter owner)
        {
            // The vector from the player to the target is (mTargetPos minus the player position).
            // Flipping offsets whose dot product with it is negative keeps the new spot on the
            // target's far side from the player, 2 units out.
            Vector2f targetToChangePos = World.RNG.RandomVec2fDir() * mAtGoalDistance;
            Vector2f targetToPlayerVec = (mTargetPos - World.Player.Position).XY;
            float dotOldVec = targetToPlayerVec.DotProduct(targetToChangePos);

            if (dotOldVec < 0)
            {
                targetToChangePos *= -1;
            }            

            SetPosOnTerrain(mTargetPos.XY + targetToChangePos);
        }

        #endregion

        internal override void Update(float time)
        {
            UpdateAudio(time);
            
            if (mFSM.GetCurrentStateName() == State.Leading)
            {
                mTimeSinceChaseStart += time;
            }

            if (mFSM.GetCurrentStateName() != State.Hidden)
            {
                // While the guide is visible, the ghost dust centres on it.
                World.GhostDust.FocalPoint = Position;
            }
            
            // Refreshed every frame. Every distance check except StartLeadingCheck, plus
            // UpdateFacing, reads these values instead of measuring for itself.
            mToPlayerVec = World.Player.Position.XY - Position.XY;
            mPlayerDist = mToPlayerVec.Length;

            base.Update(time);
        }


        private void UpdateAudio(float time)
        {
            Vector3f toTargetVec = mTargetPos - Position;
            float toTargetDist = toTargetVec.Length;

            float nextDroneLevel = 0;
            float nextUnusedBedLevel = 0;
            float nextSwellLevel = 0;
            float nextChimesLevel = 0;
            float nextChaseLevel = 0;
            float playerLookAmount = CalcPlayerLookFactor();

            State currState = mFSM.GetCurrentStateName();
            // Only the drone level is smoothed; the other four levels are cued at their new values
            // straight away.
            switch (currState)
            {
                case State.Hidden:
                {
                    nextDroneLevel = 0;
                    nextSwellLevel = 0;
                    break;
                }
                case State.Emerging:
                {
                    nextDroneLevel = 1;
                    nextSwellLevel = 0;
                    break;
                }
                // The Lerp arguments pair player distances from mSpawnDist (5) to
                // mPreferredFollowDist (4.5) with levels from 0.5 to 1. The result is then scaled
                // by how directly the player is looking at the guide.
                case State.Waking:
                {
                    // would it be good NOT to have player look intensity for faster onsets in the long one?
                    nextDroneLevel = Utils.Lerp(mPlayerDist, mSpawnDist, mPreferredFollowDist, 0.5f, 1, true) * playerLookAmount;
                    nextSwellLevel = 0;
                    break;
                }
                case State.Leading:
                case State.Calling:
                case State.Waiting:
                {
                    // Drone and chimes crossfade, so a drone of 0.3 gives chimes of 0.7. Swell and
                    // chase are at 1 only in Leading, and at 0 in Calling and Waiting.
                    nextDroneLevel = GetChaseDistanceDroneLevel();

                    // Is there a way to bleed-in the chimes more seamlessly, margins are slight though
                    nextChimesLevel = (1 - nextDroneLevel);
                    nextChaseLevel = nextSwellLevel = currState == State.Leading ? 1 : 0;
                    break;
                }
                case State.Dancing:
                case State.Relocating:
                {
                    // At the goal the drone is silenced and every other layer is at full level.
                    nextDroneLevel = 0;
                    nextSwellLevel = 1;
                    nextChimesLevel = 1;
                    nextUnusedBedLevel = 1;
                    nextChaseLevel = 1;
                    break;
                }
                case State.Submerging:
                {
                    // A drone target of 1 lets FinishedAudioBackToDroneCheck end Submerging once
                    // the smoothed level reaches it.
                    nextDroneLevel = 1;
                    nextSwellLevel = 0;
                    break;
                }
                case State.PostSubmerge:
                default:
                {
                    nextDroneLevel = 0;
                    nextSwellLevel = 0;
                    break;
                }
            }

            // Could also use their playerLookAmount for these, or even all of them.
            float mixLevel = Math.Max(nextUnusedBedLevel,
                                      Math.Max(nextDroneLevel, nextChimesLevel)*0.5f);
            // For example, while Dancing the bed level of 1 gives a mix of 1 and a hue target of
            // 0.2 times the look factor. While Leading, the larger of drone and chimes is at least
            // 0.5, so the mix lies between 0.25 and 0.5.
            World.ClutManager.HueOscillator.EffectScaleTarget = mixLevel * 0.2f * playerLookAmount;

            // Moves the smoothed drone toward its target at separate rising and falling rates,
            // using this frame's time.
            Utils.StepTowards(ref mAudioDroneLevel, nextDroneLevel,
                              droneIncRate, droneDecRate, time);

            // Cue by names in the data folder xap, not expliciting the class
            World.AudioManager.Cue("spirit_pad_swell", nextSwellLevel);

            // Catches current drone level on aborts, so transition to no drone is smooth
            World.AudioManager.Cue("spirit_pad_drone", mAudioDroneLevel);

            // Chimes, magic and chase take their raw target levels, so they change at once when
            // the state changes.
            World.AudioManager.Cue("spirit_chimes", nextChimesLevel);
            World.AudioManager.Cue("spirit_magic", nextUnusedBedLevel);
            World.AudioManager.Cue("spirit_chase", nextChaseLevel);
        }

        private float CalcPlayerLookFactor()
        {
            // Maps the dot product of the player's ahead vector and the direction to the guide
            // from -1..1 onto 0..1. For a unit ahead vector, looking straight at the guide gives
            // 1, looking sideways gives 0.5, and facing directly away gives 0.
            Vector3f fromPlayToMeVec = Position - World.Player.Position;
            Vector2f fromPlayToMe = fromPlayToMeVec.XY;
            fromPlayToMe.Normalize();
            float dot = World.Player.AheadVec.XY.DotProduct(fromPlayToMe);
            dot = dot*0.5f + 0.5f;
            return dot;
        }

        // Changes while actually Leading, not at all while playing the loop
        private float GetChaseDistanceDroneLevel()
        {
            // The Lerp arguments pair the guide's distance to the target, from 0 up to the
            // start-to-target distance, with drone levels from 0 to 1. The drone therefore depends
            // on how much of the route is left.
            Vector3f buzzyVec = mStartingPlayerPos - mTargetPos;
            float buzzyDist = buzzyVec.Length;
            Vector3f toTargetVector = Position - mTargetPos;
            float toTargetDist = toTargetVector.Length;

            float droneLevel = Utils.Lerp(toTargetDist, 0, buzzyDist, 0, 1, true);
            return droneLevel;
        }

        #region Movment

        private void AdjustingDancePositionMovement(CritterState state, Critter owner, float timeDelta)
        {
            // Combines a swirl around the target about the Z axis, scaled by 1.5, with a halved
            // attraction toward the target. Collision avoidance is added to the combined velocity
            // before it is applied.
            Vector3f swirlForce = Group.GetSwirlForce(LocalId, mTargetPos, Vector3f.UnitZ);

            Vector2f velOut = swirlForce.XY * 1.5f;
            velOut += Group.GetAttractForce(LocalId, 1.3f, 1.7f, mTargetPos).XY * 0.5f;

            Vector3f outXYZ = velOut.XYZ;
            outXYZ += Group.ModifyToAvoidCollision(Position, timeDelta, outXYZ);
            ApplyVelOnGround(timeDelta, outXYZ);
        }

        private void ApplyVelOnGround(float timeDelta, Vector3f newVel)
        {
            // All ground movement passes through here, so after each velocity step the guide is
            // placed back on the terrain at its new XY position.
            ApplyVel(timeDelta, newVel, velParamsNormal);
            SetPosOnTerrain(Position.X, Position.Y); 
        }

        private void ComingToStopMovement(CritterState state, Critter owner, float timeDelta)
        {
            // Passes a zero target velocity; how quickly the guide actually stops depends on
            // velParamsNormal in ApplyVel.
            ApplyVelOnGround(timeDelta, Vector3f.Zero);
        }

        private void LeadingPlayerMovement(CritterState state, Critter owner, float timeDelta)
        {
            // Also counted here, and reset to 0 in StartPreparing.
            mTimeSpentLeading += timeDelta;

            Vector2f velOut = Vector2f.Zero;

            velOut += Group.GetAttractForce(LocalId, 1.3f, 1.7f, mTargetPos).XY * 0.5f;

            Vector3f playerPos = World.Player.Position;
            // The player's height is replaced with the guide's own, so the repulsion works only in
            // the ground plane.
            playerPos.Z = Position.Z;
            // With a follow distance of 4.5, the repulsion band around the player runs from 3.8 to
            // 5.2.
            Vector2f repulseForce = Group.GetRepulsionForce(LocalId, mPreferredFollowDist - 0.7f, mPreferredFollowDist + 0.7f, playerPos).XY;
            velOut += repulseForce;

            // Radial distance
            float maxRadius = World.WorldSize / 2;
            // Treats the world as a circle of radius WorldSize / 2 centred at (radius, radius).
            // Outside it, the guide is pushed toward the centre by the amount of overshoot; with
            // WorldSize 100, a guide 60 from the centre gets a push of 10 inward.
            Vector2f vectorFromCenter = Position.XY - new Vector2f(maxRadius, maxRadius);
            float distFromCenter = vectorFromCenter.Length;
            
            if (distFromCenter > maxRadius)
            {
                float distFromRadius = distFromCenter - maxRadius;
                vectorFromCenter.Normalize();
                velOut += vectorFromCenter * -distFromRadius;
            }

            Vector3f outXYZ = velOut.XYZ;
            outXYZ += Group.ModifyToAvoidCollision(Position, timeDelta, outXYZ);

            ApplyVelOnGround(timeDelta, outXYZ);
        }
        #endregion

        #region Condition Checks

        // Putting the time at the end for now, cause the other checks exist for early aborts. Want the minium to be longer
        // so taht it can get some serious repels going on before the sounds are transitioning to the idle sound
        private bool StartLeadingCheck(CritterState state, Critter owner)
        {
            // Measures the player distance directly, and needs the player within 4.5 and more than
            // 4 s spent in Waking.
            return (Position - World.Player.Position).XY.Length < mPreferredFollowDist && state.TimeInState > 4;
        }

        private bool FinishedAudioBackToDroneCheck(CritterState state, Critter owner)
        {
            // Requires both the smoothed drone at full level and the submerging animation
            // finished.
            return (mAudioDroneLevel >= 1.0f) && state.DoneLoops(1);
        }

        private bool FinishedAudioFadeOutCheck(CritterState state, Critter owner)
        {
            return mAudioDroneLevel <= 0;
        }

        private bool ReachedDestinationCheck(CritterState state, Critter owner)
        {
            // Being closer than 2 in the XY plane counts as arrived, whatever the heights.
            if ((Position - mTargetPos).XY.Length < mAtGoalDistance)
            {
               return true;
            }
            return false;
        }

        private bool ChangeDancePositionCheck(CritterState state, Critter owner)
        {
            // Relocates when the player comes within 3.9 (3 * 1.3) or after 4 s of dancing.
            if (mPlayerDist < (mMinDist * 1.3f)
                || state.TimeInState > 4.0f)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Dancing tolerates a farther player than Leading does: its threshold is 7 + 2 * 2 = 11.
        /// </summary>
        bool StopDancingCheck(CritterState state, Critter owner)
        {
            // Fudge on time for now
            if (mPlayerDist > (mIgnoreAndVanishDist + (2 * mAtGoalDistance)))
            {
                return true;
            }

            return GeneralDisappearCheck(state, owner);
        }

        bool StopLeadingCheck(CritterState state, Critter owner)
        {
            // Beyond 7 the player is treated as having left.
            if (mPlayerDist > mIgnoreAndVanishDist)
            {
                return true;
            }

            return GeneralDisappearCheck(state, owner);
        }

        private bool GiveupInitialWaitCheck(CritterState state, Critter owner)
        {
            // Gives up when the player is beyond 7.5 (5 * 1.5).
            if (mPlayerDist > mSpawnDist*1.5f)
            {
                return true;
            }
            return GeneralDisappearCheck(state, owner);
        }

        private bool GeneralDisappearCheck(CritterState state, Critter owner)
        {
            // While the hour is strictly between 5 and 17, the guide always disappears.
            if (World.CelestialSphere.CurrentHour > 5.0f
                && World.CelestialSphere.CurrentHour < 17.0f)
            {
                return true;
            }

            if (mAbort)
            {
                return true;
            }

            if (PlayerTooNearCheck(state, owner))
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Call for creature and Find a Place to Go

        private GameWorldRegion PickTargetRegion()
        {
            // Giant-tree regions are preferred; huts are considered only when no giant-tree region
            // is chosen.
            GameWorldRegion nextRegion = FindRegionToGuideTo(InterestNodeType.GiantTree);
            if (nextRegion == null)
            {
                nextRegion = FindRegionToGuideTo(InterestNodeType.Hut);
            }
            return nextRegion;
        }

        private GameWorldRegion FindRegionToGuideTo(InterestNodeType node)
        {
            float maxRegionDist = 4;
            // Despite its name, this holds the lowest score seen so far: visitation plus a
            // distance term, where lower wins.
            float highestScore = float.MaxValue;
            GameWorldRegion nextRegion = null;
            List<GameWorldRegion> regionList = new List<GameWorldRegion>(World.GameWorldRegions.Values);

            while (regionList.Count > 0)
            {
                // The while loop ends only once regionList is empty, which depends on PickFromList
                // with true taking the picked region out.
                GameWorldRegion testRegion = mMyRNG.PickFromList(regionList, true);

                if (RegionIsValidTarget(testRegion, node))
                {
                    float regionVisCount = testRegion.GetTotalVisitation();
                    // The Lerp arguments pair distances from 0 to WorldSize with values from
                    // maxRegionDist down to 0, and the result is added to the region's visitation
                    // before comparison.
                    float regionDist = Utils.Lerp(((Vector2f)testRegion.CentralTile - Position.XY).Length, 0, World.WorldSize,
                                                  maxRegionDist, 0, true);
                    regionVisCount += regionDist;

                    if (regionVisCount < highestScore)
                    {
                        highestScore = regionVisCount;
                        nextRegion = testRegion;
                    }
                }
            }
            return nextRegion;
        }

        private bool RegionIsValidTarget(GameWorldRegion gwr, InterestNodeType node)
        {
            return gwr.InterestNodeType == node;
        }

        #endregion

        // Doing this to avoid the task to abort if wallclock time runs out, need the player in a region, not a tile
        // otherwise could look weird
        public override void OnSeasonChange()
        {
            // Only raises the flag; the move to Submerging happens when a disappear check next
            // runs in one of the active states.
            mAbort = true;
        }

        private void TeleportPlayerBackToStart()
        {
            // Restores the position and facing recorded by BeginGuiding and levels the head tilt.
            World.Player.Position = mStartingPlayerPos;
            World.Player.FacingAngle = mStartingPlayerFacing;
            World.Player.HeadTiltAngle = 0;
        }

        #region Guidance Start Up and Tear Down
        internal bool BeginGuiding(Vector3f spawnPos)
        {
            // If no region is found, nothing else is changed and the caller gets false.
            mTargetRegion = PickTargetRegion();

            if (mTargetRegion == null)
            {
                return false;
            }

            mTargetPos = new Vector3f(mTargetRegion.CentralTile);
            mStartingPlayerPos = World.Player.Position;
            mStartingPlayerFacing = World.Player.FacingAngle;
            mTimeSinceChaseStart = 0;

            // Moves the group and the guide together to the spawn point.
            Group.Position = Position = spawnPos;

            // Starts the state machine at PreparingToRespond instead of waiting on Hidden's
            // condition.
            mFSM.Reset(State.PreparingToRespond);

            World.ClutManager.StartOscillators(World.RNG, 1, 5, 15);
            
            return true;
        }
        #endregion

        public override void Draw()
        {
            // Flushes what was batched before turning fog off, so earlier sprites draw with fog.
            // The second flush draws the guide without fog before fog is turned back on.
            Batcher.Instance.Flush();
            Gl.glDisable(Gl.GL_FOG);
            base.Draw();
            Batcher.Instance.Flush();
            Gl.glEnable(Gl.GL_FOG);
        }

        internal bool IsDancing()
        {
            State state = mFSM.GetCurrentStateName();
            return state == State.Dancing || state == State.Relocating;
        }

        internal bool IsGuiding()
        {
            // Checks CurrentState first, so a state machine with no current state reports false
            // instead of being asked for a state name.
            return mFSM.CurrentState != null && mFSM.GetCurrentStateName() != State.Hidden;
        }
    }
}
