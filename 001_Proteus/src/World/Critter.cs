/*
 * Base for world creatures that belong to a CritterGroup under a local id and are driven by a
 * finite state machine keyed by Critter.State. Subclasses add states in their constructors and
 * name a start state with SetStartState. Update applies that start state on the first frame,
 * advances the machine with time scaled by mThinkingSpeed, and copies the current state's
 * animation. Messages go out through the group and come in as a single pending slot, which is read
 * once with ConsumePendingMessage. Movement code calls ApplyVel, which blends and clamps the
 * velocity, keeps the critter above the terrain and steers the wander direction. The other helpers
 * find hiding, perch or clear spots, choose trees, and draw three-frame billboard sprites that
 * depend on the viewing angle.
 */
using System;
using System.Drawing;
using Jalromex.AI;
using Jalromex.Maths;
using Jalromex.Filing;
using Jalromex.Core;
using Jalromex.Animationery;
using Jalromex.Debugging;

namespace Proteus.World
{
    public abstract class Critter : WorldObject
    {
        //Some critters buried/submerge lower than their position would have them low.
        //Just trying to avoid z-fights.
        protected const float absoluteMinHeight = 0.1f;

        /// <summary>
        /// Holds the additionalInfo string given to the constructor, which subclasses can read
        /// through SubSpeciesInfo.
        /// </summary>
        private string mSubSpeciesInfo;
        private CritterGroup mGroup;    // The parent group
        private int mLocalId;           // Id within the group.
        private float mRelaxationLevel;

        /// <summary>
        /// The start state waiting to be applied. Null means nothing is waiting, and Update resets
        /// it to Null after use.
        /// </summary>
        private Critter.State mFSMStartState;
        /// <summary>
        /// Holds only the latest message, so a new message overwrites one that has not been read
        /// yet.
        /// </summary>
        private string mPendingMessage;

        public Vector3f BugVel { get { return mVelocity; } set { mVelocity = value; } }
        /// <summary>
        /// The smoothed velocity that ApplyVel blends, clamps and adds onto Position.
        /// </summary>
        private Vector3f mVelocity = new Vector3f(0, 0, 0);  // for bug-move algorithms
        /// <summary>
        /// Scales the time passed to the state machine. At 2, the machine gets twice the real
        /// elapsed time.
        /// </summary>
        protected float mThinkingSpeed = 1.0f;

        /// <summary>
        /// The wander direction. UpdateWander keeps it normalised whenever the summed force is not
        /// zero.
        /// </summary>
        private Vector3f mWanderDir;

        protected FiniteStateMachine<Critter.State> mFSM = new FiniteStateMachine<Critter.State>();

        /// <summary>
        /// ApplyVel passes this to UpdateWander as the nest radius. The pull toward the nest is set
        /// up over the range from this radius to 3.5 beyond it.
        /// </summary>
        protected float mMaxWanderFromNestDist = 4.0f;

        /// <summary>
        /// Passed to the group's collision avoidance together with the position and velocity.
        /// </summary>
        protected WorldObject mCollisionAvoidanceException;

        protected string SubSpeciesInfo { get { return mSubSpeciesInfo; } }

        internal CritterGroup Group { get { return mGroup; } }
        public int LocalId { get { return mLocalId; } }

        protected float RelaxationLevel
        {
            get { return mRelaxationLevel; }
            set { mRelaxationLevel = value; }
        }

        /// <summary>
        /// The fields below are set by SetDoomStyleAnimData and read by DrawDoomStyle.
        /// </summary>
        protected Rectangle mDoomCurrentFrame;
        protected Vector2f mDoomFacingDir;
        protected int mDoomFrameSize;
        protected float mDoomSpriteSize;
        protected Vector3f mDoomSpriteOffset;
        protected TextureHandle mDoomTexture;

        /// <summary>
        /// When true, ApplyVelDoomStyle zeroes the velocity after each move.
        /// </summary>
        bool debugFreeze = false;

        public enum State
        {
            Null,
            Hidden,
            Emerging,
            Submerging,
            Checking,
            Relaxing,
            Sleeping,
            Calling,
            PreparingToRespond,
            Responding,
            Panicking,
            Waiting,
            GoingToFeed,
            Feeding,
            GoingHome,
            Swarming,
            Launching,
            Relocating,
            Landing,
            Rising,
            Struggling,
            Falling,
            Leading,
            Tumbling,
            Snoring,
            Waking,
            Joining,
            MigratingIn,
            MigratingOut,
            Ascending,
            Descending,
            ChoosingIdleAction,
            PostSubmerge,
            Dancing,
            Peeping,
            Worried,
            Eating
        }

