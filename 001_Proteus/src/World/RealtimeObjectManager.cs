/*
 * Keeps every world object and critter group, works out each frame which map tiles are active from
 * the camera's position and facing, and updates and draws only the critter groups plus the objects
 * on active tiles, unless limited-area update is switched off. Update first manages animal
 * density, either through divine gather and disperse effects or through a creature director that
 * moves off-screen groups to tiles near the camera. It then rebuilds the active-area grid, updates
 * objects and prunes those flagged to be killed. Render reads the grid Update last wrote, so
 * before the first Update nothing on tiles is drawn. The same file holds a test object that slides
 * down the terrain slope and is pushed by a moving player, and trunk geometry that is built once
 * from init data and drawn as textured quads clipped to a height.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Jalromex;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Filing;
using Jalromex.Maths;
using Jalromex.Animationery;
using SdlDotNet.Graphics;
using Tao.OpenGl;
using Proteus.Game;
using Jalromex.Debugging;
using SdlDotNet.Input;
using MonoSource;

namespace Proteus.World
{
    public class RealtimeObjectManager
    {
        /// <summary>
        /// Every added object, critter groups included. Objects leave this list only through
        /// RemoveAllDead.
        /// </summary>
        List<WorldObject> mObjectList = new List<WorldObject>();
        /// <summary>
        /// Set to false if drawing fog. Limited area update can cause
        /// flickering with fog because some objects are not updated.
        /// </summary>
        public bool mLimitedAreaUpdate = true;
        /// <summary>
        /// One flag per tile, indexed [x, y]. UpdateActiveArea rewrites every cell each Update, and
        /// both Update and Render read it.
        /// </summary>
        bool[,] mActiveArea;
        public List<WorldObject> ObjectList
        {
            get { return mObjectList; }
        }

        public List<CritterGroup> CritterGroupList
        {
            get { return mCritterGroupList; }
        }

        List<CritterGroup> mCritterGroupList = new List<CritterGroup>();

        /// <summary>
        /// Hands out GlobalId values in the order groups are added, starting at 0; the counter only
        /// grows.
        /// </summary>
        int mNextCritterGroupId = 0;

        /// <summary>
        /// Countdown to the next creature director pass, in the same units as the time passed to
        /// Update. It is set to 5 after a pass, to 20 on a season change, and to 0 while key Four
        /// is held.
        /// </summary>
        float mTimeUntilCreatureRepos = 0;
        /// <summary>
        /// Tile distances for the placement band. A tile qualifies only when both its x and its y
        /// distance from the camera fall in [inner, outer).
        /// </summary>
        public static int mCreatureLocalAreaInnerRad = 15;
        public static int mCreatureLocalAreaOuterRad = 20;
        /// <summary>
        /// Key Two turns this off and key Three turns it on. It starts false and has effect only in
        /// summer.
        /// </summary>
        private bool mCreatureDirectorEnabled;
        private int mActiveAreaCount;

        internal RealtimeObjectManager(int worldSize)
        {
            mActiveArea = new bool[worldSize, worldSize];
        }

        internal void AddObject(WorldObject obj)
        {
            // A critter group is kept in both lists. Full update mode reaches it through
            // mObjectList, and limited mode reaches it through mCritterGroupList.
            mObjectList.Add(obj);
            if (obj is CritterGroup)
            {
                CritterGroup cg = obj as CritterGroup;
                // The first group added gets 0, the second gets 1, and so on.
                cg.GlobalId = mNextCritterGroupId;
                mCritterGroupList.Add(cg);
                mNextCritterGroupId++;
            }
        }

        /// <summary>
        /// Keep track of where local player looking and what objects need updating.
        /// Objects within the facing direction and triangular cone with apex just
        /// behind player need to be updated, rest of the world can stay still.
        /// </summary>
        internal void Update(GameWorld world, float time)
        {
            // Runs before the active area and the object updates, so a group moved here is updated
            // at its new place in the same frame.
            ManageAnimalDensity(world, time);

            float radius = Proteus.Game.ProteusGame.ProteusInstance.Settings.GetDrawDist();

            // Despite its name this holds the facing direction. Its cross product with UnitZ is a
            // horizontal vector perpendicular to it; a facing of (1,0,0) gives (0,-1,0).
            Vector3f cameraPos = world.RtGameCamera.FacingDir;
            Vector3f right = cameraPos.CrossProduct(Vector3f.UnitZ);
            // The draw distance is truncated to whole tiles.
            UpdateActiveArea(world.RtGameCamera.Position, cameraPos, right, (int)radius);

            if (mLimitedAreaUpdate)
            {
                // First do the critters
                for (int i = 0; i < mCritterGroupList.Count; i++)
                {
                    mCritterGroupList[i].UpdateGraphics(time);
                    mCritterGroupList[i].Update(time);
                }

                // Now all those in active tiles
                for (int tx = 0; tx < mActiveArea.GetLength(0); tx++)
                {
                    for (int ty = 0; ty < mActiveArea.GetLength(1); ty++)
                    {
                        if (mActiveArea[tx, ty])
                            world.GetTileUnsafe(tx, ty).UpdateObjects(time);
                    }
                }
            }
            else
            {
                // With limited update off, every object is updated, critter groups included.
                for (int i = 0; i < mObjectList.Count; i++)
                {
                    mObjectList[i].UpdateGraphics(time);
                    mObjectList[i].Update(time);
                }
            }

            // Pruning after the updates drops objects killed this frame before Render runs.
            RemoveAllDead();

        }

        private void ManageAnimalDensity(GameWorld world, float time)
        {
            float minDist = 99999;
            float maxDist = 0;
            float avgDist = 0;
            for (int i = 0; i < mCritterGroupList.Count; i++)
            {
                float dist = (mCritterGroupList[i].Position - world.Player.Position).XY.Length;
                minDist = Math.Min(dist, minDist);
                maxDist = Math.Max(dist, maxDist);
                avgDist += dist;
            }
            avgDist /= mCritterGroupList.Count;

            // While the divine administrator is active, the debug keys and the creature director
            // are skipped entirely. Each gather effect above zero pulls every group of the
            // matching name to the player.
            if (world.DivineAdministrator.Active)
            {
                CheckGatherAnimals(world, DivEff.AnimalGatherFrogA, "frog_groupA");
                CheckGatherAnimals(world, DivEff.AnimalGatherFrogB, "frog_groupB");
                CheckGatherAnimals(world, DivEff.AnimalGatherFrogC, "frog_groupC");
                CheckGatherAnimals(world, DivEff.AnimalGatherBee, "bee_hive");
                CheckGatherAnimals(world, DivEff.AnimalGatherSquirrel, "squirrel");
                CheckGatherAnimals(world, DivEff.AnimalGatherQuail, "quail_flock");
                CheckGatherAnimals(world, DivEff.AnimalGatherWorms1, "tuneworm_nest1");
                CheckGatherAnimals(world, DivEff.AnimalGatherWorms2, "tuneworm_nest2");
                CheckGatherAnimals(world, DivEff.AnimalGatherWorms3, "tuneworm_nest3");
                CheckGatherAnimals(world, DivEff.AnimalGatherFlashbugs, "flashbug_swarm");
                if (world.DivineAdministrator.GetEffect(DivEff.AnimalDisperse) > 0)
                {
                    // An empty name matches every group, so all groups go back to their nests.
                    DisperseAnimals(world, "");
                }
            }
            else
            {
                // Check key toggles for AI creature control on/off here
                if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.Two))
                    mCreatureDirectorEnabled = false;
                else if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.Three)) mCreatureDirectorEnabled = true;

                // Holding Four zeroes the countdown. Once this frame's time is subtracted it goes
                // negative, so an enabled director runs a pass on each frame while the key is
                // held.
                if (Jalromex.Core.Game.Keys.KeyHeld(Key.Four))
                    mTimeUntilCreatureRepos = 0;

                mTimeUntilCreatureRepos -= time;

                // The countdown drops every frame, even while the director is off. A pass runs
                // only when the director is on, the season is summer and the countdown is below
                // zero.
                if (CreatureDirectorEnabled(world) && mTimeUntilCreatureRepos < 0)
                {
                    mTimeUntilCreatureRepos = 5;

                    List<CritterGroup> critters = FindCandidateGroupsToReposition();
                    if (critters.Count > 0)
                    {
                        List<MapTile> tiles = FindTilesAtActiveEdges(world);

                        // A pass moves at most one group. The loop stops after one success, after
                        // five failures, or when the candidate list is empty.
                        int doneAmount = 0, doAmount = 1, failAmount = 0, failMax = 5;

                        while (doneAmount < doAmount && failAmount < failMax && critters.Count > 0)
                        {
                            CritterGroup grp = world.RNG.PickFromList(critters,true);
                            bool newPosFound = grp.TryMoveToSuitableNewPosition(tiles);
                            if (newPosFound)
                                doneAmount++;
                            else
                                failAmount++;
                        }

                        // Reports the pass result as debug text at screen position (10, 440).
                        DebugText.DrawString(
                            "Done " + doneAmount + "\nFailed " + failAmount, 10, 440);
                    }
                    else
                    {
                        DebugText.DrawString("*no candidate groups*",10,440);
                    }
                }
            }
        }

        private bool CreatureDirectorEnabled(GameWorld world)
        {
            return mCreatureDirectorEnabled && world.CurrentSeason == Seasons.Summer;
        }

        /// <summary>
        /// Scans the whole world on every call and measures from the camera, not the player. Both
        /// axis distances must lie in [15, 20), so the result is four 5×5 patches at the diagonal
        /// corners. With the camera at (50,50), x and y each range over 31..35 or 65..69.
        /// </summary>
        private List<MapTile> FindTilesAtActiveEdges(GameWorld world)
        {
            Vector2f pos = world.RtGameCamera.Position.XY;
            List<MapTile> tiles = new List<MapTile>();

            for (int x = 0; x < world.WorldSize; x++)
            {
                for (int y = 0; y < world.WorldSize; y++)
                {
                    // The cast truncates the distance. With pos.X at 50.5, x = 35 gives 15.5,
                    // which becomes 15 and counts as inside the band.
                    int dx = (int)Math.Abs(x - pos.X);
                    int dy = (int)Math.Abs(y - pos.Y);

                    if (dx < mCreatureLocalAreaOuterRad && dy < mCreatureLocalAreaOuterRad
                        && dx >= mCreatureLocalAreaInnerRad && dy >= mCreatureLocalAreaInnerRad)
                        tiles.Add(world.GetTile(x,y));
                }
            }

            return tiles;
        }

        private List<CritterGroup> FindCandidateGroupsToReposition()
        {
            List<CritterGroup> cgs = new List<CritterGroup>();

            for (int i = 0; i < mCritterGroupList.Count; i++)
            {
                CritterGroup cg = mCritterGroupList[i];
                // A candidate must allow director redistribution, must have been out of the active
                // area for more than 1 time unit, and must have every creature awake.
                if (cg.InitData.AllowAiDirectorRedistibution && cg.TimeSinceLastInActiveArea > 1
                    && cg.AllCreaturesAwake())
                    cgs.Add(cg);
            }

            return cgs;
        }

        private void CheckGatherAnimals(GameWorld world, DivEff divEff, string groupTypeName)
        {
            if (world.DivineAdministrator.GetEffect(divEff) > 0)
            {
                GatherAnimalsAroundPlayer(world, groupTypeName);
            }
        }

        private void GatherAnimalsAroundPlayer(GameWorld world, string animalGroupName)
        {
            for (int i = 0; i < mCritterGroupList.Count; i++)
            {
                CritterGroup g = mCritterGroupList[i];
                if (g.InitData.Name == animalGroupName)
                {
                    // Every matching group is moved, however far away it is, to the player's
                    // position offset by a random direction from RandomVec2fDir.
                    Vector3f newPos = world.Player.Position + world.RNG.RandomVec2fDir().XYZ;
                    g.ChangeGroupPosition(newPos);
                }
            }
        }

        private void DisperseAnimals(GameWorld world, string animalGroupName)
        {
            for (int i = 0; i < mCritterGroupList.Count; i++)
            {
                CritterGroup g = mCritterGroupList[i];
                // An empty name matches every group.
                if (animalGroupName == "" || g.InitData.Name == animalGroupName)
                {
                    g.ChangeGroupPosition(g.NestPos);
                }
            }
        }

        /// <param name="camRight">
        /// The right vector is passed in separately rather than calculated
        /// inside this function.
        /// </param>
        /// <param name="radius">only calculate tiles within this radius of camera</param>
        private void UpdateActiveArea(Vector3f cameraPos, Vector3f camForward, Vector3f camRight, int radius)
        {
            // The count is rebuilt from zero below, one for each active tile.
            mActiveAreaCount = 0;

            // Move proj point back a little so that straight-up vert cliffs near currently on facing tile get updated
            Vector2f projectedPos = cameraPos.XY - camForward.XY * 3;

            // Keeps the slope finite when the right vector lies along Y, which happens when facing
            // runs along X.
            if (camRight.X == 0) camRight.X = 0.0000001f;
            // The dividing line runs along the right vector through the projected point. Tiles on
            // the same side as forward become active, which gives a half-plane clipped to the
            // radius square.
            float slope = camRight.Y / camRight.X;

            // Which side of the rightVec is the forwardVec in?
            bool forwardLeftOfRight = (camForward.X * slope) < camForward.Y;

            // Example: facing (1,0,0) gives right (0,-1,0) and a slope of -1e7, and
            // forwardLeftOfRight is true. A tile is then active roughly when x is greater than the
            // camera X minus 3.
            for (int x = 0; x < mActiveArea.GetLength(0); x++)
            {
                for (int y = 0; y < mActiveArea.GetLength(1); y++)
                {
                    bool tileActive = false;

                    float tileX = x - projectedPos.X;
                    float tileY = y - projectedPos.Y;

                    // The test is a square of half-width radius around the projected point, not a
                    // circle.
                    if (Math.Abs(tileX) <= radius && Math.Abs(tileY) <= radius)
                    {
                        // && binds tighter than ||, so this reads (forwardLeftOfRight &&
                        // tileX*slope < tileY) || (!forwardLeftOfRight && tileX*slope >= tileY).
                        if (forwardLeftOfRight && (tileX * slope) < tileY ||
                            (!forwardLeftOfRight && (tileX * slope) >= tileY))
                        {
                            tileActive = true;
                        }

                    }

                    // Every cell is written, so flags from the previous frame do not carry over.
                    mActiveArea[x, y] = tileActive;
                    if (tileActive)
                        mActiveAreaCount++;
                }
            }

        }

        private void RemoveAllDead()
        {
            // Walking backwards keeps RemoveAt from shifting an unvisited element into the current
            // index.
            for (int j = mObjectList.Count - 1; j >= 0; j--)
            {
                if (mObjectList[j].ToBeKilled)
                {
                    mObjectList.RemoveAt(j);
                }
            }
            // Runs every frame and shrinks the list's capacity when the count is well below it.
            mObjectList.TrimExcess();
        }

        internal void Render(GameWorld world)
        {
            // Uses the same mode switch as Update, and its grid is the one the last Update built.
            if (mLimitedAreaUpdate)
            {
                // Critters
                for (int i = 0; i < mCritterGroupList.Count; i++)
                {
                    mCritterGroupList[i].Draw();
                }

                // Active tiles
                for (int tx = 0; tx < mActiveArea.GetLength(0); tx++)
                {
                    for (int ty = 0; ty < mActiveArea.GetLength(1); ty++)
                    {
                        if (mActiveArea[tx, ty])
                            world.GetTileUnsafe(tx, ty).DrawObjects();
                    }
                }
            }
            else
            {
                float timeOffset = 0;
                float timeStep = world.CelestialSphere.CalcPhaseOffsetStep(300);
                for (int j = 0; j < mObjectList.Count; j++)
                {
                    float pulse = 0;
                    timeOffset += timeStep;
                    mObjectList[j].PulseEffect = 1 + pulse * 0.125f;
                    mObjectList[j].Draw();
                }
            }

            // Submits everything batched during this render, including trunk quads drawn through
            // Batcher.Instance.Draw.
            Batcher.Instance.Flush();
        }

        internal void OnSeasonChange()
        {
            for (int i = 0; i < mObjectList.Count; i++)
            {
                mObjectList[i].OnSeasonChange();
            }
            // The director's next pass waits at least 20 time units after a season change.
            mTimeUntilCreatureRepos = 20;
        }

        internal void OnVignetteChange(VignetteManager.VigType vigType, bool start)
        {
            for (int i = 0; i < mCritterGroupList.Count; i++)
            {
                // Only critter groups receive vignette changes; other objects are not told.
                mCritterGroupList[i].OnVignetteChange(vigType, start);
            }
        }
    }

    class TestObject : WorldObject
    {
        /// <summary>
        /// Velocity in world units per unit of time. It is damped, pushed downhill and blended with
        /// the player's motion.
        /// </summary>
        Vector3f mVel;
        public Vector3f TestVel { get { return mVel; } set { mVel = value; } }
        public TestObject(string modelName, Vector3f pos, GameWorld world) : base(modelName, pos, world) { }
        public TestObject(AnimInitData aid, Vector3f pos, GameWorld world) : base(aid, pos, world) { }

        internal override void Update(float time)
        {
            // A position with no tile kills the object.
            MapTile tile = this.World.GetTile(Position);
            if (tile != null)
            {
                // The horizontal part of the terrain normal acts as a downhill push. A normal of
                // (0.2,0,0.98) adds (0.2,0,0) to the velocity on each update, after a 3% damping.
                Vector3f norm = tile.Normal;
                norm.Z = 0;
                mVel *= 0.97f;
                mVel += norm;

                PlayWithPlayer();
                Vector3f newPos = Position + mVel * time;
                SetPosOnTerrain(newPos.X, newPos.Y);
                // Once speed falls below 0.1 the object kills itself. On near-flat ground that is
                // reached soon unless the player keeps pushing.
                if (mVel.Length < 0.1f) KillMe();
            }
            else
            {
                KillMe();
            }
        }

        private void PlayWithPlayer()
        {
            // The player affects the object only while on the ground and moving faster than 1
            // horizontally.
            if (this.World.Player.OnGround)
            {
                if (this.World.Player.VelXY.Length > 1)
                {
                    // velocity addition
                    Vector3f pPos = this.World.Player.Position;
                    Vector3f toPlayer = pPos - Position;
                    toPlayer.Z = 0;
                    float toPlayerLen = toPlayer.Length;
                    // k falls from 1 at contact to 0 at 5 units. At a distance of 1, k is 0.8 and
                    // repulseDir points at the player with Length 0.8. At a distance of 0.4, k is
                    // 0.92, so repulseDir is flipped and halved to 0.46 away from the player.
                    float maxDist = 5;
                    if (toPlayerLen > 0 && toPlayerLen < maxDist)
                    {
                        float k = 1 - toPlayerLen / maxDist;
                        Vector3f repulseDir = toPlayer;
                        repulseDir.Length = k;
                        if (k > 0.9f)
                        {
                            repulseDir *= -0.5f;
                        }

                        Vector3f playerMoveDir = new Vector3f(this.World.Player.VelXY) * k + repulseDir;
                        // The velocity becomes the average of the old velocity and the
                        // player-driven push, so the push takes hold over a few updates.
                        mVel = (mVel + playerMoveDir) * 0.5f;
                    }
                }

            }
        }
    }

    /// <summary>
    /// Builds a tree trunk from init data as mNumQuads vertical quads crossing the root axis, each
    /// reaching from terrain level up to the trunk height. It can add limb billboards spread around
    /// the trunk. Trunk vertices are stored relative to the root, while limb positions include
    /// rootPos.
    /// </summary>
    class PgTrunkData
    {
        struct TrunkQuad
        {
            /// <summary>
            /// Vertex order: 0 is the top at -circleDir, 1 is the top at +circleDir, 2 is the
            /// bottom under 1, and 3 is the bottom under 0. The texcoords in Draw follow this
            /// order.
            /// </summary>
            public Vector3f[] mLocalVerts;
            private ColorF mTint;
            public Rectangle mSrcRect;

            public TrunkQuad(Rectangle srcRect)
            {
                mSrcRect = srcRect;
                mLocalVerts = new Vector3f[4];
                mTint = ColorF.White;
            }

            internal void SetSrcRect(Rectangle srcRect)
            {
                mSrcRect = srcRect;
            }
        }

        struct LimbQuad
        {
            /// <summary>
            /// mInnerPos already includes the rootPos given to the constructor, so the rootPos
            /// passed to Draw does not move limbs.
            /// </summary>
            public Vector3f mInnerPos, mOutVec, mAroundVec;
            public Rectangle mSrcRect;

            public LimbQuad(Rectangle srcRect, Vector3f innerPos, Vector3f outVec, Vector3f aroundVec)
            {
                mInnerPos = innerPos;
                mOutVec = outVec;
                mAroundVec = aroundVec;
                mSrcRect = srcRect;
            }
        }

        public float Height { get { return mHeight; } }
        public string ColorName { get { return mColorName; } }

        TextureHandle mTextureHandle;
        Vector2i mSrcPos;
        List<TrunkQuad> mTrunkQuads = new List<TrunkQuad>();
        List<LimbQuad> mLimbQuads;
        Size mFrameSize;
        int mNumQuads;
        int mNumFrames;
        float mRadius;
        float mHeight;
        float mRootDepth;
        string mColorName;
        int mGroundPrintX, mGroundPrintY, mGroundPrintVars, mGroundPrintSize;
        
        /// <summary>
        /// Scratch arrays shared by every instance and refilled for each quad in Draw.
        /// </summary>
        static Vector3f[] verts = new Vector3f[4];
        static Vector2f[] texcoords = new Vector2f[4];

        public PgTrunkData(PgTrunkInitData init, GameWorld world, float heightScale, Vector3f rootPos)
        {
            mTextureHandle = TextureLoader.Instance.Load("resources/bitmaps/" + init.mTextureName);
            mSrcPos = init.mSrcPos;
            mFrameSize = init.mFrameSize;
            mNumFrames = init.mNumFrames;
            mNumQuads = init.mNumQuads;
            mRadius = init.mRadius;
            mHeight = init.mHeight * heightScale;
            // Example: an init root depth of 0.2 with a scaled height of 10 gives a depth of 1
            // below the terrain.
            mRootDepth = 0.5f * init.mRootDepth * mHeight;
            mColorName = init.mColorName;
            mGroundPrintX = init.mGroundPrintX;
            mGroundPrintY = init.mGroundPrintY;
            mGroundPrintVars = init.mGroundPrintVars;
            mGroundPrintSize = init.mGroundPrintSize;

            // A random starting heading in [0, π) varies the quad layout between trees.
            float randRot = (float)(((MonoRandom)world.RNG).NextDouble() * Math.PI);
            float currentHeading = randRot;
            // Each quad spans both sides of the axis, so a heading and the heading plus π give the
            // same quad. Three quads step by 2π/3, two step by π/2, and one uses π.
            float dheading = (float)Math.PI / mNumQuads; // spread quads around circle
            if (mNumQuads > 2) dheading *= 2; // quads direction is perpendicular to heading, so only to 90 deg a time
            Vector3f circleDir = new Vector3f(); // outer bend
            for (int i = 0; i < mNumQuads; i++)
            {
                circleDir.Direction = currentHeading;
                circleDir *= mRadius;
                // Quad i uses frame i % mNumFrames, shifted right by one frame width per frame
                // from mSrcPos.
                int f = i % mNumFrames;
                TrunkQuad tq = new TrunkQuad(new Rectangle(mSrcPos.X + f * mFrameSize.Width, mSrcPos.Y, mFrameSize.Width, mFrameSize.Height));

                tq.mLocalVerts[0] = -circleDir;
                tq.mLocalVerts[0].Z += mHeight;
                tq.mLocalVerts[1] = circleDir;
                tq.mLocalVerts[1].Z += mHeight;
                tq.mLocalVerts[2] = tq.mLocalVerts[1];
                // The bottom corners take the terrain height at their own world XY, minus the root
                // Z and the root depth. The lower edge follows the slope and sinks below the
                // ground.
                float verty2 = world.GetTerrainHeight(tq.mLocalVerts[2].X + rootPos.X, tq.mLocalVerts[2].Y + rootPos.Y);
                tq.mLocalVerts[2].Z = verty2 - rootPos.Z - mRootDepth;
                tq.mLocalVerts[3] = tq.mLocalVerts[0];
                float verty3 = world.GetTerrainHeight(tq.mLocalVerts[3].X + rootPos.X, tq.mLocalVerts[3].Y + rootPos.Y);
                tq.mLocalVerts[3].Z = verty3 - rootPos.Z - mRootDepth;
                mTrunkQuads.Add(tq);

                currentHeading += dheading;
            }

            if (init.mLimbCount > 0)
            {
                mLimbQuads = new List<LimbQuad>();
                // Limbs are spaced 2π/count apart, starting half a step after the trunk's random
                // heading.
                float dheading2 = (float)Math.PI / init.mLimbCount * 2; // spread quads around circle
                currentHeading = randRot + dheading2 * 0.5f;
                for (int i = 0; i < init.mLimbCount; i++)
                {
                    int val = ((MonoRandom)world.RNG).Next(init.mLimbNumFrames);

                    // mLimbSrcPos is counted in frame cells: both X plus the random frame val and
                    // Y are multiplied by the frame size, unlike the trunk's pixel mSrcPos.
                    Point srcStep = new Point((init.mLimbSrcPos.X + val) * init.mLimbFrameSize.Width,init.mLimbSrcPos.Y* init.mLimbFrameSize.Height);
                    Rectangle src = new Rectangle(srcStep, init.mLimbFrameSize);
                    // outVec points opposite the heading by the limb length and is raised by a
                    // quarter of the height. innerPos sits at three quarters of the height, half
                    // an outVec out from the root.
                    Vector3f outVec = new Vector3f((double)currentHeading) * init.mLimbLength * -1 + new Vector3f(0, 0, mHeight * 0.25f);
                    Vector3f aroundVec = new Vector3f((double)(currentHeading + MathHelper.PiOver2)) * init.mLimbWidth;
                    Vector3f innerPos = rootPos + new Vector3f(0, 0, mHeight * 0.75f) + outVec * 0.5f;

                    mLimbQuads.Add(new LimbQuad(src, innerPos, outVec, aroundVec));
                    currentHeading += dheading2;
                }
            }
        }

        public void Draw(Vector3f rootPos, float trunkMaxZ, ColorF color)
        {
            for (int i = 0; i < mNumQuads; i++)
            {
                // The visible fraction of the trunk below trunkMaxZ, capped at 1. With root Z 0,
                // height 10 and a max of 5, it is 0.5. The top texcoord then lands halfway up the
                // source rect, so the texture is cut off rather than squashed.
                float frac = (trunkMaxZ - rootPos.Z) / mHeight;
                frac = Math.Min(frac, 1.0f);
                Rectangle r = mTrunkQuads[i].mSrcRect;
                // The 0.01 inset keeps texels from neighbouring frames out of the quad's edges.
                float left = r.Left + 0.01f, right = r.Right - 0.01f;

                float bottom = r.Bottom;
                float top = bottom + (r.Top - r.Bottom) * frac;
                texcoords[0].X = left; texcoords[0].Y = top;
                texcoords[1].X = right; texcoords[1].Y = top;
                texcoords[2].X = right; texcoords[2].Y = bottom;
                texcoords[3].X = left; texcoords[3].Y = bottom;

                for (int v = 0; v < 4; v++)
                {
                    verts[v] = rootPos + mTrunkQuads[i].mLocalVerts[v];
                    // Vertices above trunkMaxZ are pulled down to it, which matches the cut
                    // texcoords above.
                    verts[v].Z = Math.Min(verts[v].Z, trunkMaxZ);
                }

                Batcher.Instance.Draw(mTextureHandle, verts, texcoords, color);
            }

            // Limbs exist only when the init data had any. They are drawn at their stored
            // positions and are not clipped by trunkMaxZ.
            if (mLimbQuads != null)
            {
                for (int i = 0; i < mLimbQuads.Count; i++)
                {
                    LimbQuad lq = mLimbQuads[i];
                    SimpleBB.Draw(color, lq.mSrcRect, mTextureHandle,
                        lq.mInnerPos, 1f, lq.mOutVec, lq.mAroundVec);
                }
            }
        }

        internal void Shuffle(WwRandom rng)
        {
        }

        /// <summary>
        /// Returns the ground print source position, and passes its variant count and size out
        /// through the parameters, all taken unchanged from the init data.
        /// </summary>
        internal Vector2i GetTrunkGroundPrintData(out int splatVars, out int splatSize)
        {
            splatVars = mGroundPrintVars;
            splatSize = mGroundPrintSize;

            return new Vector2i(mGroundPrintX, mGroundPrintY);
        }
    }

}
