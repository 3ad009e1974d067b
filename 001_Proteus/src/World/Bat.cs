/*
 * A night-flying bat critter whose behaviour is a three-state machine driven by the time of day:
 * it sleeps at its group's nest, flies about feeding, and flies back to the nest when its sleep
 * window begins. Each bat draws random offsets that shift the edges of that window. The group
 * member with LocalId 0 picks the nest tree, and every member then teleports to Group.NestPos on
 * falling asleep. Feeding flight blends a wander direction with group forces, and ApplyVel2
 * smooths, caps and lifts the result above the terrain.
 */
using Jalromex.Animationery;
using Jalromex.Maths;
using Jalromex.Debugging;
using System;
using Jalromex.AI;
using Jalromex.Core;

namespace Proteus.World
{
    class Bat : Critter
    {
        const float atHomeDist = 0.09f; // how close to a tree must bat be to start sleeping
        /// <summary>
        /// Set once this bat has run the nest search, so the search is not repeated even when no
        /// tree was found.
        /// </summary>
        bool mNestPosSet;

        /// Used to offset their wake up time so that dusk isn't so regimented.
        float mSleepTimeOffset;

        /// Used to make their wake up time defer a little more as time moves forwards.
        float mWakeTimeOffset;

        private static AnimInitData flyingAid = new AnimInitData("mightfly", 16, 0, 6, 2, true);
        /// <summary>
        /// Shared by both flying states. GoingHomeMovement passes it to the base ApplyVel, while
        /// FeedingMovement passes it to the local ApplyVel2.
        /// </summary>
        private static VelocityParams velParamsNormal = new VelocityParams(
            0.9f,
            true, 
            1.2f, 
            1f, 
            1f);

        /// <summary>
        /// The state machine works like this: Sleeping moves to Feeding when it is outside the
        /// sleep window, Feeding moves to GoingHome when the window starts, and GoingHome ends in
        /// Sleeping on arrival, or goes back to Feeding if the window closes before the bat gets
        /// home.
        /// </summary>
        public Bat(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world) :
            base(group, localId, additionalInfo, typename, pos, world)
        {
            BillboardResFactor = 6;

            AvoidCollisions = true;

            mMaxWanderFromNestDist = 14;

            // Drawn once per bat and used by TimeToSleepCheck, so bats of one group leave and
            // return at slightly different hours.
            mSleepTimeOffset = World.RNG.RandomFloat();
            mWakeTimeOffset = World.RNG.RandomFloat();

            // Wake
            mFSM.AddState(new CritterState(this, State.Sleeping)
                .WithStartEvent(TeleportToNest)
                .WithConditionTransition(TimeToWakeCheck, State.Feeding)
                .WithSleepiness()
                );

            // Flying
            mFSM.AddState(new CritterState(this, State.Feeding, flyingAid)
                .WithMovement(FeedingMovement)
                .WithConditionTransition(TimeToSleepCheck, State.GoingHome)
                );

            // Home
            mFSM.AddState(new CritterState(this, State.GoingHome, flyingAid)
                .WithMovement(GoingHomeMovement)
                .WithConditionTransition(TimeToWakeCheck, State.Feeding)
                .WithConditionTransition(AtHomeCheck, State.Sleeping)
                .WithSoundContinuous("bats_full")
                );

            SetStartState(State.Sleeping);
       }

        public override void OnSeasonChange()
        {
            // Sends the bat back to the sleeping state whenever the season changes.
            mFSM.Reset(State.Sleeping);
        }

        float ScoreTreeNearest(Tree candidateTree)
        {
            // Squared horizontal distance; skipping the square root keeps the ordering of
            // candidates the same. Height is ignored.
            return (candidateTree.Position - Position).XY.LengthSquared;
        }

        private void SetNestPos()
        {
            Tree mobHomeTree = FindTreeInRegion(Group.HomeRegion, ScoreTreeNearest);
            if (mobHomeTree != null)
            {
                Group.SetNestObject(mobHomeTree);
            }

            mNestPosSet = true;           
        }

        void TeleportToNest(CritterState state, Critter owner)
        {
            // Only the first member of the group chooses the nest, and only once per bat. Other
            // members take whatever Group.NestPos holds at the moment they fall asleep.
            if (LocalId == 0 && !mNestPosSet)
            {
                SetNestPos();
            }

            Position = Group.NestPos;
        }

        bool TimeToWakeCheck(CritterState state, Critter owner)
        {
            return !TimeToSleepCheck(state, owner);
        }

        bool TimeToSleepCheck(CritterState state, Critter owner)
        {
            // The sleep window runs by day. If the offsets are 0.4 and 0.6, the bat sleeps from
            // hour 4.6 to 19.3 and is active outside that span. TimeToWakeCheck is the exact
            // negation of this check.
            return TimeIsBetween(5f - mSleepTimeOffset, 19f + mWakeTimeOffset * 0.5f);
        }

