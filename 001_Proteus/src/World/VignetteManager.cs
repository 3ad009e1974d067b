/*
 * Runs the autumn night "vignettes": timed colour, audio and particle moods tied to places in the
 * world. At construction it builds a per-tile lookup. Each tile gets the vignette of the nearest
 * interesting object whose region type maps to one, if that object lies inside that vignette's
 * outer range. Each Update, in autumn only, it derives night, aurora and full-vignette time from
 * the hour, then rebuilds per-type activation targets from probes around the player. It then
 * resets the shared world effect fields and picks one presentation: spirit-guide trail, popped
 * vignette, roaming bubble, or ambient enchantment with bubble spawning. Effects are applied
 * through palette targets, audio cues and per-type callbacks, which rely on that reset having
 * happened earlier in the same Update.
 */
using System;
using System.Collections.Generic;
using System.Timers;
using Jalromex.AI;
using Jalromex.Core;
using Jalromex.Debugging;
using Jalromex.Maths;
using Proteus.Game;

using SdlDotNet.Input;
namespace Proteus.World
{
    public class VignetteManager
    {
        #region Constants
        
        const int NumEnchantedVariations = 2;
        /// <summary>
        /// Rate passed to each VigInfo.Update, which steps its activation level towards the target
        /// the probes accumulated this frame.
        /// </summary>
        const float InterpSpeed = 0.15f;
        const float CoreInterpSpeed = 0.33f;

        const float TimeUntilVignettes = 5f; 
        #endregion

        GameWorld mWorld;
        public GameWorld World { get { return mWorld; } }

        #region decision making state

        /// <summary>
        /// Undecided becomes PostAurora once the aurora is fully in, or AnyVignette once any
        /// vignette pops. Update sets it back to Undecided only in the afternoon, so each night
        /// starts undecided.
        /// </summary>
        enum DecisionState{ Undecided, AnyVignette, PostAurora}
        DecisionState mDecisionState = DecisionState.Undecided;

        #endregion

        #region outside event data
        /// <summary>
        /// FoxCanAppear is set by SE_GiantTree when the core is fully active. ClearSpecialEffects
        /// sets both flags back to false at the start of every active frame, so readers see only
        /// this frame's state.
        /// </summary>
        public bool FoxCanAppear = false;
        public bool GuideCanAppear = false;

        /// <summary>
        /// Zeroed each frame by ClearSpecialEffects; SE_SpiritCircle raises it to the region
        /// activation and later ramps it from 1 to 5.
        /// </summary>
        float mVignetteStarPulse = 0;
        public float VignetteStarPulse { get { return mVignetteStarPulse; } }
        #endregion

         #region Cosntruction

        /// <summary>
        /// Player-relative sample points, evenly spaced in angle, read by TestProbes to turn the
        /// tile lookup into a fractional activation per vignette type.
        /// </summary>
        Vector2f[] mProbeOffsets;
        /// <summary>
        /// Holds every vignette's configuration and runtime state; the map, probes, palettes and
        /// callbacks all look up entries by VigType.
        /// </summary>
        Dictionary<VigType, VigInfo> mInfoTable;

        /// <summary>
        /// Holds only the PopAnywhere types, with their configured weights (Icy 1.0, BusyPlants
        /// 0.5, GeneralEnchantment2 1.0); spun when a bubble is spawned.
        /// </summary>
        Jalromex.AI.RouletteWheel<VigType> mPopAnywhereRW;

        /// <summary>
        /// Indexed [x, y] by tile coordinates over WorldSize by WorldSize; filled once at
        /// construction, and for the player's tile when the V cheat key is pressed.
        /// </summary>
        VigMapCell[,] mVignetteMap;

        public static bool TestHack = false;


        /// <summary>
        /// The order of the Init calls matters: InitMap reads each type's OuterRange from
        /// mInfoTable, so InitInfo must run first. The world's interesting objects must already
        /// exist, because the map is built from them here.
        /// </summary>
        public VignetteManager(GameWorld world)
        {
            mWorld = world;
            InitInfo();
            InitMap();
            // Seven probes on a circle of radius 1 around the player, so each probe contributes
            // 1/7 of an activation.
            InitProbes(7, 1.0f);
            // Drives GetSpriteScalePulse; it is advanced once per active Update.
            mSpritePulseOscillator = new Oscillator(1f, 8f, 0f);
        }

        /// <summary>
        /// Builds each VigInfo with fluent With* calls. Each entry gets its class (Pop for location
        /// vignettes, PopAnywhere for bubble candidates, Ambient for the rest), its inner and outer
        /// audio cues, its special-effect callback, its palettes and its distance ranges.
        /// </summary>
        void InitInfo()
        {
            mInfoTable = new Dictionary<VigType, VigInfo>();

            // Four-argument constructor: the first cue is the inner cue, played at core
            // activation; the second is the outer cue, played at region level. WithRanges sets
            // inner ranges 2 and 3 and an outer range of 4 tiles, which limits how far from a
            // tower object the map marks tiles.
            mInfoTable.Add(VigType.Towers, 
                    (new VigInfo(
                            VigClass.Pop,
                            "tower-in",
                            "tower-out",
                            SE_LoomingTowers)
                    ).WithPaletteRep("vigStarsB", 1.0f)
                    .WithRanges(2, 3, 4)
                    );

            // Only entry with an intro cue, which DoSingleVignetteEffects plays until the core
            // first becomes fully active.
            mInfoTable.Add(VigType.GraveyardFairies,
                    (new VigInfo(
                     VigClass.Pop,
                     "fairies-in",
                     "fairies-out",
                     SE_GraveyardFairies
                     )
                     ).WithPaletteAdd("vigBrightFlowersAdd", 0.8f)
                     .WithIntroLoop("fairies-intro")
                     .WithRanges(1.5f, 2f, 2)
                     );

            mInfoTable.Add(VigType.House, 
                    (new VigInfo(
                            VigClass.Pop,
                            "house-in",
                            "house-out",
                            SE_TimeFreeze)
                     ).WithPaletteAdd("vigSaturationAdd", 0.5f)
                     .WithPaletteRep("vigMagic1", 1f)
                     .WithRanges(3,4,5)
                    );

            mInfoTable.Add(VigType.GiantTree,         
                    (new VigInfo(
                    VigClass.Pop,
                    "fox-in",
                    "fox-out",
                    SE_GiantTree)
                    ).WithPaletteRep("vigTree", 1.0f)
                    .WithRanges(5, 6, 7)
                    );

            mInfoTable.Add(VigType.SpiritCircle,   
                    new VigInfo(
                    VigClass.Pop,
                    "autumn-pulse-in",
                    "autumn-pulse-out",
                    SE_SpiritCircle)
                    .WithPaletteRep("vigStars", 1.0f)
                    .WithRanges(1,1.5f,4)
                    );

            // Null inner cue means DoCoreEffects never locks this type in and plays no core audio;
            // the bubble is heard through its outer cue and BubbleEffects.
            mInfoTable.Add(VigType.Bubble,         
                    new VigInfo(
                    VigClass.Ambient,
                    null,
                    "bubble-out",
                    SE_BubbleChase)
                    .WithPaletteRep("vigMagic3", 0.25f)
                    .WithPaletteAdd("vigBrightFlowersAdd", 0.2f)
                    );
            // Has no cues, only a palette and the trail callback; used only while the spirit guide
            // is guiding.
            mInfoTable.Add(VigType.SpiritChase,
                    new VigInfo(
                    VigClass.Ambient,
                    null,
                    null,
                    SE_SpiritChaseEffects)
                    .WithPaletteRep("vigWeirdAutumnNeg", 0.7f));

            #region general enchantments
            // Three-argument constructor: the string is the outer cue, the inner cue stays null
            // and no special-effect callback is given. Chosen by GetCurrentGeneralEnchantmentType
            // once a vignette has popped this night.
            mInfoTable.Add(VigType.GeneralEnchantment1,
                    (new VigInfo(
                    VigClass.Ambient,
                    "magic night",
                    null)
                    ).WithGeneral()
                     .WithPaletteRep("vigMagic1", 0.5f)
                    );

            // Ambient mood for the part of the night before any decision; it has no palette, so
            // only its outer cue plays.
            mInfoTable.Add(VigType.PreVignettes,
                (new VigInfo(
                VigClass.Ambient,
                   "magic night",
                   null)
                ).WithGeneral()
                );

            // Ambient mood used after the aurora has fully come in; outer cue only.
            mInfoTable.Add(VigType.PostAurora,
                (new VigInfo(
                VigClass.Ambient,
                "postaurora-out",
                   null)
                ).WithGeneral()
                );




            // Not placed on the map; DoAmbientEffects drives it by aurora factor and sets
            // mCoreActivation so SE_Aurora can scale the sky brightness.
            mInfoTable.Add(VigType.Aurora,
                (new VigInfo(
                VigClass.Ambient,
                null,
                null,
                SE_Aurora)
                ).WithPaletteAdd("vigPinklightAdd", 0.8f)
                 .WithRanges(2, 3, 4)
                );

            // PopAnywhere with weight 1.0, so it can be picked when a bubble spawns and then
            // popped when the player catches it.
            mInfoTable.Add(VigType.Icy,
                (new VigInfo(
                VigClass.PopAnywhere,
                "icy-in",
                "icy-out",
                SE_Icy)
                ).WithPaletteRep("vigIcy", 0.9f)
                 .WithRanges(3, 4.5f, 5f)
                 .WithWeight(1.0f)
                );

            // WithAllCore makes GetInnerActivation return the plain activation level. WithOuterSE
            // adds a callback run with the region level on every effect frame, separate from the
            // core callback.
            mInfoTable.Add(VigType.BusyPlants,
                (new VigInfo(VigClass.PopAnywhere,
                "rain-in",
                "rain-out",
                SE_BusyPlants)
                )
                    .WithAllCore()
                    .WithOuterSE(SE_BusyPlantsOuter)
                .WithPaletteRep("vigMagic3", 0.5f)
                 .WithWeight(0.5f)
                );
            #endregion

            #region event arbitrators
            // Also PopAnywhere, so it can be a bubble's vignette, although it carries no
            // special-effect callback.
            mInfoTable.Add(VigType.GeneralEnchantment2,
                (new VigInfo(
                VigClass.PopAnywhere,
                   "magic night2",
                   null)
                ).WithGeneral()
                .WithPaletteRep("vigMagic2", 0.5f)
                 .WithWeight(1.0f)
                );
                #endregion

            #region pop anywhere rouletted
            // setup roulette wheel for pop anywhere
            mPopAnywhereRW = new RouletteWheel<VigType>(mWorld.RNG);
            // Adds only PopAnywhere entries; weights are read once here, so later WithWeight calls
            // would not reach the wheel.
            foreach (KeyValuePair<VigType, VigInfo> vigPair in mInfoTable)
                if (vigPair.Value.Class == VigClass.PopAnywhere)
                mPopAnywhereRW.AddSlice(vigPair.Key, vigPair.Value.Weight);
            #endregion
        }