        public Critter(CritterGroup group, int localId, string additionalInfo, string typename, Vector3f pos, GameWorld world)
            : base(typename, pos, world)
        {
            mSubSpeciesInfo = additionalInfo;
            mGroup = group;
            mLocalId = localId;
        }

        protected virtual void SendMessage(string msg)
        {
            mGroup.BroadcastMessageFrom(this, msg);
        }

        public virtual void RecieveMessageFrom(Critter sender, string msg)
        {
            mPendingMessage = msg;
        }

        internal override void Update(float time)
        {
            base.Update(time);

            // Applying the start state here, and not in the constructor, lets subclass
            // constructors add all their states before the machine is reset.
            if (mFSMStartState != State.Null)
            {
                mFSM.Reset(mFSMStartState);
                mFSMStartState = State.Null;
            }

            mFSM.Update(time * mThinkingSpeed);
            CritterState currentState = (CritterState)mFSM.CurrentState;
            // If there is no current state, the previous animation stays in place.
            if (currentState != null)
                mCurrentAnimation = currentState.Anim;
        }

        /// <summary>
        /// Returns each stored message at most once, because it clears the slot as it reads it.
        /// </summary>
        internal bool ConsumePendingMessage(out string msg)
        {
            if (mPendingMessage != null)
            {
                msg = mPendingMessage;
                mPendingMessage = null;
                return true;
            }

            msg = null;
            return false;
        }

        public void AnimalTestDebugText(string text)
        {
            // Only the critter with LocalId 0 draws, and only when the test flag is on, because
            // the text goes to a fixed screen position.
            if (GameWorldRegion.AnimalTestHack && LocalId==0)
                DebugText.DrawString(text, new Vector2i(200, 200), Color.Orange);
        }

        /// <summary>
        /// Find a good spot to hide from the player and pass it out
        /// </summary>
        /// <returns>success</returns>
        public bool FindHomePosInRegion(Vector3f searchPos, bool hidden, out Vector3f foundPos)
        {
            // When no spot is found, foundPos ends up zero.
            foundPos = Vector3f.Zero;

            MapTile searchTile = this.World.GetTile(searchPos);
            if (searchTile != null)
            {
                // Tiles are tried in the region's list order and the first match wins, so the
                // result is not the nearest spot to searchPos.
                var tiles = searchTile.Region.Tiles;
                for (int i=0; i<tiles.Count; i++)
                {
                    bool found = FindHomePosOnTile(tiles[i], hidden, out foundPos);
                    if (found)
                        return true;
                }
            }

            return false;
        }

        public bool FindHomePosOnTile(MapTile mt, bool hidden, out Vector3f foundPos)
        {
            // Only the tile's major object is checked. The hidden flag chooses between its hidden
            // position and its perch position.
            WorldObject marker = mt.MajorObject;

            if (marker != null)
            {
                if (hidden)
                {
                    if (marker.HasHiddenPos())
                    {
                        foundPos = marker.GetHiddenPosition();
                        return true;
                    }
                }
                else
                {
                    if (marker.HasPerchPos())
                    {
                        foundPos = marker.GetPerchPosition();
                        return true;
                    }
                }
            }

            foundPos = Vector3f.Zero;
            return false;
        }

        /// <summary>
        /// Very simple indicator of whether we have reached a target or not
        /// </summary>
        protected bool NearTarget(Vector3f target, float radius)
        {
            // Compares squared lengths, which avoids a square root. A point exactly on the radius
            // does not count as near.
            float distSqr = (target - this.Position).LengthSquared;
            return ( distSqr < (radius * radius) );
        }

        protected bool TimeIsBetween(float start, float end)
        {
            // Both bounds are exclusive, and start must be below end for any hour to match. A
            // window given as 22 to 4 never matches.
            if ((this.World.CelestialSphere.CurrentHour > start) &&
                (this.World.CelestialSphere.CurrentHour < end))
                return true;

            return false;
        }

        /// <summary>
        /// Lower scores are better. FindTreeInRegion keeps the minimum.
        /// </summary>
        protected delegate float ScoreTree(Tree candidateTree);

