/*
 * Drives one flying insect in a group through a state machine: it wanders, flies to a
 * nectar-bearing herb on its tile, feeds, goes back to the group's nest at night or after some
 * feeds, and swarms the player when they come near the nest. Every movement handler builds a
 * steering vector and passes it to ApplyVel, which blends velocity, caps speed, keeps the bee off
 * the ground and then turns its wander direction. The nest position and the swarm timer live with
 * the group's first bee (LocalId 0), and the other bees ask that bee whether the swarm is still
 * active.
 */
using System;
using System.Collections.Generic;

using Jalromex.Maths;
using Jalromex.AI;

namespace Proteus.World
{
    class Bee
        :
        Critter
    {
        /// <summary>
        /// Seconds of bee 0's swarming movement that a swarm lasts after the player was last seen
        /// within range of the nest.
        /// </summary>
        const float mSwarmPersistTime = 9.0f;
        /// <summary>
        /// Compared against a squared distance, but since 1 squared is 1 this is also the XY radius
        /// in world units.
        /// </summary>
        const float mNestDefenseRadius = 1.0f;
        /// <summary>
        /// Starts far above mSwarmPersistTime, so a new group does not swarm until the player is
        /// actually near the nest.
        /// </summary>
        float mTimeSincePlayerNearNest = 9999.0f;


        public Vector3f BeeWanderDir
        {
            get { return mBeeWanderDir; }
            set { mBeeWanderDir = value; }
        }
        Vector3f mBeeWanderDir;
        /// <summary>
        /// Target herb picked by ChooseFlower; null means there is nothing to fly to, and NoFlower
        /// then ends the trip.
        /// </summary>
        Herb mChosenFoodItem;
        /// <summary>
        /// Set with a 30% chance after feeding and cleared by Launch; while true, GoHomeCheck sends
        /// a relaxing bee back to the nest.
        /// </summary>
        bool mDeliveringHome;
        float maxSpeed = 2.15f;

        const float prox = 0.09f;
        /// <summary>
        /// Square of prox (0.09 × 0.09), so arrival tests compare squared lengths and need no
        /// square root.
        /// </summary>
        const float proxSquared = 0.0081f;
        const float ordinarySpeedScale = 1.5f;
        const float swarmSpeedScale = 3.0f;

        public Bee(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
            :
            base(group, localId, additionalInfo, typename, pos, world)
        {
            // Only the first bee of a group places the shared nest; later bees use Group.NestPos
            // as already set.
            if (localId == 0)
            {
                SetNestPos();
            }
            ResetWander();

            BillboardResFactor = 6;

            Jalromex.Animationery.AnimInitData aid = new Jalromex.Animationery.AnimInitData("flycritter", new System.Drawing.Size(16, 16), 0, 7, 2, true);

            // Relaxing is the hub: night or a pending delivery sends the bee home, the player near
            // the nest starts a swarm, and otherwise a timed transition with 1 and 7 as its bounds
            // leads to a feeding trip.
            mFSM.AddState(new CritterState(this, Critter.State.Relaxing, aid)
                .WithConditionTransition(GoHomeCheck, Critter.State.GoingHome)
                .WithConditionTransition(PlayerNearNest, Critter.State.Swarming)
                .WithTimeTransition(1.0f, 7.0f, State.GoingToFeed)
                .WithMovement(WanderingMovement)
                .WithSoundContinuous("bee_mellow"));

            mFSM.AddState(new CritterState(this, Critter.State.GoingToFeed, aid)
                .WithStartEvent(ChooseFlower)
                .WithMovement(GoingToFeedMovement)
                .WithConditionTransition(AtFlower, State.Feeding)
                .WithConditionTransition(NoFlower, State.Relaxing)
                .WithSoundContinuous("bee_mellow"));

            mFSM.AddState(new CritterState(this, Critter.State.Feeding, aid)
                .WithTimeTransition(0.5f, 2.0f, State.Relaxing)
                .WithStartEvent(LandOnFlower));

            mFSM.AddState(new CritterState(this, State.GoingHome, aid)
                .WithSoundContinuous("bee_mellow")
                .WithMovement(GoingHomeMovement)
                .WithConditionTransition(NearHome, State.Hidden));

            // Hidden has no animation data and no movement, so the bee stays at the nest until the
            // hour leaves the sleeping range.
            mFSM.AddState(new CritterState(this, Critter.State.Hidden)
                .WithConditionTransition(LeaveHomeCheck, State.Emerging)
                .WithSleepiness());

            mFSM.AddState(new CritterState(this, Critter.State.Emerging)
                .WithTimeTransition(0.7f, 1.0f, Critter.State.Relaxing)
                .WithStartEvent(Launch)
                .WithSoundContinuous("bee_mellow"));

            mFSM.AddState(new CritterState(this, Critter.State.Swarming, aid)
                .WithStartEvent(StartSwarm)
                .WithConditionTransition(PlayerHasGoneAway, Critter.State.Relaxing)
                .WithMovement(SwarmingMovement)
                .WithSoundContinuous("bee_mad"));

            SetStartState(State.Relaxing);
        }


        bool PlayerNearNest(CritterState state, Critter owner)
        {
            return GlobalSwarmPersistCheck();
        }

        bool PlayerHasGoneAway(CritterState state, Critter owner)
        {
            return !GlobalSwarmPersistCheck();

        }

        /// <summary>
        /// For bee 0, an active timer keeps the swarm going without checking the player. Otherwise
        /// a player within the radius of the nest in XY resets the timer and starts it again. For
        /// example, the player 0.9 from the nest gives 0.81 &lt; 1, so the timer goes to 0 and the
        /// check stays true until bee 0 has swarmed 9 more seconds. Every other bee forwards the
        /// call to Critters[0], so the whole group agrees.
        /// </summary>
        public bool GlobalSwarmPersistCheck()
        {
            if (this.LocalId == 0)
            {
                if (this.mTimeSincePlayerNearNest < mSwarmPersistTime)
                {
                    return true;
                }
                else
                {
                    float distSqToNestFromPlayer = (this.World.Player.Position - this.Group.NestPos).XY.LengthSquared;

                    if (distSqToNestFromPlayer < mNestDefenseRadius)
                    {
                        mTimeSincePlayerNearNest = 0;
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                return ((Bee)this.Group.Critters[0]).GlobalSwarmPersistCheck();
            }
        }

        void SwarmingMovement(CritterState state, Critter owner, float timeDelta)
        {
            if (this.LocalId == 0)
            {
                // Only bee 0 advances the shared timer, and only while it is swarming, so the
                // 9-second window counts only its swarming time.
                this.mTimeSincePlayerNearNest += timeDelta;
            }

            Vector3f force =
                BeeWanderDir * 0.2f;

            force += Group.GetSeparationForce(LocalId, 0.04f, absoluteMinHeight) * 0.15f;
            force += Group.GetAttractForce(LocalId, 0.3f, 0.7f) * 0.15f;

            // The bees gather on a point half a unit in front of the player rather than on the
            // player itself.
            Vector3f protectOffset =
                World.Player.Position
                + World.Player.AheadVec * 0.5f;

            force += Group.GetAttractForce(LocalId, 0.0f, 1.1f, protectOffset);
            force *= swarmSpeedScale;
            ApplyVel(timeDelta, force, 0.7f, true, 1.0f);

            // While any bee is swarming, the player is switched to running on each movement
            // update.
            World.Player.SetTemporaryRun();
        }

        void StartSwarm(CritterState state, Critter owner)
        {
        }


        void Launch(CritterState state, Critter owner)
        {
            mDeliveringHome = false;
            BugVel = Vector3f.Zero;
            ResetWander();
        }

        void LandOnFlower(CritterState state, Critter owner)
        {
            // About 30% of feeds end with the bee carrying nectar home on its next relaxing step.
            mDeliveringHome = this.World.RNG.RandomBool(0.3f);

            BugVel = Vector3f.Zero;
            ResetWander();

            mChosenFoodItem.Tweak();
        }

        void ChooseFlower(CritterState state, Critter owner)
        {
            // Cleared first so that a null tile leaves no earlier target behind and NoFlower
            // returns the bee to Relaxing.
            mChosenFoodItem = null;

            MapTile tile = World.GetTile(Position);

            if (tile != null)
            {
                List<Herb> herbs = new List<Herb>();
                tile.AddNectarSourcesForCurrentSeason(herbs);

                mChosenFoodItem = World.RNG.PickFromList<Herb>(herbs, false);
            }
        }

        bool NearHome(CritterState state, Critter owner)
        {
            // Uses the full 3D distance, so the bee must also reach the nest's height, within 0.09
            // units.
            float dsq = (Group.NestPos - Position).LengthSquared;
            return (dsq < proxSquared);
        }

        bool LeaveHomeCheck(CritterState state, Critter owner)
        {
            return !TimeToSleep();
        }

        bool GoHomeCheck(CritterState state, Critter owner)
        {
            return (TimeToSleep() || mDeliveringHome);
        }

        private bool TimeToSleep()
        {
            float hour = World.CelestialSphere.CurrentHour;
            // Sleep runs from after 18:00 to before 7:00; exactly 18 or 7 counts as awake.
            return (hour > 18 || hour < 7);
        }

        bool AtFlower(CritterState state, Critter owner)
        {
            if (mChosenFoodItem != null)
            {
                float dsq = (mChosenFoodItem.Position - Position).LengthSquared;

                return dsq < proxSquared;
            }
            else { return false; }
        }

        bool NoFlower(CritterState state, Critter owner)
        {
            return (mChosenFoodItem == null);
        }

        void WanderingMovement(CritterState state, Critter owner, float timeDelta)
        {
            Vector3f force = BeeWanderDir * 0.2f;
            force *= ordinarySpeedScale;
            ApplyVel(timeDelta, force, 0.7f, true, 1.0f);
        }

        void GoingToFeedMovement(CritterState state, Critter owner, float timeDelta)
        {
            if (mChosenFoodItem == null) { return; }

            // The wander term is scaled by absoluteMinHeight, so it only adds a small jitter to
            // the pull toward the flower.
            Vector3f force =
                Group.GetAttractForce(LocalId, 0.0f, 0.5f, mChosenFoodItem.Position)
                + BeeWanderDir * absoluteMinHeight;

            force *= ordinarySpeedScale;
            // Terrain-crash prevention is off so the bee can settle onto a low flower. The upward
            // height correction fades as the flower gets close in XY.
            ApplyVel(timeDelta, force, 0.7f, false, GetGroundAvoidanceReduction(mChosenFoodItem.Position));
        }

        float GetGroundAvoidanceReduction(Vector3f targetPos)
        {
            // Squared XY distance clamped to [0, 1]. For example, 0.5 units away gives 0.25, and
            // anything 1 or more away gives 1, meaning no reduction.
            float proxSq = (targetPos - Position).XY.LengthSquared;

            return Jalromex.Core.Utils.Clamp<float>(proxSq, 0.0f, 1.0f);
        }

        void GoingHomeMovement(CritterState state, Critter owner, float timeDelta)
        {
            Vector3f force =
                this.Group.GetAttractForce(LocalId, 0.0f, 0.5f, Group.NestPos)
                + BeeWanderDir * absoluteMinHeight;

            force *= ordinarySpeedScale;
            float avoidanceReduction = GetGroundAvoidanceReduction(Group.NestPos);
            // Floor clamping stays on only while the bee is at least one unit from the nest in XY.
            // Closer in, it is dropped so the bee can descend into the nest.
            ApplyVel(timeDelta, force, 0.9f, (avoidanceReduction >= 1.0f), avoidanceReduction);
        }

        /// <summary>
        /// Gives a vertical nudge that keeps the bee inside a band 0.2 to 0.3 above the terrain.
        /// Above the band the value is interpolated toward -1 over the next 0.5 of height. Below it
        /// the value rises toward +1 as height nears 0 and is scaled by reduceMin. Inside the band
        /// it is zero.
        /// </summary>
        Vector3f GetMaintainHeightForce(float reduceMin)
        {
            float minH = 0.2f;
            float maxH = 0.3f;
            float height = Position.Z - World.GetTerrainHeight(Position.X, Position.Y);

            float zChange = 0.0f;

            if (height > maxH) { zChange = Jalromex.Core.Utils.Lerp(height, maxH, maxH + 0.5f, 0.0f, -1.0f, false); }
            else if (height < minH) { zChange = Jalromex.Core.Utils.Lerp(height, minH, 0.0f, 0.0f, 1.0f, false); zChange *= reduceMin; }

            return new Vector3f(0.0f, 0.0f, zChange);
        }

        void ApplyVel(float timeDelta, Vector3f vel, float newFactor, bool preventTerrainCrash, float reduceUpwardForce)
        {
            // Exponential blend: with newFactor 0.7 the new velocity is 30% old and 70% requested,
            // which smooths sudden turns.
            this.BugVel = BugVel * (1.0f - newFactor) + vel * newFactor;

            float mag = BugVel.Length;

            // Scales the vector back to maxSpeed without changing its direction; a magnitude of
            // 4.3 is halved to 2.15.
            if (mag > maxSpeed)
            {
                BugVel *= maxSpeed / mag;
            }

            Position += BugVel * timeDelta;

            if (preventTerrainCrash)
            {
                float terrainHeight = World.GetTerrainHeight(Position.X, Position.Y);

                // Raises the bee straight up to at least absoluteMinHeight above the terrain after
                // it moves, so it never ends a step below that floor.
                float absoluteMin = terrainHeight + absoluteMinHeight;

                if (Position.Z < absoluteMin)
                {
                    ChangePosition(0, 0, absoluteMin - Position.Z);
                }
            }

            // The wander direction is updated after the position, so the height correction reads
            // the bee's new height.
            UpdateWander(timeDelta, reduceUpwardForce);
        }

        void ResetWander()
        {
            BeeWanderDir = World.RNG.RandomVec2fDir().XYZ;
        }

        void SetNestPos()
        {
            MapTile tile = World.GetTile(Position);

            if (tile.TreeName != null)
            {
                // On a tree tile the nest sits halfway between the tree's base position and its
                // perch point; otherwise it sits at the tile centre.
                this.Group.SetNestPos((tile.MajorObject.GetPerchPosition() + tile.MajorObject.Position) * 0.5f);
            }
            else
            {
                this.Group.SetNestPos(tile.GetCentrePos());
            }
        }

        private void UpdateWander(float time, float reduceGroundAvoidance)
        {
            float force = 1.0f;
            // The random jitter grows with the frame time, so the rate of turning does not depend
            // on frame rate.
            Vector3f randForce = World.RNG.RandomVec3fDir() * (force * time);
            Vector3f newDir = BeeWanderDir + randForce;
            newDir += GetMaintainHeightForce(reduceGroundAvoidance);
            // Adds the group's pull toward the nest, with 4.0 and 7.5 as its arguments, so
            // wandering bees drift back toward home.
            newDir += this.Group.GetAttractForce(this.LocalId, 4.0f, 7.5f, Group.NestPos);

            // A zero sum is skipped so Normalize never gets a zero vector; the old direction is
            // kept instead.
            if (!newDir.IsZero())
            {
                this.mBeeWanderDir = newDir;
                mBeeWanderDir.Normalize();
            }
        }
    }
}