        /// <summary>
        /// Registers each type's palettes with the replacement-palette effect, keyed by the type
        /// name; strength 0 means no palette of that kind. DoSingleVignetteEffects uses the same
        /// key and the same strength &gt; 0 test when it sets targets, so it only targets palettes
        /// registered here. Runs on the first active Update and again via ReattachColourEffects.
        /// </summary>
        private void InitColourEffectData()
        {
            foreach (KeyValuePair<VigType, VigInfo> vigPair in mInfoTable)
            {
                VigInfo vi = vigPair.Value;
                if (vi.PaletteStrengthRep > 0)
                {
                    mWorld.ClutManager.ReplacementPalette.InitPalette(vigPair.Key.ToString(), vi.PaletteNameRep, ClutEffect_ReplacementPalette.PalType.Replace);
                }
                if (vi.PaletteStrengthAdd > 0)
                    mWorld.ClutManager.ReplacementPalette.InitPalette(vigPair.Key.ToString(), vi.PaletteNameAdd, ClutEffect_ReplacementPalette.PalType.Add);
            }

        }

        /// <summary>
        /// Cost is tiles × interesting objects, because every cell scans all objects.
        /// </summary>
        void InitMap()
        {
            float outerRange = mInfoTable[VigType.Towers].OuterRange;
            mVignetteMap = new VigMapCell[World.WorldSize, World.WorldSize];
            
            for (int x = 0; x < World.WorldSize; x++)
                for (int y = 0; y < World.WorldSize; y++)
                    InitMapCell(x, y);
        }

        /// <summary>
        /// Samples at the tile centre. Also used by the V cheat key to rebuild one cell under the
        /// player.
        /// </summary>
        private void InitMapCell(int x, int y)
        {
            MapTile tile = World.GetTile(x, y);
            Vector2f centrePos = tile.GetCentrePosXY();

            mVignetteMap[x, y] = GetVigFromNearestObject(centrePos);
            
        }

        /// <summary>
        /// Returns the vignette of the closest object that lies within its own type's outer range.
        /// A farther object with a larger range can win over a nearer one whose range is too short.
        /// Example: a tower object 5 away has 25 ≥ 4², so it is rejected even if it is the nearest
        /// object; a graveyard object 1.8 away has 3.24 &lt; 2², so it is accepted. The start value
        /// 1000000 caps the search at a distance of 1000. On an exact tie the object seen first is
        /// kept.
        /// </summary>
        private VigMapCell GetVigFromNearestObject(Vector2f testPos)
        {
            VigType closestType = VigType.None;
            float closestDistSq = 1000000;
            WorldObject nearestObj = null;

            foreach (List<WorldObject> bucket in World.InterestingObjectManager.Objects.Values)
            {
                for (int i = 0; i < bucket.Count; i++)
                {

                    WorldObject obj = bucket[i];
                    // The type comes from the region the object stands in, not from the object
                    // itself.
                    VigType type = GetVignetteAtPos(obj.Position.XY);
                    if (type != VigType.None)
                    {
                        float vigRange = mInfoTable[type].OuterRange;
                        Vector2f delta = obj.Position.XY - testPos;
                        float distSq = delta.LengthSquared;
                        if (distSq < closestDistSq && distSq < vigRange * vigRange)
                        {
                            closestType = type;
                            closestDistSq = distSq;
                            nearestObj = obj;
                        }
                    }

                }
            }

            // No match gives dist 999, the same "far away" value GetVignetteAtPosFromMap returns
            // when it has no tile.
            if (closestType == VigType.None)
                return new VigMapCell(VigType.None, null, 999f);
            else
                return new VigMapCell(closestType, nearestObj, (float)Math.Sqrt(closestDistSq));
        }

        #endregion

        #region Inner state management

        /// <summary>
        /// Ramps towards 1 while a bubble lives; it is the level passed to the Bubble effects.
        /// </summary>
        float mBubbleActivation = 0;
        /// <summary>
        /// Shared core level. The pop and bubble branches step it, the aurora branch overwrites it,
        /// and DoCoreEffects and the special-effect callbacks read it.
        /// </summary>
        float mCoreActivation = 0;
        VigType mLockedInVignette = VigType.None;
        /// <summary>
        /// Grows while the core level is at least 0.5 and is zeroed whenever ambient effects run.
        /// SE_SpiritCircle uses it to time its phases.
        /// </summary>
        float mTimeInFullCore = 0;

        /// <summary>
        /// Multiplies the night factor and sets a floor on how fast a bubble's lifetime drains; 0
        /// makes the effective night factor 0.
        /// </summary>
        float mSuppressionScaler = 0;
        public float SuppressionScaler
        {
            get { return mSuppressionScaler; }
            set { mSuppressionScaler = value; }
        }

        float mNighttimeFactor = 0;
        public float EffectiveNighttimeFactor
        {
            get
            {
                // Outside autumn everything reads as daytime, whatever the hour.
                if (!IsActive()) return 0f;
                return mNighttimeFactor * mSuppressionScaler;
            }
        }

        public float NighttimeFactor { get { return mNighttimeFactor; } }

        /// <summary>
        /// Vignette type of the map cell under the player, recomputed each Update; None outside
        /// full vignette time.
        /// </summary>
        private VigType mPlayerInsideLocationVignette = VigType.None;

        /// <summary>
        /// True between 19.5 and 3.5 hours. While false, GetVignetteAtPosFromMap returns None, so
        /// neither probes nor location pops see any vignette.
        /// </summary>
        bool mIsFullVignetteTime = false;
        bool mDoneColourSetup = false;