        /// <summary>
        /// Simple evaluation function for finding the best tree
        /// </summary>
        protected Tree FindTreeInRegion(GameWorldRegion region, ScoreTree scoreFn)
        {
            var cand = new System.Collections.Generic.List<Tree>();
            AddTreesInRegion(region, cand);
            // Neighbouring regions are searched only when this region has no trees with a hidden
            // position.
            if (cand.Count == 0)
            {
                foreach (var r in region.NeighbourRegions)
                    AddTreesInRegion(r, cand);
            }

            Tree bestTree = null;
            // Starting at MaxValue means any finite score beats it. If there are no candidates,
            // the method returns null.
            float bestScoreSoFar = float.MaxValue;

            foreach (var tree in cand)
            {
                float score = scoreFn(tree);
                if (score < bestScoreSoFar)
                {
                    bestTree = tree;
                    bestScoreSoFar = score;
                }
            }

            return bestTree;
        }

        private static void AddTreesInRegion(GameWorldRegion region, System.Collections.Generic.List<Tree> trees)
        {
            foreach (var mt in region.Tiles)
            {
                Tree t = mt.MajorObject as Tree;
                // Only trees that have a hidden position become candidates.
                if ((t != null) && t.HasHiddenPos())
                    trees.Add(t);
            }
        }

        protected Vector2f PickRandomClearSpot(GameWorldRegion region)
        {
            // make a list of all the region's tiles which are low and flat
            var tiles = region.GetFilteredTiles(
                MapTile.WATER_LEVEL_FUZZ,
                MapTile.SNOW_LEVEL,
                0,
                MapTile.CLIFF_SLOPE);

            // Removing from the back keeps the indices of the tiles not yet visited valid.
            for (int i = tiles.Count - 1; i >= 0; --i)
            {
                var mo = tiles[i].MajorObject;
                if (mo != null) // never settle on a tile with a major organism
                    tiles.RemoveAt(i);
            }

            // The method throws instead of returning a value when no tile passes the filters.
            if (tiles.Count == 0)
                throw new System.Exception("squirrel bad");

            // pick one
            MapTile chosenTile = World.RNG.PickFromList(tiles);
            
            // if it's got a tree on it, pick a position beside the tree stump
            WorldObject tmpObj = chosenTile.MajorObject;
            if (tmpObj != null)
                return FindClearSpotNextToTree(chosenTile, tmpObj);

            // otherwise, pick a position on the tile, away from any objects, to scurry to
            return chosenTile.GetCentrePosXY() + World.RNG.RandomVector2(0.4f);
        }

        /// <summary>
        /// Picks a point near a corner of the tile. On each axis where the tree lies before the
        /// tile corner, the random offset is pushed 0.7 further in.
        /// </summary>
        private Vector2f FindClearSpotNextToTree(MapTile mt, WorldObject tree)
        {
            Vector3f targetPos = tree.Position;
            Vector2f offset = targetPos.XY - mt.GetCornerPos().XY;
            Vector2f ret = World.RNG.RandomVector2(0.3f);
            // we need to mirror the tile for offset axes which are less than zero.
            if (offset.X < 0.0f)
                ret.X += 0.7f;
            if (offset.Y < 0.0f)
                ret.Y += 0.7f;
            return mt.GetCornerPos().XY + ret;

        }

        /// <summary>
        /// The choice is stored and takes effect on the next Update.
        /// </summary>
        protected void SetStartState(State state)
        {
            mFSMStartState = state;
        }

        /// <summary>
        /// A height of -1 (or lower) turns off that bound in GetMaintainHeightForce.
        /// mNewVelMixFactor is the weight given to the new velocity in ApplyVel.
        /// </summary>
        protected struct VelocityParams
        {
            public float mNewVelMixFactor;
            public bool mPreventTerrainCrash;
            public float mMaxSpeed;
            public float mMinComfyHeight;
            public float mMaxComfyHeight;
            /// <summary>
            /// This shorter constructor passes -1 for both heights, so critters built with it get
            /// no height-keeping force.
            /// </summary>
            public VelocityParams(float newFactor, bool preventTerrainCrash, float maxSpeed)
                : this(newFactor, preventTerrainCrash, maxSpeed, -1, -1) { }
            public VelocityParams(float newFactor, bool preventTerrainCrash, float maxSpeed, float minComfyHeight, float maxComfyHeight)
            {
                mNewVelMixFactor = newFactor;
                mPreventTerrainCrash = preventTerrainCrash;
                mMaxSpeed = maxSpeed;
                mMinComfyHeight = minComfyHeight;
                mMaxComfyHeight = maxComfyHeight;
            }
        }

