/*
 * Makes a cricket act as a sound source that stays close to the player. It starts in Calling: on
 * each movement update it plays a "cricket" cue that gets louder as the player gets closer, and
 * keeps its horizontal offset from the player inside a square 2 units out from the player on each
 * axis, wrapping it to the far side when it leaves that square. When the group's threat comes
 * within 0.25 it switches to Launching, which jumps it away from the threat, then a timed
 * transition returns it to Calling. Every move goes through Reseat, which sets mShouldMakeSound,
 * and SingingMovement reads that flag.
 */
using System;
using System.Drawing;
using Jalromex.AI;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Animationery;

namespace Proteus.World
{
    /// <summary>
    /// A Cricket as a sound cue only. It teleports itself around the Player to make it sound as if its around you always.
    /// The xy is presumed near player only.
    /// </summary>
    internal class Cricket : Critter
    {
        private static float mMinDistFromPlayer = 0.25f;
        private static float mMaxDistFromPlayer = 2.0f;
        /// <summary>
        /// Starts false, so the cricket stays silent until the first Reseat puts it on a tile whose
        /// placement score is above zero.
        /// </summary>
        private bool mShouldMakeSound;

        public Cricket(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
            : base(group, localId, additionalInfo, typename, pos, world)
        {
            BillboardResFactor = 6;

            AnimInitData anim = new AnimInitData("flycritter", new Size(16, 16), 0, 7, 2, true);

            // Both states share one animation. Calling checks PlayerNear to switch to Launching,
            // and Launching runs StartJump once on entry.
            mFSM.AddState(new CritterState(this, State.Calling, anim)
                .WithConditionTransition(new CheckCondition(PlayerNear), State.Launching)
                .WithMovement(SingingMovement));

            mFSM.AddState(new CritterState(this, State.Launching, anim)
                .WithStartEvent(StartJump)
                .WithMovement(JumpingMovement)
                .WithTimeTransition(1.5f, 2.0f, State.Calling));

            SetStartState(State.Calling);
        }

        private bool PlayerNear(CritterState state, Critter owner)
        {
            return Group.Threat.Distance < mMinDistFromPlayer;
        }

        private void SingingMovement(CritterState state, Critter owner, float timeDelta)
        {
            if (mShouldMakeSound)
            {
                // Volume falls off linearly with the full 3D distance to the player. At 0.5 away
                // it is 1 - 0.5/2 = 0.75, and at 2 or more the level is 0 or below, so no cue is
                // played.
                float soundLevel = 1 - ((Position - this.World.Player.Position).Length / mMaxDistFromPlayer);
                if (soundLevel>0)
                    this.World.AudioManager.Cue("cricket", soundLevel * this.World.DivineAdministrator.mCacheMuteCreatures);
            }

            UpdatePosToNearPlayer();
        }

        private void UpdatePosToNearPlayer()
        {
            // Only XY is compared here. The wrap below uses the square around the player, not the
            // circle used for volume.
            Vector2f toTarget = (Position - this.World.Player.Position).XY;
            bool xOutOfBounds = false;
            bool yOutOfBounds = false;

            if (toTarget.X < -mMaxDistFromPlayer)
            {
                // Moving the offset by the full width 4 puts the cricket on the opposite side. For
                // example, -2.3 becomes 1.7.
                toTarget.X += 2 * mMaxDistFromPlayer;
                xOutOfBounds = true;
            }
            else if (toTarget.X > mMaxDistFromPlayer)
            {
                toTarget.X -= 2 * mMaxDistFromPlayer;
                xOutOfBounds = true;
            }

            if (toTarget.Y < -mMaxDistFromPlayer)
            {
                toTarget.Y += 2 * mMaxDistFromPlayer;
                yOutOfBounds = true;
            }
            else if (toTarget.Y > mMaxDistFromPlayer)
            {
                toTarget.Y -= 2 * mMaxDistFromPlayer;
                yOutOfBounds = true;
            }

            // Once one axis wraps, the other axis gets a new random value in [-2, 2], so the
            // cricket does not reappear on a predictable line. If both axes wrap, both end up
            // random.
            if (xOutOfBounds)
                toTarget.Y = World.RNG.RandomInRange(-mMaxDistFromPlayer, mMaxDistFromPlayer);

            if (yOutOfBounds)
                toTarget.X = World.RNG.RandomInRange(-mMaxDistFromPlayer, mMaxDistFromPlayer);

            if (xOutOfBounds || yOutOfBounds)
            {
                // The result is rebuilt from the player's XY only. Reseat then puts the height
                // back on the terrain.
                this.Position = (this.World.Player.Position.XY + toTarget).XYZ;
                Reseat();
            }
        }

        void Reseat()
        {
            // get the ground beneath this critter
            this.SetPosOnTerrain(Position.XY);

            // The flag is cleared first, so a missing tile or a score of zero or less silences the
            // cricket at its new spot.
            mShouldMakeSound = false;

            MapTile landingTile = this.World.GetTile(Position);
            if (landingTile != null && Group.InitData.GetPlacementScore(landingTile)>0)
            {
                mShouldMakeSound = true;
            }
        }

        private void JumpingMovement(CritterState state, Critter owner, float timeDelta)
        {
        }

        private void StartJump(CritterState state, Critter owner)
        {
            // Points away from the threat. If the cricket sits exactly on the threat, a random
            // direction is used instead, which avoids normalising a zero vector.
            Vector2f toTarget = (Position - Group.Threat.Position).XY;
            if (toTarget.LengthSquared == 0.0f)
                toTarget = World.RNG.RandomVec2fDir();
            else
                toTarget.Normalize();

            // The jump is 0.75 of the max distance, so it always has length 1.5.
            toTarget *= mMaxDistFromPlayer * 0.75f;

            // put the bug on the other side of the player
            ChangePosition(toTarget.X, toTarget.Y, 0);
            // Reseat is needed because the jump changes only X and Y, and it also decides whether
            // the new spot may make sound.
            Reseat();
        }
    }
}