        /// <summary>
        /// Clears activation, core timing and per-type in/out events, and returns the decision
        /// state to Undecided.
        /// </summary>
        public void Reset()
        {
            mBubbleActivation = 0;
            mCoreActivation = 0;
            mTimeInFullCore = 0;
            mLockedInVignette = VigType.None;
            ResetActivations();
            foreach (VigInfo vi in mInfoTable.Values)
                vi.ResetEvent();
            mDecisionState = DecisionState.Undecided;
        }

        /// <summary>
        /// Zeroes only the targets and nearest distances. Current levels then glide towards the new
        /// targets in VigInfo.Update instead of snapping.
        /// </summary>
        private void ResetActivations()
        {
            foreach (VigInfo vi in mInfoTable.Values)
                vi.ResetActivation();
        }
        #endregion


        #region Update

      /// <summary>
      /// Aurora weight from the hour window; forced to 0 once a vignette has popped this night.
      /// </summary>
      float mAuroraFactor = 0; // 1 = fully in aurora time
      /// <summary>
      /// Always 1 - mAuroraFactor. It scales ambient enchantment and slows build-up during aurora.
      /// </summary>
      float mNormalVignetteFactor = 0; // 1 = fully in normal vignette time

        /// <summary>
        /// True while a popped vignette is held or fading; the pop branch takes precedence over
        /// bubble and ambient handling.
        /// </summary>
        bool mInPopVignette = false;
        /// <summary>
        /// Type of the current pop or bubble. BeginBubble sets it, so catching a bubble pops the
        /// bubble's own type.
        /// </summary>
        VigType mPopVignette = VigType.None;
        /// <summary>
        /// Countdown to the next bubble spawn; a value of 0 does not trigger a spawn, only a
        /// negative one does.
        /// </summary>
        float mTimeTilNextBubble = 0;
        /// <summary>
        /// 1 while a pop is held, then stepped down to 0; partial values blend the pop with ambient
        /// effects.
        /// </summary>
        float mPoppedVignetteDegrade = 0;
        /// <summary>
        /// Minimum hold time for a pop: 5 s for locations, 30–35 s for PopAnywhere bubbles.
        /// </summary>
        float mInitialTimeInPoppedVignette = 0;
        /// <summary>
        /// A positive value means a bubble exists; it drains faster or slower depending on aurora,
        /// gaze and suppression.
        /// </summary>
        float mBubbleLifetime = 0;
        Vector3f mBubblePos;
        BubbleMode mBubbleMode = BubbleMode.Static;
        /// <summary>
        /// Level passed on the previous effect frame. SE_BusyPlants and SE_Icy compare it with the
        /// new level to detect crossings of 0.5.
        /// </summary>
        float mPrevPoppedVignetteLevel = 0;
        /// <summary>
        /// Lets the frame after guiding ends spawn a GiantTree bubble where the guide stopped.
        /// </summary>
        bool mSpiritWasGuidingLastUpdate = false;
        Oscillator mSpritePulseOscillator;

        /// <summary>
        /// Order within a frame: time factors and decision state are updated first, then
        /// activations are rebuilt, then world effect fields are cleared, then the chosen
        /// presentation writes them again. Changing this order would leave stale effects or read
        /// last frame's activations.
        /// </summary>
        public void Update(float time)
        {


            // Outside autumn nothing is updated, including palette targets and audio cues.
            if (!IsActive())
                return;

            // Holding key One runs vignette time ten times faster for this frame.
            if (Jalromex.Core.Game.Keys.KeyHeld(Key.One))
                time *= 10;


            mPlayerInsideLocationVignette = FindLocationTypeAtPos(mWorld.GetTile(mWorld.Player.Position.XY), false);


            // Hours passed as start, fully-in, fully-out and end of the aurora window, across
            // midnight, in the same shape as the night window used below.
            float auroraStart = 23f;
            float auroraFullyIn = 23.95f; // hour 23.95
            float auroraFullyOut = 3.75f;
            float auroraEnd = 4.25f;


            if (mDecisionState != DecisionState.AnyVignette)
                mAuroraFactor = mWorld.CelestialSphere.GetNightTimeFactor(auroraStart, auroraFullyIn, auroraFullyOut, auroraEnd);
            else
                mAuroraFactor = 0;

            mNighttimeFactor = mWorld.CelestialSphere.GetNightTimeFactor(18.5f, 19f, 4.5f, 5.5f);

            mWorld.GhostDust.ParticleScale = mWorld.CelestialSphere.GetNightTimeFactor(17.25f, 19f, 3.5f, 4f);

            mIsFullVignetteTime = (mWorld.CelestialSphere.CurrentHour > 19.5f || mWorld.CelestialSphere.CurrentHour < 3.5f);


            // Only afternoon hours (hour > 12) with an effective factor of 0 reset the decision.
            // Early-morning hours keep the night's state, and a SuppressionScaler of 0 after noon
            // also resets it.
            if (EffectiveNighttimeFactor == 0 && mWorld.CelestialSphere.CurrentHour > 12)
                mDecisionState = DecisionState.Undecided;

            // Once the aurora is fully in, the night is PostAurora for the rest of the night.
            if (mDecisionState == DecisionState.Undecided)
            {
                if (mAuroraFactor >= 1)
                {
                    mDecisionState = DecisionState.PostAurora;
                }       
            }
            else if (mDecisionState == DecisionState.AnyVignette)
            {
                // never experience auroras if a vignette has popped during the night
                mAuroraFactor = 0;
            }


            // Example: an aurora factor of 0.25 gives 0.75 here, so ambient enchantment runs at
            // 75% and the aurora at 25%.
            mNormalVignetteFactor = 1 - mAuroraFactor;

            mSpritePulseOscillator.Update(time);

            // Colour palettes are registered once, on the first active frame.
            if (!mDoneColourSetup)
            {
                InitColourEffectData();
                mDoneColourSetup = true;
            }

            if (ProteusGame.CheatKeyJustPressed(Key.V))
            {
                Vector3f pos = mWorld.Player.Position;
                // Truncates the player position to tile indices and rebuilds only that cell.
                InitMapCell((int)pos.X, (int)pos.Y);
            }

            // Read by SE_GraveyardFairies to throttle how often it moves the dust focal point.
            mTimeSinceLastSfxEvent += time;

                DetermineActivations(time);

                // Must run after activations are rebuilt and before ApplyActivationsNewStyle, so
                // any effect not re-applied this frame returns to its default.
                ClearSpecialEffects();



                // Overall palette strength follows the effective night factor, so vignette colours
                // vanish by day or when suppressed.
                mWorld.ClutManager.ReplacementPalette.EffectScaleTarget = EffectiveNighttimeFactor;

                ApplyActivationsNewStyle(time);

                DebugPrint();

        }

        private bool IsActive()
        {
            return mWorld.CurrentSeason == GameWorld.Season.Autumn;
        }