        /// <summary>
        /// If our height above the terrain is outside the comfortable range, we
        /// apply a force to take us back into the comfortable reunge.
        /// </summary>
        protected Vector3f GetMaintainHeightForce(float minComfortableHeight, float maxComfortableHeight, float reduceUpwardForce = 1f)
        {
            // The force is only vertical and is zero inside the comfortable band. Outside it, Lerp
            // maps the distance past the bound across half a unit to a strength of 0 to 1. With
            // max 1.0 and height 1.25, the push is about -0.5.
            float heightAboveGround = Position.Z - this.World.GetTerrainHeight(Position.X, Position.Y);
            float pushUp = 0.0f;
            if ((maxComfortableHeight > -1) && (heightAboveGround > maxComfortableHeight))
                // push us down towards the maximum comfortable height
                pushUp = Utils.Lerp(heightAboveGround, maxComfortableHeight, maxComfortableHeight+0.5f, 0.0f, -1.0f, false);
            else if ((minComfortableHeight > -1) && (heightAboveGround < minComfortableHeight))
            {
                // push us up towards the minimum comfortable height
                pushUp = Utils.Lerp(heightAboveGround, minComfortableHeight, minComfortableHeight-0.5f, 0.0f, 1.0f, false);
                // Only the upward push is scaled. ApplyVelDoomStyle passes 0, so those critters
                // are never lifted by this force.
                pushUp *= reduceUpwardForce;
            }

            return new Vector3f(0, 0, pushUp);
        }

        protected void UpdateWander(float time, float minComfyHeight, float maxComfyHeight, float reduceGroundAvoidance, float nestRad)
        {
            float magnitude = 1.0f; // how much force to generate (measured in velocity change per second, at static state)

            // wander force
            Vector3f change = mWanderDir + World.RNG.RandomVec3fDir() * (magnitude * time);

            change += GetMaintainHeightForce(minComfyHeight, maxComfyHeight, reduceGroundAvoidance);

            // The group pulls this critter toward the nest position over the range from nestRad to
            // nestRad + 3.5.
            change += Group.GetAttractForce(LocalId, nestRad, nestRad + 3.5f, Group.NestPos);

            // If the forces cancel out to zero, the old direction is kept instead of normalising a
            // zero vector.
            if (!change.IsZero())
            {
                mWanderDir = change;
                mWanderDir.Normalize();
            }
        }

        public Vector3f WanderDir { get { return mWanderDir; } set { mWanderDir = value; } }

        public bool AvoidCollisions { get; protected set; }

        protected void ApplyVel(float timeDelta, Vector3f vel, VelocityParams velParams, float reduceUpwardForce = 1f)
        {
            // Collision avoidance changes the requested velocity before it is blended in.
            if (AvoidCollisions)
                vel += Group.ModifyToAvoidCollision(this.Position, timeDelta, vel, mCollisionAvoidanceException);

            // This is an exponential blend. With a mix of 0.25, an old velocity of (4,0,0) and a
            // new one of (0,4,0), the result is (3,1,0).
            BugVel = BugVel * (1.0f - velParams.mNewVelMixFactor) + vel * velParams.mNewVelMixFactor;
            float tmpLength = BugVel.Length;
            // Scales the velocity down to the speed limit and keeps its direction. A length of 5
            // with a maximum of 2 is multiplied by 0.4.
            if (tmpLength > velParams.mMaxSpeed)
                BugVel *= (velParams.mMaxSpeed / tmpLength);

            Position += (BugVel * timeDelta);

            // don't let height from terrain crash below some threshold so that
            // we don't accidentally dip into the terrain
            if (velParams.mPreventTerrainCrash)
            {
                float terrainHeight = this.World.GetTerrainHeight(Position.X, Position.Y);
                float minimumHeight = terrainHeight + absoluteMinHeight;
                if (Position.Z < minimumHeight)
                    ChangePosition(0, 0, minimumHeight - Position.Z);
            }
            
            // The wander direction is updated after moving, so it affects the velocity the caller
            // builds on the next call.
            UpdateWander(timeDelta, velParams.mMinComfyHeight, velParams.mMaxComfyHeight, reduceUpwardForce, mMaxWanderFromNestDist);
        }