        bool AtHomeCheck(CritterState state, Critter owner)
        {
            // True within 0.09 units of the nest, which triggers the switch to Sleeping.
            return NearTarget(Group.NestPos, atHomeDist);
        }

        void FeedingMovement(CritterState state, Critter owner, float timeDelta)
        {
            // Just flight in play area, 
            // avoiding people and terrain
            mCollisionAvoidanceException = null;
            CueFlightSounds(state);
            // Clearing the exemption means the nest tree is avoided like any other obstacle while
            // feeding.
            Vector3f localDir = WanderDir * 1.2f;

            Vector3f force = Group.GetRepulsionForce(LocalId, 1f, 2f, Group.NestPos);
            force.Z = 0;
            // The push away from the nest is full strength on entering the state and fades to zero
            // after TimeInState reaches 3, so bats scatter from the roost and then wander freely.
            force *= Utils.Lerp(state.TimeInState, 0f, 3f, 1f, 0f, clamp:true);
            localDir += force;

            localDir += Group.GetSeparationForce(LocalId, absoluteMinHeight, 1f);

            localDir += Group.ModifyToAvoidCollision(Position, timeDelta, localDir, null);

            ApplyVel2(timeDelta, localDir, velParamsNormal, 1f);
        }

        private void CueFlightSounds(CritterState state)
        {
            // Flap flap flap!
            var bigVol = state.MakeAttenuatedVolume(1f, false);
            // The louder the base flap, the more of the faster layers come in. For example, bigVol
            // 0.8 gives midVol (0.8-0.5)*2 = 0.6 and a fastest layer of (0.6-0.5)*2 = 0.2. Any
            // bigVol at or below 0.5 leaves both upper layers at zero.
            state.CueSound("bats_slowest", bigVol);
            const float CUTOFF = 0.5f;
            var midVol = Math.Max(0, (bigVol - CUTOFF) * 2);
            state.CueSound("bats_mid", midVol);
            var other = Math.Max(0, (midVol - CUTOFF) * 2);
            state.CueSound("bats_fastest", other);
        }

        void GoingHomeMovement(CritterState state, Critter owner, float timeDelta)
        {
            // While heading home the nest tree is exempted from collision avoidance, so the bat
            // can get within atHomeDist of it.
            mCollisionAvoidanceException = Group.NestTree;
            CueFlightSounds(state); // we have to keep sounds looping

            Vector3f localDir = Vector3f.Zero;

            localDir += Group.GetAttractForce(LocalId, 0f, 0.0001f, Group.NestPos);

            ApplyVel(timeDelta, localDir, velParamsNormal, 1f);
        }

        protected void ApplyVel2(float timeDelta, Vector3f vel, VelocityParams velParams, float reduceUpwardForce)
        {
            // Smoothed velocity
            BugVel = BugVel * (1 - velParams.mNewVelMixFactor) + vel * velParams.mNewVelMixFactor;

            float speed = BugVel.Length;
            // Limit.
            if (speed > velParams.mMaxSpeed)
            {
                // Scales the vector down to exactly the cap without changing its direction. For
                // example, a speed of 3 with a max of 1.5 multiplies it by 0.5.
                BugVel *= velParams.mMaxSpeed / speed;
            }

            // Move critter
            Position += BugVel * timeDelta;

            if (velParams.mPreventTerrainCrash)
            {
                // Prevent terrain crash
                float terrainHeightUnderBug = World.GetTerrainHeight(Position.X, Position.Y);
                float terrainClearance = terrainHeightUnderBug + absoluteMinHeight;
                {
                    Vector3f position = Position;
                    if (position.Z < terrainClearance)
                    {
                        // Lifts the bat straight up so it sits exactly absoluteMinHeight above the
                        // ground. The horizontal position is left unchanged.
                        ChangePosition(0f, 0f, terrainClearance - Position.Z);
                    }
                }
            }

            // Move wander vector
            UpdateWander(timeDelta, velParams.mMinComfyHeight, velParams.mMaxComfyHeight, reduceUpwardForce, mMaxWanderFromNestDist);

            // Damp the vertical part of the wander direction.
            {
                // Shrinks the wander's vertical part to a quarter on every call, so the bat drifts
                // mostly horizontally and height changes stay gentle.
                Vector3f wanderDir = WanderDir;
                var xY = wanderDir.XY;
                WanderDir = new Vector3f(xY, WanderDir.Z * 0.25f);
            }

        }
        internal override void Update(float time)
        {
            base.Update(time);
        }
    }

}