        /// <summary>
        /// Chooses exactly one presentation per frame, and each early return skips the later
        /// branches. deflation slows build-up during aurora; speedUp (1–2) speeds decay. Example:
        /// an aurora factor of 0.5 builds the core at half rate and degrades it at 1.5×.
        /// </summary>
        private void ApplyActivationsNewStyle(float time)
        {
            float deflation = mNormalVignetteFactor;
            float speedUp = 1 + mAuroraFactor;

            // Every type's level moves towards its probe target, whichever branch follows.
            foreach (KeyValuePair<VigType, VigInfo> pair in mInfoTable)
            {
                  VigInfo info = pair.Value;
                  info.Update(time, InterpSpeed);
            }

            // Guiding overrides everything. It ends any pop, but the bubble lifetime is left as it
            // is.
            if (mWorld.SpiritChase.Guide != null && mWorld.SpiritChase.Guide.IsGuiding())
            {
                mInPopVignette = false;
                DoSingleVignetteEffectsWithCore(VigType.SpiritChase, 1, time);
                mSpiritWasGuidingLastUpdate = true;
                return;
            }

            // Runs once, on the first frame after guiding stops; a guide ending on a GiantTree map
            // cell leaves a bubble of that type there.
            if (mSpiritWasGuidingLastUpdate)
            {
                mSpiritWasGuidingLastUpdate = false;
                float nullF;
                VigType type = GetVignetteAtPosFromMap(mWorld.SpiritChase.Guide.Position.XY, out nullF);
                if (type == VigType.GiantTree)
                    BeginBubble(type, mWorld.SpiritChase.Guide.Position);

            }




            // Entering a location vignette pops it at once. Staying in the same one keeps
            // refreshing the 5 s hold. A different location entered while a pop is active is
            // ignored until that pop ends.
            if (mPlayerInsideLocationVignette != VigType.None)
            {
                // now pop!
                if (!mInPopVignette)
                {
                    mPopVignette = mPlayerInsideLocationVignette;
                    BeginPoppedVignette();
                    mInitialTimeInPoppedVignette = kMinPopDuration;
                }
                else if (mPopVignette == mPlayerInsideLocationVignette)
                {
                    mInitialTimeInPoppedVignette = kMinPopDuration;
                }
            }


            VigInfo topInfo;
            if (mInPopVignette)
            {

                topInfo = mInfoTable[mPopVignette];

                mInitialTimeInPoppedVignette -= time;

                // A pop is held at full only at full effective night and while activation is above
                // 0.75 or the hold timer is still running. Example: after leaving a tower region,
                // the 5 s timer and falling activation must both run out before fading starts.
                if (EffectiveNighttimeFactor >= 1 && (topInfo.ActivationLevel > 0.75f || mInitialTimeInPoppedVignette > 0))
                {
                    mPoppedVignetteDegrade = 1;
                    Utils.StepTowards(ref mCoreActivation, 1, kPoppedVignetteBuildSpeed * deflation, time);
                }
                else
                {
                    Utils.StepTowards(ref mPoppedVignetteDegrade, 0, kPoppedVignetteDegradeSpeed * speedUp, time);
                    Utils.StepTowards(ref mCoreActivation, 0, kPoppedVignetteDegradeSpeedCore * speedUp, time);
                }

                // Still fully held: this type gets its palettes, audio and callbacks with core
                // effects.
                if (mPoppedVignetteDegrade >= 1)
                {
                    DoSingleVignetteEffectsWithCore(mPopVignette, mPoppedVignetteDegrade, time);
                    return;
                }
                else if (mPoppedVignetteDegrade > 0)
                {
                    VigInfo info = mInfoTable[mPopVignette];
                    // Core effects run only on the first fading frame, with a region activation of
                    // 0, so callbacks see the drop once. After that the core is no longer driven.
                    if (mPrevPoppedVignetteLevel >= 1)
                        DoCoreEffects(time, mPopVignette, info, 0);

                    DoSingleVignetteEffects(mPopVignette, info, mPoppedVignetteDegrade);
                    mPrevPoppedVignetteLevel = mPoppedVignetteDegrade;

                    // Ambient mood fills in as the pop fades; a degrade of 0.3 gives ambient at
                    // 0.7.
                    DoAmbientEffects(1 - mPoppedVignetteDegrade, time);

                    return;
                }
                else
                {
                    // Fade finished: the next frame falls through to bubble or ambient handling.
                    mInPopVignette = false;
                    mCoreActivation = 0;
                    return;
                }
            }


            if (mBubbleLifetime > 0)
            {
                Utils.StepTowards(ref mCoreActivation, 1, kPoppedVignetteBuildSpeedCore * deflation, time);
                Utils.StepTowards(ref mBubbleActivation, 1, kPoppedVignetteBuildSpeedCore * deflation, time);

                // Looking towards the dust slows the drain. Example: speedUp 1 with a look-at
                // factor of 0.8 gives 0.2. With SuppressionScaler 0.5 the floor is (1 - 0.5) × 2 =
                // 1, so the lifetime drains at 1 per second.
                float speedWeight = speedUp * (1 - mBubbleLookAtFactor);
                
                // cater for if strong distractions and playing slowly etc (new game), make sure it keeps going at a decent rate.
                speedWeight = System.Math.Max(speedWeight, (1- SuppressionScaler) * 2.0f);

                mBubbleLifetime -= time * speedWeight;

                DoSingleVignetteEffectsWithCore(VigType.Bubble, mBubbleActivation, time);

                DoAmbientEffects(1 - mBubbleActivation, time);

                UpdateBubblePos(time);
                
                // Catching the bubble pops its vignette. BeginPoppedVignette zeroes the lifetime,
                // so the next frame takes the pop branch.
                if (PlayerInBubble())
                {
                    if (mInfoTable[mPopVignette].Class == VigClass.PopAnywhere)
                      mInitialTimeInPoppedVignette = mWorld.RNG.RandomInRange(kPopDurationAnywhereMin, kPopDurationAnywhereMax);
                    else
                        mInitialTimeInPoppedVignette = kMinPopDuration;
                    BeginPoppedVignette();
                }

                return;
            }
            

            // No pop and no bubble: full ambient mood, then possibly spawn a bubble.
            DoAmbientEffects(1, time);
            
            // spawn bubbles
            if (EffectiveNighttimeFactor >= 1)
            {
                // The countdown runs only once a vignette has popped this night, and is slowed by
                // aurora.
                if (mDecisionState == DecisionState.AnyVignette)
                {
                    mTimeTilNextBubble -= time * deflation;
                }

                if (mTimeTilNextBubble < 0)
                {
                    // Candidate tile 5–8 units from the player in a random direction.
                    MapTile candidateTile = PickBubbleTile();

                    VigType type = FindPopAnywhereVignette(candidateTile);

                    if (type != VigType.None)
                    {
                        BeginBubble(type, candidateTile.GetCentrePos());

                        // A quarter of bubbles home on the player; the rest stay put until a
                        // location tile makes them repel.
                        mBubbleMode = mWorld.RNG.RandomBool(kBubbleHomingChance) ? BubbleMode.Homing : BubbleMode.Static;


                        // A bubble more than 0.5 below the player is lifted to the player's
                        // height.
                        if (mBubblePos.Z < mWorld.Player.Position.Z - 0.5f)
                            mBubblePos.Z = mWorld.Player.Position.Z;
                    }
                    else
                    {
                        // Empty wheel: try again in half a second.
                        mTimeTilNextBubble = 0.5f;
                    }

                }
            }





        }

        /// <summary>
        /// mPopVignette must already be set. Marks the night as AnyVignette, which also suppresses
        /// the aurora, ends any bubble and restarts activations. A previous level of 0 lets
        /// transition callbacks see a rising edge.
        /// </summary>
        private void BeginPoppedVignette()
        {
            mDecisionState = DecisionState.AnyVignette;
            mInPopVignette = true;
            mBubbleLifetime = 0;
            mCoreActivation = 0;
            mBubbleActivation = 0;
            
            mPrevPoppedVignetteLevel = 0;
        }

        /// <summary>
        /// Starts a bubble with a 12–16 lifetime and also schedules the next spawn 15–25 ahead;
        /// kBubbleHag raises it 0.5 above the given position.
        /// </summary>
        private void BeginBubble(VigType bubbleType, Vector3f pos)
        {
            mBubbleActivation = 0;
            mCoreActivation = 0;
            mPopVignette = bubbleType;
            mBubbleLifetime = mWorld.RNG.RandomInRange(kMinBubbleLifetime, kMaxBubbleLifetime);
            mTimeTilNextBubble = mWorld.RNG.RandomInRange(kMinTimeBetweenBubbles, kMaxTimeBetweenBubbles);

            mBubblePos = pos;
            mBubblePos.Z += kBubbleHag;
        }

        /// <summary>
        /// Level is scaled by the effective night factor. The aurora share and the
        /// general-enchantment share are split by mAuroraFactor and mNormalVignetteFactor.
        /// </summary>
        private void DoAmbientEffects(float level, float deltaTime)
        {
            if (level > 0)
            {
                level *= EffectiveNighttimeFactor;

                // Ambient frames break any "full core" streak.
                mTimeInFullCore = 0;
                mWorld.ClutManager.ReplacementPalette.ReduceAll("");

                if (mAuroraFactor > 0)
                {
                    // The aurora takes over the shared core level, so SE_Aurora's brightness
                    // follows the aurora factor directly.
                    mCoreActivation = mAuroraFactor;
                    DoSingleVignetteEffectsWithCore(VigType.Aurora, level * mAuroraFactor, deltaTime);
                }

                if (mNormalVignetteFactor > 0)
                {
                    // PreVignettes, GeneralEnchantment1 or PostAurora, depending on the decision
                    // state.
                    VigType type = GetCurrentGeneralEnchantmentType();
                    DoSingleVignetteEffects(type, mInfoTable[type], level * mNormalVignetteFactor);
                }
            }
        }

