/*
 * Represents a world object that is drawn as a textured quad from its current animation, and
 * supplies terrain placement, cylinder collision tests and obstacle pushout for moving characters.
 * A constructor reads the draw distance from the game settings, stores position and world and
 * seeds a random wind-shuffle countdown; a derived class may then call InitCommon to apply
 * database values. Each frame UpdateGraphics advances the current animation and runs the wind
 * countdown. Draw culls by season, distance and camera direction, picks a tint, and passes through
 * the DrawBillboard overloads to DrawQuad, which fills shared static vertex arrays and hands them
 * to the batcher. Derived classes extend behaviour through the virtual Update, OnReposition,
 * ShuffleGraphics and OnSeasonChange.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Jalromex;
using Jalromex.Core;
using Jalromex.Maths;
using Jalromex.Drawing;
using Jalromex.Animationery;
using Jalromex.Debugging;

namespace Proteus.World
{
    public class WorldObject
    {
        #region Assorted Fields and Properties

        public GameWorld World
        {
            get { return mWorld; }
        }

        /// <summary>
        /// Subtracted inward from each edge of the frame's UV rectangle in DrawQuad.
        /// </summary>
        public const float UvMargin = 0.001f; // small allowed overlap to ensure borders line up in sprite layouts

        /// <summary>
        /// When empty, Draw skips the colour lookup by name and uses the world's general tint.
        /// </summary>
        private String mColorName = "";
        /// <summary>
        /// Multiplied into whatever colour Draw chooses; White leaves that colour unchanged.
        /// </summary>
        private ColorF mExtraTint = ColorF.White;

        private GameWorld mWorld;
        /// <summary>
        /// Objects farther than this from the camera are skipped by Draw.
        /// </summary>
        private float mDrawDistance;
        /// <summary>
        /// Zero until InitCommon sets a positive value; PreventEntry does nothing while this is not
        /// positive.
        /// </summary>
        private float mCollisionRadius;
        /// <summary>
        /// When positive, PreventEntry treats the object as two circles this far apart rather than
        /// one.
        /// </summary>
        private float mDoubleCircleSeparation;

        /// <summary>
        /// A Z of -1 means "no perch position"; HasPerchPos tests Z &gt;= 0, so a real position
        /// needs a non-negative Z. The same convention holds for mHiddenPosition.
        /// </summary>
        protected Vector3f mPerchPosition = new Vector3f(0, 0, -1);
        protected Vector3f mHiddenPosition = new Vector3f(0, 0, -1);

        /// <summary>
        /// Indexed by World.CurrentSeason in Draw, one entry per season; InitCommon replaces the
        /// whole array reference with the database's.
        /// </summary>
        public bool[] HideInSeasons = new bool[] { false, false, false, false };

        private long mModelHandle = 0;
        private Model mModel = null;
        protected Animation mCurrentAnimation = null;
        /// <summary>
        /// Maps a nickname to its Animation; PlayAnim looks names up here and LoadBillboard adds to
        /// it.
        /// </summary>
        protected Dictionary<string, Animation> mAnimationDictionary = new Dictionary<string, Animation>();

        /// <summary>
        /// Divisor in DrawQuad's size calculation: a factor of 2 halves the world size of every
        /// texture pixel.
        /// </summary>
        private int mBillboardResFactor = 1; // N.B. set this in the constructor, if wanted
        /// <summary>
        /// Distance from the camera over which alpha ramps up from 0 to 1; zero turns the fade off.
        /// </summary>
        private float mFadeOutNearCameraRange = 0; // N.B. set this in the constructor, if wanted
        private bool mBillboardFlip = false;
        private float mBillboardRotation = 0;
        private float mCurrentSizeScale = 1.0f;
        private float mAdditionalSizeScale = 1.0f;

        /// <summary>
        /// Eye height at a combined scale of 1. With CurrentSizeScale 2 and AdditionalSizeScale
        /// 1.5, EyeLevel gives 0.3 * 2 * 1.5 = 0.9.
        /// </summary>
        private float mBasicEyeLevel = 0.3f;

        /// <summary>
        /// Multiplies both quad dimensions in DrawQuad; 1 draws at normal size.
        /// </summary>
        private float mPulseEffect = 1;

        public float DrawDistance
        {
            get { return mDrawDistance; }
        }

        public float CollisionRadius
        {
            get { return mCollisionRadius; }
        }

        public float DoubleCircleSeparation
        {
            get { return mDoubleCircleSeparation; }
        }

        public String ColorName
        {
            get { return mColorName; }
            set { mColorName = value; }
        }

        /// <summary>
        /// Applies database values after construction. A zero or negative draw distance or
        /// collision radius keeps the current value, whereas separation, season hiding and sound
        /// cue are always copied.
        /// </summary>
        protected void InitCommon(WorldDatabaseItem initData)
        {
            if (initData.DrawDistance > 0)
            {
                mDrawDistance = initData.DrawDistance;
            }

            if (initData.CollisionRadius > 0)
            {
                mCollisionRadius = initData.CollisionRadius;
            }

            mDoubleCircleSeparation = initData.DoubleCircleSeparation;

            HideInSeasons = initData.HideInSeasons;

            SoundCue = initData.SoundCue;
        }

        public bool HasPerchPos() { return mPerchPosition.Z >= 0;  }
        public Vector3f GetPerchPosition() { return mPerchPosition; }

        public bool HasHiddenPos() { return mHiddenPosition.Z >= 0; }
        public Vector3f GetHiddenPosition() { return mHiddenPosition; }

        protected Model Model { get { return mModel; } }

        public float FadeOutNearCameraRange
        {
            get { return mFadeOutNearCameraRange; }
            set { mFadeOutNearCameraRange = value; }
        }

        public int BillboardResFactor
        {
            get { return mBillboardResFactor; }
            set { mBillboardResFactor = value; }
        }

        public bool BillboardFlip
        {
            get { return mBillboardFlip; }
            set { mBillboardFlip = value; }
        }

        public float BillboardRotation
        {
            get { return mBillboardRotation; }
            set { mBillboardRotation = value; }
        }

        public float CurrentSizeScale 
        { 
            get { return mCurrentSizeScale; } 
            protected set { mCurrentSizeScale = value; } 
        }

        public float AdditionalSizeScale 
        { 
            get { return mAdditionalSizeScale; } 
            set { mAdditionalSizeScale = value; } 
        }

        public float EyeLevel
        {
            get { return mBasicEyeLevel * mCurrentSizeScale * AdditionalSizeScale; }
        }

        public float PulseEffect
        {
            // Write-only; a Building ignores the value, so its quad keeps its current pulse scale.
            set 
            {
                // not Buildings
                if (this is Building)
                {
                    return;
                }
                
                mPulseEffect = value;
            }
        }
        #endregion

        #region Position and Facing

        public Vector3f Position
        {
            get { return mPosition; }
            set { mPosition = value; }
        }

        /// <summary>
        /// Unlike the Vector3f overload, this adjusts the components in place and does not call
        /// OnReposition.
        /// </summary>
        public void ChangePosition(float dx, float dy, float dz)
        {
            mPosition.X += dx;
            mPosition.Y += dy;
            mPosition.Z += dz;
        }

        internal void ChangePosition(Vector3f offset)
        {
            // Moves by the offset, then notifies derived classes through OnReposition.
            mPosition = mPosition + offset;

            OnReposition();
        }

        /// <summary>
        /// Hook called only by ChangePosition(Vector3f).
        /// </summary>
        protected virtual void OnReposition()
        {
            // by default, do nothing
        }

        public Vector3f Movement
        {
            get { return mMovement; }
            set { mMovement = value; }
        }

        public Vector3f Push
        {
            get { return mPush; }
            set { mPush = value; }
        }

        public int OwningTownId
        {
            get { return mOwningTownId; }
            private set { mOwningTownId = value; }
        }
        
        private Vector3f mPosition;
        private float mFacingAngle;
        private bool mIgnoreLighting;
        private float mHeadTiltAngle;
        private BillboardZMode mBBZMode;
        private bool mKillMe;

        /// <summary>
        /// [0,360), angle radiates around in XY plane, 0 is East
        /// </summary>
        public virtual float FacingAngle
        {
            get
            {
                return mFacingAngle;
            }

            set
            {
                // Wraps by at most one turn: -30 becomes 330 and 400 becomes 40, but 800 becomes
                // 440, and exactly 360 is kept as 360.
                mFacingAngle = value;
                if (mFacingAngle < 0) { mFacingAngle += 360; }
                if (mFacingAngle > 360) { mFacingAngle -= 360; }
            }
        }

        /// <summary>
        /// If true, object is always shown at the brightness level of the tint color
        /// If false, object is given a brightness level based on a variety of factors
        /// and then multipied by the tint colour
        /// </summary>
        public bool IgnoreLighting
        {
            get
            {
                return mIgnoreLighting;
            }

            set
            {
                mIgnoreLighting = value;
            }
        }

        /// <summary>
        /// Tilts head, where appropriate.
        /// </summary>
        public float HeadTiltAngle
        {
            get
            {
                return mHeadTiltAngle;
            }

            set
            {
                mHeadTiltAngle = value;
                // Clamps to the static limits, currently -1.5 to 1.57, which are shared by all
                // instances.
                Utils.Clamp(ref mHeadTiltAngle, mMinHeadAngle, mMaxHeadAngle);
            }
        }

        /// <summary>
        /// Affects how Z-axis is handled when drawing in Billboard form
        /// </summary>
        public BillboardZMode BBZMode
        {
            get
            {
                return mBBZMode;
            }

            set
            {
                mBBZMode = value;
            }
        }

        /// <summary>
        /// If set, the object is wrapped up at the end of the frame
        /// </summary>
        public bool ToBeKilled
        {
            // Set only by KillMe; nothing in this class clears it again.
            get
            {
                return mKillMe;
            }
        }
        #endregion

        #region Drawing and Shuffling Graphics

        /// <summary>
        /// Scratch buffers shared by every instance and overwritten on each DrawQuad call, so their
        /// contents are only meaningful during that call.
        /// </summary>
        protected static Vector3f[] verts = new Vector3f[4];
        protected static Vector2f[] texcoords = new Vector2f[4];
        protected static ColorF[] colors = new ColorF[4];

        /// <summary>
        /// Bounds for the HeadTiltAngle clamp; 1.57 is roughly half of pi.
        /// </summary>
        protected static float mMaxHeadAngle = 1.57f;
        protected static float mMinHeadAngle = -1.5f;

        public virtual void Draw()
        {
            // may be hidden for the season
            if (HideInSeasons[World.CurrentSeason])
            {
                return;
            }
            
            // optimization: - no point drawing if not within camera viewing
            Vector3f camDir = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
            Vector3f deltaFromCam = (World.TxRenderer.Camera.Position - Position);

            float toCameraDist = deltaFromCam.Length;
            if (toCameraDist > DrawDistance)
            {
                return;
            }

            // optimization - not required if Sprite is behind the camera
            if (deltaFromCam.DotProduct(camDir) > 0 && toCameraDist > 2)
            {
                return;
            }
             
            // An object without a current animation draws nothing here.
            if (mCurrentAnimation != null)
            {
                ColorF color;
                
                // Priority order: IgnoreLighting gives white, then a named colour from the colour
                // table, then the world's general tint; the extra tint is applied in every case.
                if (IgnoreLighting)
                {
                    color = ColorF.White;
                }
                else if (mColorName.Length > 0)
                {
                    color = World.ClutManager.GetColor(mColorName);
                }
                else
                {
                    color = World.CurrentGeneralTintColor;
                }

                color = color * mExtraTint;

                this.DrawBillboard(Position, color, mCurrentAnimation, BBZMode, BillboardFlip, camDir, toCameraDist);
            }
        }

        public void DrawBillboard(Animation currentAnimation,
            bool drawBBVertical, Vector3f camDir, float toCameraDist)
        {
            // Draws at the object's Position in opaque white. The bool overload below maps true to
            // Vertical and false to CamUp, and takes the flip from BillboardFlip.
            ColorF whiteColor = new ColorF(1, 1, 1, 1);
            DrawBillboard(Position, whiteColor, currentAnimation, drawBBVertical, camDir, toCameraDist);
        }

        public void DrawBillboard(Vector3f pos, ColorF color, Animation currentAnimation, bool drawBBVertical, Vector3f camDir, float toCameraDist)
        {
            DrawBillboard(pos, color, currentAnimation, drawBBVertical ? BillboardZMode.Vertical : BillboardZMode.CamUp, BillboardFlip, camDir, toCameraDist);
        }

        public void DrawBillboard(Vector3f pos, ColorF color, Animation currentAnimation, 
            BillboardZMode bbZMode, bool flipHorizontal,
            Vector3f camDir, float toCameraDist)
        {
            // cross product between camera direction vector and vertical axis
            // will tell us billboard X/depth axis, which we'll use to envelop a Z-vertical
            Vector3f xwise = camDir.CrossProduct(Vector3f.UnitZ);
            // xwise is horizontal and perpendicular to the view direction, so the quad's width
            // always faces across the screen.
            xwise.Normalize();

            Vector3f ywise;
            switch (bbZMode)
            {
                case BillboardZMode.Vertical:
                    ywise = Vector3f.UnitZ;
                    break;
                // CamUp makes the quad's up axis perpendicular to both the view direction and
                // xwise, so the quad tilts with the camera's pitch.
                case BillboardZMode.CamUp:
                    camDir.Normalize();
                    ywise = xwise.CrossProduct(camDir);
                    break;
                case BillboardZMode.TerrainNormal:
                    MapTile tile = World.GetTile(pos);
                    // Off the map, where GetTile returns null, this falls back to straight up.
                    ywise = (tile != null) ? tile.Normal : Vector3f.UnitZ;
                    break;
                default:
                    ywise = Vector3f.UnitZ;
                    break;
            }

            if (flipHorizontal)
            {
                // Reversing the width axis mirrors the texture left to right.
                xwise *= -1;
            }

            // possibility of object fading in near the camera
            // e.g. to prevent excessive obstruction of view
            if (FadeOutNearCameraRange > 0)
            {
                // Maps a distance of 0..range onto alpha 0..1: with a range of 4, an object 1 unit
                // away gets alpha 0.25. This replaces the incoming alpha instead of multiplying
                // it.
                float fade = Utils.Lerp(toCameraDist,
                    0, FadeOutNearCameraRange,
                    0, 1,
                    true);

                color.A = fade;
            }

            // A Mass effect from the giant sprites spell?
            if (World.DivineAdministrator.Active)
            {
                xwise *= World.DivineAdministrator.GetEffect(DivEff.GiantSprites);
                ywise *= World.DivineAdministrator.GetEffect(DivEff.GiantSprites);
            }
            // Vignettes?
            else
            {
                float vigScale = World.VignetteManager.SpriteScale;

                xwise *= vigScale;
                ywise *= vigScale;
            }

            // The scaled lengths of xwise and ywise carry every size multiplier into DrawQuad.
            DrawQuad(pos, xwise, ywise, color, currentAnimation);
        }

        protected void DrawQuad(Vector3f pos,
            Vector3f right, Vector3f up, ColorF color,
            Animation currentAnimation)
        {
            Rectangle texRectPixels, texRectUV;
            // Fills the pixel and UV rectangles of the animation's current frame.
            currentAnimation.DrawPrepare(0, 0, currentAnimation.CurrentFrame, 1.0f, false, out texRectPixels, out texRectUV);

            // Converts frame pixels to world units: a frame twice PixelsPerTile wide at res factor
            // 1 yields a quad 2 units wide, and at res factor 2 a quad 1 unit wide.
            float xBillScale = (float)texRectPixels.Width / (float)GameWorld.PixelsPerTile / BillboardResFactor;
            float yBillScale = (float)texRectPixels.Height / (float)GameWorld.PixelsPerTile / BillboardResFactor;

            xBillScale *= mPulseEffect;
            yBillScale *= mPulseEffect;

            float left = texRectUV.Left + UvMargin;
            float right_ = texRectUV.Right - UvMargin;
            float top = texRectUV.Top + UvMargin;
            float bottom = texRectUV.Bottom - UvMargin;

            // pos is the bottom centre. Vertices 0 and 1 are the top corners, at half the width
            // either side and a full height up; 2 and 3 drop back down to the base, giving the
            // order top-left, top-right, bottom-right, bottom-left that the texcoords below
            // follow.
            verts[0] = pos - right*(xBillScale/2);
            verts[1] = pos + right*(xBillScale/2);
            verts[0] += up * yBillScale;
            verts[1] += up * yBillScale;
            verts[2] = verts[1];
            verts[2] -= up * yBillScale;
            verts[3] = verts[0];
            verts[3] -= up * yBillScale;

            texcoords[0].X = left;
            texcoords[0].Y = top;
            texcoords[1].X = right_;
            texcoords[1].Y = top;
            texcoords[2].X = right_;
            texcoords[2].Y = bottom;
            texcoords[3].X = left;
            texcoords[3].Y = bottom;

            colors[0] = color;
            colors[1] = color;
            colors[2] = color;
            colors[3] = color;

            // Submits the quad keyed by the texture's crc.
            Batcher.Instance.Draw(currentAnimation.TextureHandle.crc, verts, texcoords, colors);
        }
        #endregion

        #region Animation Management

        public bool PlayAnim(String animName)
        {
            // The one-argument form always restarts the animation, even if it is already playing.
            return PlayAnim(animName, true);
        }

        public bool PlayAnim(String nickname, bool forceRestart)
        {
            Animation anim;
            // An unknown nickname or a null entry returns false and leaves the current animation
            // as it was.
            if (mAnimationDictionary.TryGetValue(nickname, out anim) && anim != null)
            {
                PlayAnim(forceRestart, anim);
                return true;
            }

            return false;
        }

        protected void PlayAnim(bool forceRestart, Animation anim)
        {
            // Without forceRestart, requesting the animation already playing lets it continue
            // rather than rewinding it.
            if (mCurrentAnimation != anim || forceRestart)
            {
                mCurrentAnimation = anim;
                mCurrentAnimation.Reset();
                mCurrentAnimation.Playback = Animation.PlaybackType.Forwards;
            }
        }

        public Animation CurrentAnimation {
            get { return mCurrentAnimation; }
        }
        #endregion

        #region Assistance for specific subclasses

        public void SetPosOnTerrain(Vector2f pos, float h)
        {
            SetPosOnTerrain(pos.X, pos.Y, h);
        }

        public void SetPosOnTerrain(Vector2f pos)
        {
            SetPosOnTerrain(pos.X, pos.Y, 0);
        }

        public void SetPosOnTerrain(float x, float y)
        {
            SetPosOnTerrain(x, y, 0);
        }

        public void SetPosOnTerrain(float x, float y, float height)
        {
            // height is an offset above the terrain surface at (x, y), not an absolute Z.
            float terrainHeight = World.GetTerrainHeight(x, y);
            mPosition = new Vector3f(x, y, terrainHeight + height);
        }

        private String mTypeName;
        private Vector3f mMovement = new Vector3f(0,0,0);
		private Vector3f mPush = new Vector3f(0, 0, 0);
        protected void LoadBillboard(AnimInitData aid)
        {
            // Registers the animation as "idle" and makes it current; Dictionary.Add throws if
            // "idle" is already present.
            LoadBillboard(aid, "idle");
            mCurrentAnimation = mAnimationDictionary["idle"];
        }

        protected void LoadBillboard(AnimInitData aid, String animName)
        {
            Animation anim = Animation.FromInitData(aid);
            mAnimationDictionary.Add(animName, anim);
        }

        protected void LoadModel(String filename) 
        {
            // Keeps both the handle returned by the loader and the model it outputs.
            mModelHandle = World.ModelLoader.LoadModel(filename, out mModel);
        }
        #endregion
        
        public WorldObject(String typename, Vector3f pos, GameWorld world)
        {
			// Default draw distance from the settings; InitCommon can replace it with a positive
			// database value.
			mDrawDistance = Game.ProteusGame.ProteusInstance.Settings.GetDrawDist();
			
			mTypeName = typename;
            mPosition = pos;
            mWorld = world;

            // InitShuffle reads World.RNG, so it has to run after mWorld is assigned.
            InitShuffle();
        }

        public WorldObject(AnimInitData aid, Vector3f pos, GameWorld world)
        {
			mDrawDistance = Game.ProteusGame.ProteusInstance.Settings.GetDrawDist();

            // This constructor does not set mTypeName, so TypeName stays null for objects built
            // this way.
            LoadBillboard(aid);
            mPosition = pos;
            mWorld = world;

            InitShuffle();
        }
		
		private int mOwningTownId = -1;
        private float mAnimSpeedScale = 1.0f;
        private float mHeight = 1.2f;
        private float mRadius = 0.25f;
        private string mSoundCue;

        internal virtual void Update(float time)
        {
        }
        
        public float AnimSpeedScale
        {
        	get{ return mAnimSpeedScale; }
        	set{ mAnimSpeedScale = value; }
        }
        
        public float Height
        {
        	get {return mHeight;}
        }
        
        public float Radius
        {
        	get {return mRadius;}
        }
        
        public bool TempVisFlag = true;

        #region Basic update
		
        internal virtual void UpdateGraphics(float time)
        {
            if (mCurrentAnimation != null)
            {
                // Converts seconds to whole milliseconds, scaled: 0.016 s at speed 1 gives 16, at
                // speed 0.5 gives 8; 0.0159 s truncates to 15.
                mCurrentAnimation.Update((int)(time * 1000.0f * AnimSpeedScale));
            }

            // The wind countdown runs even when there is no current animation.
            CheckShuffleGraphics(time);
        }
        #endregion

        #region Debugging

        public void DebugPrintAnim(int line)
        {
            // Only animations using this one texture file are printed, showing the current frame's
            // Y, one row every 14 pixels from y = 120.
            if (mCurrentAnimation != null
                && mCurrentAnimation.TextureHandle.filename == @"Resources/bitmaps/flycritter.png")
            {
                DebugText.DrawString("" + this.mCurrentAnimation.GetCurrentFrame().frame.Y, new Vector2i(12, 120 + line * 14), Color.Wheat);
            }
        }
        #endregion

        protected void KillMe() { mKillMe = true; }

        #region Misc. Adapter Functions
        public bool IsUnderGroundCheap()
        {
            return World.IsUnderGroundCheap(this.Position);
        }

        /// <summary>
        /// Returns true if there is something between us and the sky, as a tree
        /// canopy above us.
        /// </summary>
        public bool IsUnderTree()
        {
            MapTile under = World.GetTile(Position);
            if (under == null)
            {
                return false;
            }

            // Adds the object's own tile so it is checked together with its neighbours.
            List<MapTile> neighbours = under.GetNeighbours(true);
            neighbours.Add(under);
            for (int i = 0; i < neighbours.Count; i++)
            {
                WorldObject o = neighbours[i].MajorObject;
                if (o != null)
                {
                    // Matches the exact runtime type name, so a subclass of Tree, whose name
                    // differs, is not considered.
                    Tree t = (o.GetType().Name == "Tree" ? (Tree)o : null);
                    if (t != null && t.ProvidesShelter)
                    {
                        // This object's position must lie inside the canopy cylinder of radius
                        // CanopyRadius and height CanopyShelterHeight.
                        if (this.CollidingWithCylinder(t.Position, t.CanopyRadius, t.CanopyShelterHeight))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        #endregion

        #region Collision detection, Pushout

		internal bool CollidingWith(WorldObject worldObject){
			// Tests this object's position against a fixed cylinder of radius 0.25 and height 0.5
			// standing at the other object's position.
			return CollidingWithCylinder(worldObject.Position, 0.25f, 0.5f);
		}
		
        /// <summary>
        /// A point test: this object's position has to be strictly above the cylinder's base, less
        /// than height above it, and closer than radius horizontally. Base at z 0, height 0.5,
        /// radius 0.25: a point at z 0.3 and 0.2 away collides, while one at z 0 or 0.25 away does
        /// not.
        /// </summary>
        internal bool CollidingWithCylinder(Vector3f pos, float radius, float height)
        {
            Vector3f me = this.Position;

            float a_z = me.Z;
            float b_z = pos.Z;
            if (a_z <= b_z)
            {
                return false;
            }

            float diff_z = a_z - b_z;
            float dz = height - diff_z;
            if (dz <= 0)
            {
                return false;
            }

            Vector3f diff = this.Position - pos;
            diff.Z = 0;
            float lsquared = diff.LengthSquared;
            bool h_colliding = lsquared < (radius * radius);
            if (h_colliding)
            {
                return true;
            }

            return false;
        }

        #endregion

        #region Seasons
        internal void SetPossibleSeasonTrigger()
        {
            World.SeasonTransitionGate.AddPossibleHostObject(this);
        }

        internal void SetSeasonTriggerClue()
        {
            World.SeasonTransitionGate.AddClueObject(this);
        }
        #endregion

        internal void SetOwningTown(int p)
        {
            this.OwningTownId = p;
        }

        #region Graphics shuffling

        private float mTimeUntilGraphicsShuffle = 0;

        private void InitShuffle()
        {
            // A random starting value staggers the countdowns of different instances.
            mTimeUntilGraphicsShuffle = World.RNG.RandomFloat();
        }

        public void CheckShuffleGraphics(float time)
        {
            float BLOW_SPEED_MULTIPLIER = 6;

            // Uses the stronger of the world wind and the divine wind effect; with neither, the
            // countdown is frozen.
            float m = Math.Max(World.WindBlowEffectScalar,
                World.DivineAdministrator.GetEffect(DivEff.Wind));

            if (m <= 0)
            {
                return;
            }

            // With m = 1, each second removes 6, so a reload of 0.8 to 1.2 gives a shuffle about
            // every 0.13 to 0.2 seconds. Only one reload is added per call, so a large time step
            // can leave the timer negative and trigger another shuffle on the next call.
            mTimeUntilGraphicsShuffle -= time * BLOW_SPEED_MULTIPLIER * m;
            if (mTimeUntilGraphicsShuffle < 0)
            {
                ShuffleGraphics();
                mTimeUntilGraphicsShuffle += World.RNG.RandomInRange(0.8f, 1.2f);
            }
        }
        #endregion

        #region Obstacles for the Person class

        /// <summary>
        /// Reform newPos, so as not to enter this object's DoubleCircle region
        /// </summary>
        /// <returns>True if newPos changed</returns>
        public bool PreventEntry(Vector3f oldPos, ref Vector3f newPos)
        {
            // With a positive separation, the two circle centres lie half the separation either
            // side of Position along the facing direction. The second circle tests the newPos
            // already adjusted by the first.
            bool changed = false;

            float rad = this.CollisionRadius;
            if (rad > 0)
            {
                float sep = this.DoubleCircleSeparation;
                if (sep > 0)
                {
                    Vector3f facingUnit = new Vector3f(Utils.DegToRad(this.FacingAngle));
                    changed |=
                        PreventEntryToCircle(oldPos, ref newPos,
                        this.Position + facingUnit * (-0.5f * sep),
                        rad);
                    changed |=
                        PreventEntryToCircle(oldPos, ref newPos,
                        this.Position + facingUnit * (0.5f * sep),
                        rad);
                }
                else
                {
                    changed |=
                        PreventEntryToCircle(oldPos, ref newPos,
                        this.Position, rad);
                }
            }

            return changed;
        }

        public static bool PreventEntryToCircle(Vector3f oldPos,
            ref Vector3f newPos, Vector3f obstaclePos, float obstacleRad)
        {
            // Pushes newPos radially out to the circle's edge in the XY plane. Obstacle at the
            // origin, radius 1, newPos (0.5, 0): the result is (1, 0). A newPos exactly on the
            // centre gives zero length and is left where it is.
            bool changed = false;
            Vector3f diff = newPos - obstaclePos;
            diff.Z = 0;

            float diffLen2 = diff.LengthSquared;
            if (diffLen2 > 0)
            {
                if (diffLen2 < (obstacleRad * obstacleRad))
                {
                    // Rescales the horizontal offset so the point lands on the circle's rim.
                    diff.Length = obstacleRad;
                    changed = true;
                }
            }

            // Rebuilds newPos in every case, so its Z always becomes oldPos.Z even when nothing
            // was pushed; oldPos contributes nothing else.
            newPos = obstaclePos + diff;
            newPos.Z = oldPos.Z;            
            return changed;
        }
        #endregion

        /// <summary>
        /// Called by CheckShuffleGraphics each time the wind countdown expires.
        /// </summary>
        public virtual void ShuffleGraphics()
        {
            // by default, do nothing,
            // but allow derived classes to change graphics
        }

        public virtual void OnSeasonChange()
        {
        }

        public String TypeName
        {
            get
            {
                return mTypeName;
            }
        }

        public String SoundCue
        {
            get { return mSoundCue; }
            set { mSoundCue = value; }
        }

        /// <summary>
        /// Chooses the up axis of the quad in DrawBillboard; any other value is treated like
        /// Vertical.
        /// </summary>
        public enum BillboardZMode
        {
            Vertical,
            CamUp,
            TerrainNormal
        }
    }
}