        public CritterState GetState(Critter.State state)
        {
            // Because of the "as" cast, a registered state that is not a CritterState comes back
            // as null.
            return mFSM.States[state] as CritterState;
        }

        internal bool IsAwake()
        {
            CritterState currentState = mFSM.CurrentState as CritterState;
            // A critter with no current state counts as awake.
            return currentState == null || currentState.Awake;
        }

        protected void SetDoomStyleAnimData(float size, int framesize, string textureFilename)
        {
            mDoomFrameSize = framesize;
            mDoomSpriteSize = size;
            // Raises the sprite by half its size so its base sits at Position. The sprite starts
            // facing +Y and shows the top-left frame.
            mDoomSpriteOffset = new Vector3f(0, 0, mDoomSpriteSize * 0.5f);
            mDoomFacingDir = new Vector2f(0, 1.0f);
            mDoomCurrentFrame = new Rectangle(0, 0, mDoomFrameSize, mDoomFrameSize);
            mDoomTexture = TextureLoader.Instance.Load("resources/bitmaps/" + textureFilename + ".png");
        }

        protected void DrawDoomStyle(Vector2f toCamera, Vector3f camRight, Vector2f facingDir)
        {
            int frameIndex;

            // Taking the absolute value makes facing toward and away from the camera pick the same
            // frame. For unit vectors at 45 degrees, the value is about 0.707, which gives frame
            // 1.
            float faceTowardsCamAlignment = Math.Abs(facingDir.DotProduct(toCamera));
            if (faceTowardsCamAlignment > 0.923879f)  // cos(22.5) = cos(pi/8) = cos(180/8)
                frameIndex = 0;
            else if (faceTowardsCamAlignment > 0.382683f)    // cos(67.5) = cos(3pi/8) = cos(3*180/8)
                frameIndex = 1;
            else
                frameIndex = 2;

            // If the facing points against the camera's right vector, the width vector is negated,
            // which mirrors the sprite.
            bool flip = facingDir.DotProduct(camRight.XY) < 0;

            DoomAnim currentAnim = GetCurrentAnimInfo();

            mDoomCurrentFrame = currentAnim.GetFrame(frameIndex);

            // Scales the billboard's width by the frame's width-to-height ratio, so frames that
            // are not square are not stretched.
            float aspectRatio = ((float)mDoomCurrentFrame.Width) / mDoomCurrentFrame.Height;

            SimpleBB.Draw(this.World.ClutManager.GetColor(ColorName),
                mDoomCurrentFrame, mDoomTexture,
                Position + mDoomSpriteOffset, mDoomSpriteSize, Vector3f.UnitZ,
                camRight * aspectRatio * (flip ? -1 : 1));
        }

        protected DoomAnim GetCurrentAnimInfo()
        {
            if (mFSM.CurrentState == null)
                return null;    // ? Animal may not be awake ?

            return (mFSM.CurrentState as CritterState).DoomAnimInfo;
        }

        protected void ApplyVelDoomStyle(float timeDelta, Vector3f vel, VelocityParams velParams)
        {
            // Passes 0 as the upward factor, so only the downward height force applies. The
            // critter is then put back on the terrain at its XY.
            ApplyVel(timeDelta, vel, velParams, 0);

            SetPosOnTerrain(Position.X, Position.Y, 0);

            Vector2f flatVel = BugVel.XY;
            SetDoomFacingDirFromVel(flatVel);

            if (debugFreeze)
                BugVel = Vector3f.Zero;
        }

        protected void SetDoomFacingDirFromVel(Vector2f flatVel)
        {
            float len = flatVel.Length;


            if (len > 0)
            {
                Vector2f newDir = flatVel / len;
                // Averaging with the old facing halves each turn. Facing (0,1) with a velocity
                // along (1,0) becomes (0.707, 0.707). A zero velocity keeps the old facing.
                mDoomFacingDir = (newDir + mDoomFacingDir) * 0.5f;
                mDoomFacingDir.Normalize();
            }
        }

        /// <summary>
        /// Does nothing by default. Subclasses override it to react when a vignette of the given
        /// type starts or ends.
        /// </summary>
        public virtual void OnVignetteChange(VignetteManager.VigType vigType, bool start)
        {
        }
    }
}