        private void UpdateBubblePos(float time)
        {

            // Gaze weight towards the dust cloud. Because its radii are 100, it depends almost
            // only on facing direction, and it also slows lifetime drain in the bubble branch.
            mBubbleLookAtFactor = GetLookAtVolume(mWorld.GhostDust.AverageParticlePos, 100f, 100f, 1f, 0f, LookAtDirectionFactor.Towards);

            Vector3f newPos = mBubblePos;
            if (mBubbleMode == BubbleMode.Homing || mBubbleMode == BubbleMode.Repelling)
            {
                Vector3f delta = mWorld.Player.Position - mBubblePos;
                if (!delta.IsZero())
                {
                    float mag = delta.Length;

                    delta.Normalize();
                    // Moves only while the player faces the dust, at homingSpeed scaled by the
                    // look-at factor; Repelling reverses the direction.
                    Vector3f vel = delta * homingSpeed * time * (mBubbleLookAtFactor );
                    if (mBubbleMode == BubbleMode.Repelling)
                        vel *= -1;

                    newPos = mBubblePos + vel;

                    float tH = mWorld.GetTerrainHeight(newPos.X, newPos.Y);
                    // Keeps the bubble at least 0.5 above the terrain under its new position.
                    newPos.Z = Math.Max(newPos.Z, tH + 0.5f);
                    
                }
            }



            // Takes 70% of the step computed above.
            newPos = Vector3f.Lerp(mBubblePos, newPos, 0.7f);

            // Checked only when the bubble crosses into a new tile. A location-vignette tile turns
            // it to Repelling, and it keeps that mode until a spawn picks a new one.
            if ((Vector2i)mBubblePos.XY != (Vector2i)newPos.XY)
            {
                // new tile starting. decide new direction
                VigType vt = FindLocationTypeAtPos(mWorld.GetTile(newPos.XY), false);

                if (vt != VigType.None)
                {
                    mBubbleMode = BubbleMode.Repelling;
                }

            }


            mBubblePos = newPos;
        }

        private MapTile PickBubbleTile()
        {
            Vector2f targetPos = (mWorld.Player.Position.XY + mWorld.RNG.RandomVec2fDir() * mWorld.RNG.RandomInRange(5f, 8f));
           MapTile targetTile = mWorld.GetTile(targetPos);
            return targetTile;
        }

        /// <summary>
        /// Horizontal distance only; height is ignored, so a raised bubble can still be caught.
        /// </summary>
        private bool PlayerInBubble()
        {
            float mag = (mWorld.Player.Position - mBubblePos).XY.Length;
            return mag < 0.5f;
        }

        /// <summary>
        /// Off-map tiles, ocean tiles and, when requested, Unroadable tiles give None. Otherwise
        /// the map cell decides, which is also None outside full vignette time.
        /// </summary>
        private VigType FindLocationTypeAtPos(MapTile candidateTile, bool  preventInsideObjects)
        {
            if (candidateTile == null || (preventInsideObjects && candidateTile.TerrainAddition == TerrainAdditionType.Unroadable) || candidateTile.Terrain == "ocean")
                return VigType.None;

           float range;
           VigType type2 = GetVignetteAtPosFromMap(candidateTile.GetCentrePosXY(), out range);
            return type2;
        }



        private VigType FindPopAnywhereVignette(MapTile candidateTile)
        {
            if (mPopAnywhereRW.NumSlices() > 0)
            {
                // temporarily knock a bit of weight off the bubble type
                VigType type = mPopAnywhereRW.Spin();
                // Scales the chosen type's slice by 0.5, lowering its odds on later spins.
                mPopAnywhereRW.ScaleSlice(type, 0.5f);

                return type;
            }
            else
            {
                return VigType.None;
            }
        }

        /// <summary>
        /// The inner cue plays at the shared core level, not at the act argument. act is passed as
        /// the region activation to the type's callback.
        /// </summary>
        private void DoCoreEffects(float time, VigType top, VigInfo topVi, float act)
        {
            if (topVi.InnerCue != null)
            {
                World.AudioManager.Cue(topVi.InnerCue, mCoreActivation);
            }

            // Only types with an inner cue can be locked in.
            if (mCoreActivation > 0 && topVi.InnerCue != null)
            {
                mLockedInVignette = top;
            }
            else
            {
                mLockedInVignette = VigType.None;
            }

            // Full-core time counts from a core level of 0.5 and restarts whenever the level drops
            // below it.
            if (mCoreActivation >= 0.5f)
                mTimeInFullCore += time;
            else
                mTimeInFullCore = 0;

            // Marking FullyInCore stops the intro cue in DoSingleVignetteEffects until the level
            // next reaches 0.
            if (mCoreActivation >= 1f)
            {
                topVi.LastInOutEvent = VigInfo.InOutEvent.FullyInCore;
            }

            DoSpecialEffects(topVi, act);
        }

        private void DoSingleVignetteEffectsWithCore(VigType vt, float level, float deltaTime)
        {
            // Passes this type's name, the same key its palettes were registered under in
            // InitColourEffectData.
            mWorld.ClutManager.ReplacementPalette.ReduceAll(vt.ToString());

            VigInfo vi = mInfoTable[vt];
            DoSingleVignetteEffects(vt, vi, level);

            DoCoreEffects(deltaTime, vt, vi, level);

    
            // Recorded after the callbacks ran, so during them it still holds the previous frame's
            // level.
            mPrevPoppedVignetteLevel = level;
        }

        /// <summary>
        /// Applies region-level effects: palettes, outer cue, outer callback and intro cue. A level
        /// of 0 or below only resets the in/out event to FullyOut.
        /// </summary>
        private void DoSingleVignetteEffects(VigType vt, VigInfo vi, float level)
        {
            if (level > 0)
            {
                float strength = vi.PaletteStrengthRep;
                if (strength > 0)
                    mWorld.ClutManager.ReplacementPalette.SetPaletteTarget(vt.ToString(), strength * level, ClutEffect_ReplacementPalette.PalType.Replace);


                 strength = vi.PaletteStrengthAdd;
                if (strength > 0)
                    mWorld.ClutManager.ReplacementPalette.SetPaletteTarget(vt.ToString(), strength * level, ClutEffect_ReplacementPalette.PalType.Add);

                if (vi.OuterCue != null)
                {
                        World.AudioManager.Cue(vi.OuterCue, level);
                }

                if (vi.SpecialEffectOuter != null)
                    vi.SpecialEffectOuter(level);

                if (vi.LastInOutEvent == VigInfo.InOutEvent.FullyOut)
                {
                    if (vi.IntroCue != null)
                        mWorld.AudioManager.Cue(vi.IntroCue, Utils.HighCurve(level));
                }

            }
            else
            {
                vi.LastInOutEvent = VigInfo.InOutEvent.FullyOut;
            }
        }

        /// <summary>
        /// Targets are zeroed and then rebuilt from this frame's probes, so a type the player has
        /// left decays from here.
        /// </summary>
        private void DetermineActivations(float time)
        {
            ResetActivations();

            TestProbes();
        }

        /// <summary>
        /// Resets every world field a special-effect callback may set, so only effects re-applied
        /// later in this frame stay active.
        /// </summary>
        private void ClearSpecialEffects()
        {
            FoxCanAppear = false;
            GuideCanAppear = false;
            mVignetteStarPulse = 0;
            mSpriteScale = 1;
            World.ExtraTimeScalar = 1;

            World.Player.AdditionalSizeScale = 1;
            World.InterestingObjectManager.LoomingCityTarget = 0;
            World.ForceTreesToAppearBare = false;
            World.Aurora.AuroraBrightnessControlTarget = 0;
            World.GhostDust.CurrentState = GhostDust.State.DefaultAmbience;
            World.GhostDust.EffectBalance = 1;
        }

        private void DoSpecialEffects(VigInfo info, float outerActivation)
        {
            if (info.SpecialEffect != null)
                info.SpecialEffect(outerActivation, mCoreActivation);
        }
        #endregion

        #region Debug
        private void DebugPrint()
        {

            // Builds and draws the on-screen state dump only while cheat keys are enabled.
            if (Proteus.Game.ProteusGame.CheatKeysEnabled)
            {
                string str = "POP: until next " + mTimeTilNextBubble.ToString("F1") +
                            "  bublife " + mBubbleLifetime.ToString("F1") +
                            "  popdegrade " + mPoppedVignetteDegrade.ToString("F1") +
                            "  timeinVig " + mInitialTimeInPoppedVignette.ToString("F1") +
                            "  bubVig = " + mPopVignette;

                str += "\nNightFactor: " + EffectiveNighttimeFactor.ToString("F3") +
                          "/" + mNighttimeFactor.ToString("F3") +
                          "(" + (mIsFullVignetteTime ? "V" : "-") + ") \n";

                str += " core = " + mCoreActivation.ToString("F1");

                str += "\ndecision state: " + mDecisionState + "  player inside: " + mPlayerInsideLocationVignette +
                    (mPlayerInsideLocationVignette != VigType.None ? "  dist: " + DebugGetRangeAtCurrentTile() : "");
                str += "\n";

                foreach (KeyValuePair<VigType, VigInfo> pair in mInfoTable)
                {
                    float val = pair.Value.ActivationLevel;
                    str += pair.Key + " " + val.ToString("F1");
                    str += "\n";
                }


                DebugText.DrawString(str, new Vector2i(10, 250), System.Drawing.Color.Pink);

            }
        }



        /// <summary>
        /// Map distance for the player's tile, shown in the debug text.
        /// </summary>
        float DebugGetRangeAtCurrentTile()
        {
             MapTile tile = mWorld.GetTile(mWorld.Player.Position);
             return mVignetteMap[tile.X, tile.Y].Dist;
        }
        #endregion

        #region State Effects
      
        /// <summary>
        /// Region activation is the level passed in; core activation is the shared core level at
        /// call time.
        /// </summary>
        public delegate void SpecialEffectCallback(float regionActivation, float coreActivation);
        public delegate void SpecialEffectOuterCallback(float regionActivation);
        public delegate float InnerActivationMultiplierCallback();


        /// <summary>
        /// Rising dust columns only once the core has started; the looming city follows the region
        /// level.
        /// </summary>
        private void SE_LoomingTowers(float regionActivation, float coreActivation)
        {
            if (coreActivation > 0)
            {
                World.GhostDust.CurrentState = GhostDust.State.RisingColumns;
            }

            World.InterestingObjectManager.LoomingCityTarget = regionActivation;
        }

        private void SE_SpiritSpawnAnywhere(float regionActivation, float coreActivation)
        {
                Vector3f target = World.Player.Position + World.Player.AheadVec * 3.5f;
                World.MoveToTerrainSurface(ref target);
                World.GhostDust.FocalPoint = target;
                World.GhostDust.CurrentState = GhostDust.State.WavesTowardsPoint;

                if (mTimeInFullCore > 4)
                {
                    World.SpiritChase.Start(target);
                }

        }

        private void SE_Bonfire(float regionActivation, float coreActivation)
        {
            GameWorldRegion region = World.Player.GetCurrentRegion();
            Vector3f target = region.GetFocalPoint().XYZ;
            target.Z = World.GetTerrainHeight(target.X, target.Y) + 0.2f;
            World.GhostDust.FocalPoint = target;
            World.GhostDust.CurrentState = GhostDust.State.RisingFire;
            World.GhostDust.Intensity = coreActivation;

            if (mTimeInFullCore > 10)
            {
                Vector3f tgt = target;
                World.MoveToTerrainSurface(ref tgt);
                bool worked = World.SpiritChase.Start(tgt);
                if (worked)
                {
                    World.GhostDust.CurrentState = GhostDust.State.Trail;
                }
            }
        }

 

        /// <summary>
        /// Every 9 s or more, moves the dust focal point to a random tile of the player's region,
        /// never below the player's height.
        /// </summary>
        private void SE_GraveyardFairies(float regionActivation, float coreActivation)
        {
            GameWorldRegion region = World.Player.GetCurrentRegion();
            if (region != null && this.mTimeSinceLastSfxEvent > 9f)
            {
                Vector3f endPos = RandomPosInRegion(region);
                endPos.Z = Math.Max(endPos.Z, mWorld.Player.Position.Z);
                World.GhostDust.FocalPoint = endPos;
                mTimeSinceLastSfxEvent = 0;
            }

            BubbleEffects(false);
        }

        /// <summary>
        /// Dust follows the bubble; its balance and intensity grow with the shared core level.
        /// </summary>
        private void SE_BubbleChase(float regionActivation, float coreActivation)
        {
            World.GhostDust.FocalPoint = mBubblePos;
            World.GhostDust.EffectBalance = coreActivation;

            World.GhostDust.Intensity = coreActivation;

            BubbleEffects(true);
        }

        float mBubbleLookAtFactor = 0;
        /// <summary>
        /// Ball cue: facing-weighted closeness, squared so it falls off faster. The "away" cue gets
        /// louder as the player turns from the cloud.
        /// </summary>
        private void BubbleEffects(bool dustCloudAudio)
        {
            World.GhostDust.World.GhostDust.CurrentState = GhostDust.State.Clusters;

            if (dustCloudAudio)
            {
                float vol1 = GetLookAtVolume(World.GhostDust.AverageParticlePos, 1, 4, 1, 0, LookAtDirectionFactor.Towards);
                vol1 *= vol1;
                World.AudioManager.Cue("ghostdustball", vol1);

                float vol2 = GetLookAtVolume(World.GhostDust.AverageParticlePos, 1, 5, 1, 0, LookAtDirectionFactor.Away);
                World.AudioManager.Cue("ghostdustball away", vol2);
            }
        }

        float mTimeSinceLastSfxEvent = 0;
        enum LookAtDirectionFactor { None, Towards, Away }
        /// <summary>
        /// A distance falloff between innerRad and outerRad is multiplied by a facing weight: the
        /// dot product clamped at 0 for Towards, or 1 minus that for Away. Example: facing straight
        /// at the target gives weight 1 for Towards and 0 for Away. A target at the player's
        /// position leaves dir at zero, so Towards gives 0.
        /// </summary>
        private float GetLookAtVolume(Vector3f target, float innerRad, float outerRad, float nearLevel, float farLevel, LookAtDirectionFactor directional)
        {
            Vector3f delta = target - World.Player.Position;
            Vector2f dir = delta.XY;
            float mag = dir.Length;
            if( mag > 0)
               dir *= (1/mag);

            float vol = Utils.Lerp(mag, innerRad, outerRad, 1.0f, 0.0f, true);

            if (directional != LookAtDirectionFactor.None)
            {
                float dot = dir.DotProduct(World.Player.AheadVec.XY.NormalizedVersion());
                float x = Math.Max(dot, 0);
                if (directional == LookAtDirectionFactor.Away)
                    x = 1 - x;

                vol *= x;
            }



            return vol;
        }

        /// <summary>
        /// A random tile of the region, lifted 0.5 above its centre.
        /// </summary>
        private Vector3f RandomPosInRegion(GameWorldRegion reg)
        {
            MapTile tile = World.RNG.PickFromList<MapTile>(reg.Tiles, false);
            Vector3f pos = tile.GetCentrePos();
            pos.Z += 0.5f;
            return pos;
        }

        /// <summary>
        /// Full region activation stops extra time (scalar 0); ClearSpecialEffects restores 1 each
        /// frame.
        /// </summary>
        private void SE_TimeFreeze(float regionActivation, float coreActivation)
        {
            World.ExtraTimeScalar = 1 - regionActivation;
        }

        /// <summary>
        /// Phases follow mTimeInFullCore. Under 20 s, a dust trail follows the player and the stars
        /// pulse with the region level. From 20 to 30 s, dust waves towards the region's focal
        /// point and the pulse ramps from 1 to 5; at 25 s the factor is 0.5, giving a pulse of 3.
        /// After 30 s a spirit chase starts there if the player is more than 1 away.
        /// </summary>
        private void SE_SpiritCircle(float regionActivation, float coreActivation)
        {
            GameWorldRegion region = World.Player.GetCurrentRegion();
            Vector3f target = region.GetFocalPoint().XYZ;
            World.MoveToTerrainSurface(ref target);

            float beginPop = 20f;
            float effectLength = 10f;
            if (mTimeInFullCore < beginPop)
            {
                World.GhostDust.FocalPoint = World.Player.Position;
                World.GhostDust.CurrentState = GhostDust.State.Trail;

                float trailVol = GetLookAtVolume(World.GhostDust.AverageParticlePos, 2, 5, 1, 0.2f, LookAtDirectionFactor.Towards);
                World.AudioManager.Cue("ghostdusttrail", trailVol);


                mVignetteStarPulse =  regionActivation;
            }
            else if (mTimeInFullCore < effectLength+beginPop)
            {
                float factor = Utils.Lerp(mTimeInFullCore - beginPop, 0, effectLength, 0, 1, true);
                World.GhostDust.FocalPoint = target;
                World.GhostDust.Intensity = factor;
                World.GhostDust.CurrentState = GhostDust.State.WavesTowardsPoint;
                mVignetteStarPulse =  1 + factor * 4;
            }
            else
            {

                 float mag = (target - World.Player.Position).Length;
                if (mag > 1)
                {
                    World.GhostDust.FocalPoint = target;
                    bool worked = World.SpiritChase.Start(target);

                    if (worked)
                    {
                        World.AudioManager.Cue("guide_appear", 1);
                    }
                }
               


            }
           
        }

  

        /// <summary>
        /// A dust sphere 4.5 above the terrain at the region's focal point, with intensity from 2
        /// to 4. The fox is allowed only at full core.
        /// </summary>
        private void SE_GiantTree(float regionActivation, float coreActivation)
        {
            GameWorldRegion region = World.Player.GetCurrentRegion();
            Vector3f target = region.GetFocalPoint().XYZ;
            target.Z = World.GetTerrainHeight(target.X, target.Y) + 4.5f;
            World.GhostDust.Intensity = 2 + regionActivation + coreActivation;
            World.GhostDust.FocalPoint = target;
            World.GhostDust.CurrentState = GhostDust.State.GiantSphere; 

 


            if (mCoreActivation >= 1)
            {

                FoxCanAppear = true;
            }
        }

        /// <summary>
        /// Dust trails the guide; only called while the guide is guiding.
        /// </summary>
        private void SE_SpiritChaseEffects(float regionActivation, float coreActivation)
        {
            World.GhostDust.FocalPoint = World.SpiritChase.Guide.Position;
            World.GhostDust.CurrentState = GhostDust.State.Trail;
                

        }

        float mSpriteScale = 1;
        public float SpriteScale { get { return mSpriteScale; } }
        float kPoppedVignetteBuildSpeed = 0.2f;
        float kPoppedVignetteDegradeSpeed = 0.2f;
        float kPoppedVignetteBuildSpeedCore = 0.2f;
        float kPoppedVignetteDegradeSpeedCore = 0.2f;
        float kMinTimeBetweenBubbles = 15f;
        float kMaxTimeBetweenBubbles = 25f;
        float kHurryBubbleForLocationTime = 5;
        float kMinBubbleLifetime = 12;
        float kMaxBubbleLifetime = 16;
        float kBubbleHag = 0.5f;

        float kBubbleHomingChance = 0.25f;

        /// <summary>
        /// Hold time after entering or re-entering a location vignette.
        /// </summary>
        private float kMinPopDuration = 5f;

        /// <summary>
        /// Hold range, in seconds, after catching a PopAnywhere bubble.
        /// </summary>
        float kPopDurationAnywhereMin = 30f;
        float kPopDurationAnywhereMax = 35f;

        float homingSpeed = 1.24f;

        /// <summary>
        /// Sprite scale and wind follow the region level times a pulse between 0.3 and 0.5.
        /// Example: a region level of 1 at the top of the pulse gives a sprite scale of 1.5.
        /// </summary>
        private void SE_BusyPlantsOuter(float regionActivation)
        {
            float s = GetSpriteScalePulse();
            mSpriteScale = 1 + regionActivation * s;
            World.SetWindBlowEffectScalar(regionActivation*s);
        }

        private float GetSpriteScalePulse()
        {
            // An oscillator value in -1..1 maps to 0..1 here.
            float wave01 = (0.5f + 0.5f * mSpritePulseOscillator.GetValue());
            float s = Utils.Lerp(0.3f, 0.5f, wave01);
            return s;
        }

        /// <summary>
        /// Tells the object manager when the level crosses 0.5 in either direction. Example: a
        /// previous level of 0.45 and a new one of 0.52 sends true.
        /// </summary>
        private void SE_BusyPlants(float regionActivation, float coreActivation)
        {
            World.GhostDust.CurrentState = GhostDust.State.Rain;

            const float transitionThresh = 0.5f;

            if (mPrevPoppedVignetteLevel < transitionThresh && regionActivation >= transitionThresh)
            {
                World.ObjectManager.OnVignetteChange(VigType.BusyPlants, true);
            }
                

            if (mPrevPoppedVignetteLevel >= transitionThresh && regionActivation < transitionThresh)
            {
                World.ObjectManager.OnVignetteChange(VigType.BusyPlants, false);
            }

        }

        private void SE_Aurora(float regionActivation, float coreActivation)
        {
            World.Aurora.AuroraBrightnessControlTarget = coreActivation;
        }


        /// <summary>
        /// Either crossing of 0.5 gives a 0.5 whiteout, and trees look bare while the level is
        /// above 0.5.
        /// </summary>
        private void SE_Icy(float regionActivation, float coreActivation)
        {
            const float transitionThresh = 0.5f;

            World.GhostDust.CurrentState = GhostDust.State.Snow;

            bool justBegun = (mPrevPoppedVignetteLevel >= transitionThresh && regionActivation < transitionThresh);
            justBegun |= (mPrevPoppedVignetteLevel < transitionThresh && regionActivation >= transitionThresh);

            bool forceLocalTreesToAppearBare = (regionActivation > transitionThresh);

            World.ForceTreesToAppearBare = forceLocalTreesToAppearBare;
            if (justBegun)
            {
                mWorld.Player.WhiteoutLevel = 0.5f;
            }
        }
         #endregion

        #region State Probes

        private void InitProbes(int numProbes, float radius)
        {
            mProbeOffsets = new Vector2f[numProbes];
            for (int i = 0; i < numProbes; i++)
            {
                // Angles step by 2π/numProbes; for 7 probes that is about 0.9 radians apart.
                mProbeOffsets[i] = new Vector2f(Utils.TWOPI / numProbes * i) * radius;
            }
        }

        /// <summary>
        /// Each probe adds 1/7 to the type under it, so a target is the share of probes on that
        /// type. Example: 4 probes on tower tiles give 4/7 ≈ 0.57. A None result has no table entry
        /// and is dropped.
        /// </summary>
        public void TestProbes()
        {
            Vector2f pos = World.Player.Position.XY;

            float weight = mProbeOffsets.Length;


            float w = 1f /weight;

            for (int i = 0; i < mProbeOffsets.Length; i++)
            {
                Vector2f testPos = pos + mProbeOffsets[i];
                float range;
                VigType type = GetVignetteAtPosFromMap(testPos, out range);

                VigInfo vi;
                bool gotIt = mInfoTable.TryGetValue(type, out vi);
                if (gotIt)
                {
                    // Keeps the smallest map distance seen by any probe for this type.
                    vi.RecieveActivation(w, range);

                }
            }
        }

        /// <summary>
        /// The out value is the stored object distance, or 999 when there is no tile or it is not
        /// full vignette time.
        /// </summary>
        VigType GetVignetteAtPosFromMap(Vector2f pos, out float distToCurrentRegionCentre)
        {
            MapTile tile = World.GetTile(pos);

            if (tile == null)
            {
                distToCurrentRegionCentre = 999;
                return VigType.None;
            }
            else if (!mIsFullVignetteTime)
            {
                distToCurrentRegionCentre = 999;
                return VigType.None;
            }
            else
            {
                VigMapCell vmc = mVignetteMap[tile.X, tile.Y];
                distToCurrentRegionCentre = vmc.Dist;
                return vmc.Type;
                
            }
        }

        /// <summary>
        /// Maps the region's interest node to a vignette; only five node types produce one.
        /// </summary>
        VigType GetVignetteAtPos(Vector2f pos)
        {
            MapTile tile = World.GetTile(pos);
            VigType type = VigType.None;
            if (tile != null)
            {
                GameWorldRegion region = tile.Region;
                switch (region.InterestNodeType)
                {
                    case InterestNodeType.GiantTree: type = VigType.GiantTree; break;
                    case InterestNodeType.GhostTower: type = VigType.Towers; break;
                    case InterestNodeType.SpiritGroup: type = VigType.SpiritCircle; break;
                    case InterestNodeType.Hut: type = VigType.House; break;
                    case InterestNodeType.Graveyard: type = VigType.GraveyardFairies; break;
                    default: type = VigType.None; break;
                }
            }

            return type;
        }

        #endregion

        #region Helpers
        private float GetDistToRegionCentre(Vector2f pos, MapTile probeTile)
        {
            if (probeTile != null)
            {
                Vector2f regCentre;
                regCentre = probeTile.Region.GetFocalPoint();
                float distSq = (pos - regCentre).Length;
                return distSq;
            }

            return 9999f;
        }

        /// <summary>
        /// Picks the ambient enchantment for the current decision state; an unlisted state throws.
        /// </summary>
        private VigType GetCurrentGeneralEnchantmentType()
        {
            switch (mDecisionState)
            {
                case DecisionState.Undecided:
                    return VigType.PreVignettes;
                case DecisionState.AnyVignette:
                    return VigType.GeneralEnchantment1;
                case DecisionState.PostAurora:
                    return VigType.PostAurora;
                default:
                    throw new Exception("Unknown decisionstate");

            }
        }

        private VigType GetMostActivated()
        {
            float w = 0;
            VigType type = VigType.None;
            foreach (KeyValuePair<VigType, VigInfo> pair in mInfoTable)
            {
                float val = pair.Value.ActivationLevel;
                if (val > w)
                {
                    w = val;
                    type = pair.Key;
                }
            }

            return type;
        }
        #endregion

        /// <summary>
        /// Registers the palettes again, for when the colour effect needs its data set up anew.
        /// </summary>
        internal void ReattachColourEffects()
        {
             InitColourEffectData();
        }

        #region Types

        /// <summary>
        /// Holds static setup from the fluent builders and per-frame runtime state: target, level,
        /// nearest distance and last in/out event.
        /// </summary>
        private class VigInfo
        {
            public enum InOutEvent { FullyInCore, FullyOut }

            string mOuterCue;
            string mInnerCue;
            string mIntroCue;
            SpecialEffectCallback mSpecialEffect;
            SpecialEffectOuterCallback mSpecialEffectOuter;
            InnerActivationMultiplierCallback mInnerActivationMultiplier;
            float mActivationLevel;
            /// <summary>
            /// Rebuilt every frame by ResetActivation and RecieveActivation; mActivationLevel
            /// chases it.
            /// </summary>
            float mActivationLevelTarget;
            float mDistToCore;
            bool mIsGeneral;
            VigClass mClass;
            bool mAllCore;
            float mPaletteStrengthRep;
            string mPaletteNameRep;
            float mPaletteStrengthAdd;
            string mPaletteNameAdd;
            /// <summary>
            /// Default weight 1 for the pop-anywhere roulette wheel.
            /// </summary>
            float mWeight = 1f;
            InOutEvent mLastInOutEvent = InOutEvent.FullyOut;
            /// <summary>
            /// Defaults for entries built without WithRanges; 9999 places no limit on map distance.
            /// </summary>
            float mInnerRange1 = 3f;
            float mInnerRange2 = 4f;
            float mOuterRange = 9999f;

            public string OuterCue { get { return mOuterCue; } }
            public string InnerCue { get { return mInnerCue; } }
            public string IntroCue { get { return mIntroCue; } }
            public SpecialEffectCallback SpecialEffect { get { return mSpecialEffect; } }
            public SpecialEffectOuterCallback SpecialEffectOuter { get { return mSpecialEffectOuter; } }
            public InnerActivationMultiplierCallback InnerActivationMultiplier { get { return mInnerActivationMultiplier; } }
            public float ActivationLevel { get { return mActivationLevel; } }
            public float DistToCore { get { return mDistToCore; } }
            public float Weight { get { return mWeight; } }
            public bool IsGeneral { get { return mIsGeneral; } }
            public VigClass Class { get { return mClass; } }
            public InOutEvent LastInOutEvent
            {
                get { return mLastInOutEvent; }
                set { mLastInOutEvent = value; }
            }
            public float OuterRange { get { return mOuterRange; } }
            public float PaletteStrengthRep { get { return mPaletteStrengthRep; } }
            public string PaletteNameRep { get { return mPaletteNameRep; } }
            public float PaletteStrengthAdd { get { return mPaletteStrengthAdd; } }
            public string PaletteNameAdd { get { return mPaletteNameAdd; } }

            /// <summary>
            /// Three-argument form: the string is the outer cue and the inner cue stays null.
            /// </summary>
            public VigInfo(VigClass vc, string outer, SpecialEffectCallback callback)
            {
                mClass = vc;
                mIsGeneral = false;
                mInnerCue = null;
                mOuterCue = outer;
                mSpecialEffect = callback;
            }

            public VigInfo(VigClass vc, string inner, string outer, SpecialEffectCallback callback)
            {
                mClass = vc;
                mIsGeneral = false;
                mInnerCue = inner;
                mOuterCue = outer;
                mSpecialEffect = callback;
            }

            /// <summary>
            /// 99999 keeps any real probe distance smaller for the Math.Min in RecieveActivation.
            /// </summary>
            public void ResetActivation()
            {
                mActivationLevelTarget = 0;
                mDistToCore = 99999f;
            }

            public void ResetEvent()
            {
                mLastInOutEvent = InOutEvent.FullyOut;
            }

            /// <summary>
            /// Adds up probe shares within a frame; the distance keeps the minimum.
            /// </summary>
            public void RecieveActivation(float amount, float distToCore)
            {
                mActivationLevelTarget += amount;
                mDistToCore = Math.Min(mDistToCore, distToCore);
            }

            public void Update(float timeDelta, float interpSpeed)
            {
                Utils.StepTowards(ref mActivationLevel, mActivationLevelTarget, interpSpeed, timeDelta);
            }

            public VigInfo WithGeneral()
            {
                mIsGeneral = true;
                return this;
            }

            public VigInfo WithIntroLoop(string cue)
            {
                mIntroCue = cue;
                return this;
            }

            public VigInfo WithAllCore()
            {
                mAllCore = true;
                return this;
            }

            public VigInfo WithWeight(float weight)
            {
                mWeight = weight;
                return this;
            }

            /// <summary>
            /// outer1 caps the object distance at which InitMap marks a tile for this type.
            /// </summary>
            internal VigInfo WithRanges(float inner1, float inner2, float outer1)
            {
                mInnerRange1 = inner1;
                mInnerRange2 = inner2;
                mOuterRange = outer1;
                return this;
            }

            internal VigInfo WithPaletteRep(string paletteName, float palStrength)
            {
                mPaletteNameRep = paletteName;
                mPaletteStrengthRep = palStrength;
                return this;
            }

            internal VigInfo WithPaletteAdd(string paletteName, float palStrength)
            {
                mPaletteNameAdd = paletteName;
                mPaletteStrengthAdd = palStrength;
                return this;
            }

            internal float GetInnerActivation()
            {
                if (mAllCore)
                    return ActivationLevel;
                return Utils.Lerp(DistToCore, mInnerRange1, mInnerRange2, 1f, 0f, true);
            }

            internal VigInfo WithOuterSE(SpecialEffectOuterCallback callback)
            {
                mSpecialEffectOuter = callback;
                return this;
            }

            internal VigInfo WithInnerActivationMultiplier(InnerActivationMultiplierCallback callback)
            {
                mInnerActivationMultiplier = callback;
                return this;
            }
        }

        /// <summary>
        /// Immutable result of a map lookup: type, the object it came from, and the distance to
        /// that object.
        /// </summary>
        private class VigMapCell
        {
            VigType mType;
            WorldObject mSourceObject;
            float mDist;

            public VigType Type { get { return mType; } }
            public WorldObject SourceObject { get { return mSourceObject; } }
            public float Dist { get { return mDist; } }

            public VigMapCell(VigType type, WorldObject srcObj, float dist)
            {
                mType = type;
                mSourceObject = srcObj;
                mDist = dist;
            }
        }

        enum BubbleMode { Static, Wandering, Homing, Repelling }

        /// <summary>
        /// Pop types come from the map, PopAnywhere types from the roulette wheel, Ambient types
        /// from ambient, guide or bubble handling.
        /// </summary>
        enum VigClass { Ambient, Pop, PopAnywhere }

        /// <summary>
        /// None has no entry in the info table, so TryGetValue lookups skip it.
        /// </summary>
        public enum VigType
        {
            None,
            GeneralEnchantment1,
            GeneralEnchantment2,
            Icy,
            Towers,
            Bubble,
            GraveyardFairies,
            Wood,
            GiantTree,
            SpiritCircle,
            Aurora,
            SpiritChase,
            BusyPlants,
            House,
            PreVignettes,
            PostAurora
        }
        #endregion
    }





}
