/*
 * Runs the first-person player of the island world each frame. It reads keyboard, mouse and joypad
 * input, turns it into facing, head tilt and ground velocity, and moves the body over the terrain.
 * A finite state machine built in InitStates picks one movement routine per frame: eyes closed,
 * intro walk from the sea, on foot, sitting, quitting or portal entry. Update wraps that routine
 * with shared work: trail, fog, screen blackout and whiteout fades, tower teleports, floating
 * upwards and ambient audio cues. Movement routines raise a blackout target that
 * UpdateBlackoutLevel consumes and then zeroes after the state machine runs, so any darkening must
 * be requested again every frame.
 */
using System;
using System.Collections.Generic;
using Jalromex;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Maths;
using Proteus.Game;

using Key = SdlDotNet.Input.Key;
using SdlDotNet.Input;
using Tao.Sdl;
using Jalromex.AI;
using Proteus.Audio;


namespace Proteus.World
{
    using Game = Jalromex.Core.Game;

    public class PlayerObject : WorldObject
    {
        // -------------------------------------------------------------------------
        // Sit state
        // -------------------------------------------------------------------------

        private enum SitState { Lowering, Sat, Raising, Aborting }
        /// <summary>
        /// Sitting blends the eye height from standing down to mSitHeightScale (half height) over
        /// mSitDownTime seconds, and back up over mSitGetUpTime seconds. Both blends pass through a
        /// sigmoid in MovementSitting. mTimeUntilSit is only copied into mSitCountdown when sitting
        /// starts.
        /// </summary>
        private static float mSitDownTime = 1.7f;
        private static float mSitGetUpTime = .75f;
        private static float mTimeUntilSit = 25f;
        private static float mSitHeightScale = .5f;
        /// <summary>
        /// Sub-phase of the Sitting state. StartSitting resets it to Lowering, and MovementSitting
        /// advances it.
        /// </summary>
        private SitState mSitState;

        // -------------------------------------------------------------------------
        // inputs and bindings
        // -------------------------------------------------------------------------

        private static float mouseRotateScaleX = .2f;
        /// <summary>
        /// Mouse deltas in pixels are multiplied by these, the sensitivity setting and the frame
        /// time before being applied as radians of yaw (X) or as head tilt (Y).
        /// </summary>
        private static float mouseRotateScaleY = .15f;
        /// <summary>
        /// The datum is where the cursor is expected to rest. Each frame's mouse delta is the datum
        /// minus the current cursor position. WarpMouse rewrites it to the position read back after
        /// a warp, and Update sets it to the window centre after a resize.
        /// </summary>
        private static short mouseCentreX_Datum = 150;
        private static short mouseCentreY_Datum = 150;
        /// <summary>
        /// Receive the cursor position at the moment a pending resize adjustment is handled.
        /// </summary>
        private static short mouseCentreX_Adjust = 0;
        private static short mouseCentreY_Adjust = 0;

        /// <summary>
        /// Warp target for the cursor. Static initializers run in textual order, so these start as
        /// copies of the 150-pixel datum until the first resize adjustment sets them to half the
        /// screen size.
        /// </summary>
        private static short mouseCentreX_Warp = mouseCentreX_Datum;
        private static short mouseCentreY_Warp = mouseCentreY_Datum;
        /// <summary>
        /// Animation setup handed to the WorldObject base constructor. The constructor then clears
        /// the animation dictionary.
        /// </summary>
        private static AnimInitData aidStand = new AnimInitData("pointer", 8, 0, 0,	1, true);

        /// <summary>
        /// Right-stick turning. joyPadSpeed scales the rate, and each frame keeps 85% of the
        /// previous smoothed stick value and takes 15% of the new one.
        /// </summary>
        private static float joyPadSpeed = 1.25f;
        private static float joyPadRotationSmoothing = .85f;

        /// <summary>
        /// Base ground speeds. Forward is .85, and backward and sideways are each .85 * .75 = .6375
        /// before run, season and slope modifiers apply.
        /// </summary>
        private static float mMoveSpeed = .85f;
        private static float mMoveSpeedSidewaysScale = .75f;
        private static float mMoveSpeedBackwardScale = .75f;

        /// <summary>
        /// Seconds spent in the Quitting state before QuitRequest is raised. The screen reaches
        /// full darkness after 6 of them.
        /// </summary>
        private const float QUIT_STATE_DURATION = 12f;

        /// <summary>
        /// Set when sitting starts and not read anywhere in this class.
        /// </summary>
        private float mSitCountdown;

        /// <summary>
        /// Set during walking when a neighbouring tile has a road and the player is moving.
        /// UpdateCarriedItem and UpdateCityEffects read it.
        /// </summary>
        private bool mIsMovingAlongRoad;
        private bool mQuitRequest;
        /// <summary>
        /// Seconds a carried package survives away from towns and roads, with the item lowered out
        /// of view, before it is dropped.
        /// </summary>
        private const float mMaxTimeUntilForgetPackage = 5f;
        /// <summary>
        /// Filled by FallAsleep with the wake-up day and hour.
        /// </summary>
        private AlarmClock mAlarmClock;
        /// <summary>
        /// Direction from the sea towards the island used during the intro. StartIntro sets it to
        /// the normalised (1, 1) diagonal.
        /// </summary>
        private Vector2f mIntroToMapVector;
        private bool mStartedCloudReveal;
        private float mSitStateTimer;
        /// <summary>
        /// Package deliveries raise mCurrentCityGear up to this cap. UpdateCityEffects cues "city1"
        /// up to "city" plus the current gear.
        /// </summary>
        private int mMaxCityGear = 5;
        private int mCurrentCityGear;
        /// <summary>
        /// -1 means no package is carried. Otherwise it holds the destination id given to
        /// GivePackage.
        /// </summary>
        private int mCarriedPackage = -1;
        /// <summary>
        /// 1 when the carried item is fully on screen and 0 when it is lowered away.
        /// UpdateCarriedItem derives it from head tilt.
        /// </summary>
        private float mCarriedItemScreenPos = 1.0f;
        /// <summary>
        /// Ranges from 1 at walking speeds up to 1.5 once ground speed reaches 2, as set in
        /// DoStandardWalkingMovement.
        /// </summary>
        private float mMovementTimeDilation = 1.0f;
        /// <summary>
        /// Starts at 1 so the scene fades in over mBlackoutFadeAwayTime seconds. Tower teleports
        /// set it back to 1, and walking velocity is scaled by 1 minus this value, so movement is
        /// held while it is high.
        /// </summary>
        private float mBlackoutLevel = 1.0f;
        private const float mBlackoutFadeAwayTime = 3f;
        /// <summary>
        /// Whiteout fades by 1/3 per second in UpdateBlackoutLevel. UpdateSunglare and the WhiteOut
        /// divine effect raise it again each frame.
        /// </summary>
        private float mWhiteoutLevel;
        private const float mWhiteoutFadeAwayTime = 3f;
        /// <summary>
        /// Darkness used for eyes closed, ocean edges and quitting. The level steps towards the
        /// target at .5 per second, and the target is zeroed after every step, so states must keep
        /// requesting it. Both start at 1, so the game opens dark.
        /// </summary>
        private float mEyesClosedBlackoutLevel = 1.0f;
        private float mEyesClosedBlackoutLevelTarget = 1.0f;
        private const float mEyesClosedBlackoutFadeAwayTime = 2f;

        private bool mInvertY = false;
        private float mTimeUntilForgetPackage = 0.0f;
        private bool mOnGround = true;
        private AbstractStripePainting mAbstractStripePainting;
        /// <summary>
        /// Set by OnResize. The next Update recentres the mouse datum and warp point on the window.
        /// </summary>
        private bool pendingMouseAdjustment;
        /// <summary>
        /// Smoothed horizontal velocity in world units per second. Every movement state integrates
        /// it into Position.
        /// </summary>
        private Vector2f mVelXY;
        /// <summary>
        /// Reset to 0 whenever PaintVisitation touches a never-visited tile, and otherwise
        /// accumulated.
        /// </summary>
        private float mTimeSinceLastExplore;
        /// <summary>
        /// Numeric settings values: 1 selects arrow keys. For rotation 2 selects IJKL. For movement
        /// 2 selects IJKL and 3 selects WASD. Any other value disables that set of keys.
        /// </summary>
        private int mRotateKeyBinding;
        private int mMovementKeyBinding;
        private bool mMouseLookEnabled = true;
        private bool mRunning = false;
        private bool mHideMouseCursor = true;
        private MouseSmoother mMouseSmoother;
        private float mTreeCue;
        private DebugTeleporter mDebugTeleporter;
        private Oscillator mUphillStruggleOscillator;
        /// <summary>
        /// Run energy builds when walking downhill and is spent uphill. Suppression is set to 1 by
        /// collisions or by being near sea level. Their clamped difference is the slope speed bonus
        /// from CalcCurrentRunEnergy.
        /// </summary>
        private float mCurrentRunEnergy;
        private float mCurrentRunSuppression;
        /// <summary>
        /// Camera wobble multiplier: 1 at a field of view of 120 or wider, falling to .5 at 50 or
        /// narrower.
        /// </summary>
        private float mCameraWobbleScale = 1f;
        private FiniteStateMachine<State> mMovementModeFsm;
        /// <summary>
        /// Horizontal unit vectors of facing and of facing plus 90 degrees. They are rebuilt at the
        /// top of each Update before the state machine runs, so movement in a frame uses the facing
        /// from the start of that frame.
        /// </summary>
        private Vector3f mAheadVec;
        private Vector3f mRightVec;
        /// <summary>
        /// Latch so standing in a tower doorway teleports once. It clears only after a frame where
        /// no tower qualifies.
        /// </summary>
        private bool mDoneTeleport;
        /// <summary>
        /// Copied every Update from whether the matching divine effect is above zero.
        /// </summary>
        private bool mAnimalStealthMode;
        private bool mAnimalFriendMode;
        /// <summary>
        /// Counts mouse warps since the last resize. The first MOUSE_WARPS_UNTIL_INPUT_OK frames of
        /// mouse movement are discarded, because the warp itself shows up as a cursor jump.
        /// </summary>
        private int mMouseWarpsDone = 0;
        private const int MOUSE_WARPS_UNTIL_INPUT_OK = 2;
        /// <summary>
        /// Exponentially smoothed keyboard yaw and pitch, in radians per frame, carried between
        /// frames by KeyboardRotate.
        /// </summary>
        private float mSmoothedKeyboardRotateX;
        private float mSmoothedKeyboardRotateY;
        public bool Sleeping
        {
            get;
            private set;
        }
        /// <summary>
        /// Countdown towards a full star pulse. UpdatePulseEffect brightens the pulse quadratically
        /// as it runs down from MAX_TIME_UNTIL_STAR_PULSE.
        /// </summary>
        private float mTimeUntilStarPulse = 10f;
        private const float MAX_TIME_UNTIL_STAR_PULSE = 10f;
        /// <summary>
        /// One-frame request to triple input speed. GetPlayerInputMove clears it each time, so
        /// SetTemporaryRun must be called every frame the boost should last.
        /// </summary>
        private bool mTempRunFlag;

        /// <summary>
        /// Strafe (X) and forward (Y) input, each built from keys, mouse buttons and the left
        /// stick, limited to length 1.
        /// </summary>
        private Vector2f mCombinedMovementInputVector;
        /// <summary>
        /// Auto-walk pushes forward input to 1 until a forward or backward input cancels it.
        /// </summary>
        private bool mAutoWalkToggle;
        private float mTimeSinceMoveInput;
        /// <summary>
        /// Smoothed right-stick vector used for joypad turning.
        /// </summary>
        private Vector2f mSmoothedRotateStick = new Vector2f();
        /// <summary>
        /// Height the body is currently lifted above where it would otherwise stand while floating
        /// upwards. Any value above .0001 counts as floating.
        /// </summary>
        private float mFeetToGroundDist = 0f;
        /// <summary>
        /// Zero means grounded. Values up to 1 are a fraction of the cloud layer top height. Each
        /// unit above 1 adds 16 units above the cloud top.
        /// </summary>
        private float mFloatUpwardsMinZ;
        private float mDebugRunMultiplier = 10f;
        /// <summary>
        /// Ground velocity is capped at this length after smoothing.
        /// </summary>
        private float mMaxXYSpeed = 6f;

        // End of scene control
        private bool mQuitState = false;

        /// <summary>
        /// Read elsewhere to end the scene. CheckUserQuit and UpdateQuitting set it.
        /// </summary>
        public bool QuitRequest
        {
            get { return mQuitRequest; }
            set { mQuitRequest = value; }
        }

        /// <summary>
        /// Registers the six movement states in the order of their update, enter and exit
        /// delegates, then enters startState. The StartIntro, StartSitting and ExitSitting routines
        /// sit in the enter and exit slots.
        /// </summary>
        private void InitStates(State startState)
        {
            mMovementModeFsm = new FiniteStateMachine<State>();
            mMovementModeFsm.AddState(new PlayerState(State.EyesClosed, UpdateEyesClosed, null, null));
            mMovementModeFsm.AddState(new PlayerState(State.Intro, MovementIntro, StartIntro, null));
            mMovementModeFsm.AddState(new PlayerState(State.Quitting, UpdateQuitting, null, null));
            mMovementModeFsm.AddState(new PlayerState(State.OnFoot, MovementOnFoot, null, null));
            mMovementModeFsm.AddState(new PlayerState(State.Sitting, MovementSitting, StartSitting, ExitSitting));
            mMovementModeFsm.AddState(new PlayerState(State.EnteringSeasonPortal, MovementEnteringSeasonPortal, null, null));

            (mMovementModeFsm.States[State.EyesClosed] as PlayerState).EnableNormalAudio = false;
            (mMovementModeFsm.States[State.Intro] as PlayerState).EnableNormalAudio = false;
            (mMovementModeFsm.States[State.Quitting] as PlayerState).EnableNormalAudio = false;

            mMovementModeFsm.Transition(startState);
        }

        /// <summary>
        /// Prepares the intro walk. The opening sound is re-armed, and the player faces along the
        /// (1, 1) diagonal, set 18 units back from the first land along that line.
        /// </summary>
        private void StartIntro(PlayerState state)
        {
            mPlayedOpeningSound = false;
            mIntroToMapVector = new Vector2f(1f, 1f);
            mIntroToMapVector.Normalize();
            SetFacingAngleFromVector(mIntroToMapVector);

            SetIntroPos(18f);

            mStartedCloudReveal = false;
        }

        /// <summary>
        /// Walks from the world origin along mIntroToMapVector in steps of 1 unit, for at most
        /// WorldSize steps, until the terrain rises above UvMargin. The player is then placed
        /// distFromMap units back along the same line. If no land is found, the walk stops after
        /// WorldSize steps and the player is placed relative to that point.
        /// </summary>
        private void SetIntroPos(float distFromMap)
        {
            Vector2f origin = new Vector2f(0f, 0f);
            int i;
            for (i = 0; i < World.WorldSize; i++)
            {
                float th = World.GetTerrainHeight(origin.X, origin.Y);
                if (th > UvMargin)
                {
                    break;
                }
                origin += mIntroToMapVector * 1f;
            }

            Vector2f newPos = origin - mIntroToMapVector * distFromMap;
            SetPosOnTerrain(newPos);
        }

        private bool mPlayedOpeningSound;

        /// <summary>
        /// Intro movement in the sea. Input is bent towards the island, and the state moves to
        /// OnFoot as soon as the terrain under the player rises above .0001.
        /// </summary>
        private State MovementIntro(PlayerState state, float time)
        {
            if (!mPlayedOpeningSound)
            {
                World.AudioManager.Cue("open eyes", 1.0f);
                mPlayedOpeningSound = true;
            }

            World.AudioManager.Cue("water sfx", 1f);

            // Turning runs before reading movement, so the new camera facing is used for this
            // frame's movement direction.
            DoPlayerInputRotate(time);
            Vector2f iv = GetPlayerInputMove(time);

            float inputLength = iv.Length;
            // Adds the island direction at the same strength as the input, then shrinks the sum
            // back to the input length. Input straight at the island or sideways keeps length 1:
            // sideways becomes a 45 degree heading towards land. Input straight away from the
            // island cancels to zero, so the player cannot swim off.
            if (inputLength > 0)
            {
                iv += mIntroToMapVector * inputLength;
                float newLength = iv.Length;
                if (newLength > inputLength)
                {
                    iv *= inputLength / newLength;
                }
            }

            // Cheat-only speed boost of mDebugRunMultiplier (10x) while a shift key or the right
            // shoulder is held.
            if (SpeedChangeKeyHeld() && ProteusGame.CheatKeysEnabled)
            {
                iv *= mDebugRunMultiplier;
            }

            float finalResponse = .1f;
            // Each frame velocity moves 10% of the way to the requested input.
            mVelXY = iv * finalResponse + mVelXY * (1.0f - finalResponse);
            mVelXY *= World.DivineAdministrator.GetPlayerSpeedChange();

            Vector3f newPos = Position + new Vector3f(mVelXY * time * 1f, 0f);
            SetPosOnTerrain(newPos.X, newPos.Y);

            // Latches once the player looks at land 10 units ahead, or the C cheat key is pressed.
            if (!mStartedCloudReveal)
            {
                if (ProteusGame.CheatKeyJustPressed(Key.C) || PointAheadIsOnLand(10f))
                {
                    mStartedCloudReveal = true;
                }
            }

            CheckUserQuit();

            // SetPosOnTerrain puts Z on the terrain, so any height above .0001 means the player
            // has reached land.
            if (Position.Z > .0001f)
            {
                return State.OnFoot;
            }

            return state.Name;
        }

        /// <summary>
        /// Entering Sitting starts the Lowering blend with a full mSitDownTime timer.
        /// </summary>
        private void StartSitting(PlayerState state)
        {
            mSitState = SitState.Lowering;
            mSitCountdown = mTimeUntilSit;
            mSitStateTimer = mSitDownTime;
        }

        /// <summary>
        /// Restores full standing height whatever sit phase was interrupted, such as by a season
        /// change forcing OnFoot.
        /// </summary>
        private void ExitSitting(PlayerState state)
        {
            CurrentSizeScale = 1f;
        }

        /// <summary>
        /// Sitting keeps turning active, but movement input only advances the sit phases. The
        /// phases run Lowering, then Sat, then Raising, or switch to Aborting when input arrives
        /// mid-lower.
        /// </summary>
        private State MovementSitting(PlayerState state, float time)
        {
            DoPlayerInputRotate(time);

            UpdateMoveInput(time);
            bool gotInput = !mCombinedMovementInputVector.IsZero();
            // Evaluated before this frame's height change, so the switch back to OnFoot happens on
            // the frame after the scale reaches .99.
            bool reachedStanding = CurrentSizeScale >= 0.99f;

            mSitStateTimer -= time;
            switch (mSitState)
            {
                case SitState.Lowering:
                    {
                        // Fraction of the lowering time elapsed, from 0 to 1. The height scale
                        // goes 1 to .5 along a sigmoid, and halfway through (t = .5) it sits at
                        // whatever the sigmoid returns for .5.
                        float t = (mSitDownTime - mSitStateTimer) / mSitDownTime;
                        t = Utils.Sigmoid(t);
                        CurrentSizeScale = Utils.Lerp(1f, mSitHeightScale, t);
                        if (mSitStateTimer < 0f)
                        {
                            mSitState = SitState.Sat;
                        }
                        else if (gotInput)
                        {
                            mSitState = SitState.Aborting;
                        }
                    } break;
                case SitState.Sat:
                    // Standing up is triggered by any movement input, or by the floating-upwards
                    // effect lifting the player off the ground.
                    if (gotInput || FloatingAboveGround())
                    {
                        mSitState = SitState.Raising;
                        mSitStateTimer = mSitGetUpTime;
                    }
                    break;
                case SitState.Raising:
                    {
                        // Same eased blend as Lowering, reversed from .5 back to 1 over
                        // mSitGetUpTime (.75 s).
                        float t = (mSitGetUpTime - mSitStateTimer) / mSitGetUpTime;
                        t = Utils.Sigmoid(t);
                        CurrentSizeScale = Utils.Lerp(mSitHeightScale, 1f, t);
                        if (reachedStanding)
                        {
                            return PlayerObject.State.OnFoot;
                        }
                    } break;
                case SitState.Aborting:
                    {
                        // Aborting rises from the current, partly lowered height at a steady 1 per
                        // second rather than replaying the eased curve. From .8 it takes about .2
                        // s.
                        float val = CurrentSizeScale;
                        Utils.StepTowards(ref val, 1f, 1f, 1f, time);
                        CurrentSizeScale = val;
                        if (reachedStanding)
                        {
                            return PlayerObject.State.OnFoot;
                        }
                    } break;
            }

            CheckUserQuit();

            return PlayerObject.State.Sitting;
        }

        /// <summary>
        /// True only while the floating-upwards effect is lifting the player above their natural
        /// height.
        /// </summary>
        private bool FloatingAboveGround()
        {
            return mFeetToGroundDist > .0001f;
        }

        /// <summary>
        /// Cmd+Q, or Escape together with Q, quits the game at once. Escape with left shift raises
        /// QuitRequest immediately. Escape alone darkens the eyes-closed overlay towards 1.25 and
        /// raises QuitRequest once it gets there. At .5 per second that takes 2.5 s from a clear
        /// screen, and releasing Escape lets the target fall back to 0.
        /// </summary>
        private void CheckUserQuit()
        {
            bool lMeta = Game.Keys.KeyHeld(Key.LeftMeta);
            bool rMeta = Game.Keys.KeyHeld(Key.RightMeta);
            if ((lMeta || rMeta) && Game.Keys.KeyHeld(Key.Q))
            {
                Game.Instance.Quit();
            }

            bool inUserQuitState = Game.Keys.KeyHeld(Key.Escape);
            if (inUserQuitState)
            {
                if (Game.Keys.KeyHeld(Key.LeftShift))
                {
                    // skip black-to-white phase to menu
                    QuitRequest = true;
                    return;
                }
                else if (Game.Keys.KeyHeld(Key.Q))
                {
                    Game.Instance.Quit();
                    return;
                }
                else
                {
                    mEyesClosedBlackoutLevelTarget = 1.25f;// darken screenBlackoutOverlay
                    if (EyesClosedBlackoutLevel >= 1.25f)
                    {
                        QuitRequest = true;
                    }
                }
            }
        }

        /// <summary>
        /// Samples the terrain dist units along the facing. Heights above 0 count as land.
        /// </summary>
        private bool PointAheadIsOnLand(float dist)
        {
            Vector3f pos = mAheadVec * dist + Position;
            float th = World.GetTerrainHeight(pos.X, pos.Y);
            return th > 0f;
        }

        /// <summary>
        /// Fades to black as the player walks past the corner distance of the square map. For a
        /// WorldSize of 256, the radius is 128 * 1.42 + 2 = 183.76. t rises from 0 there to 1 at
        /// 188.76, and the method reports true beyond 186.26. The darkness goes through
        /// IncreaseEyesClosedBlackoutLevel, so it cannot lower a darker request made by another
        /// routine this frame.
        /// </summary>
        private bool SetOceanBlackout()
        {
            const float CORNER_SQRT2 = 1.42f;

            Vector2f dirToCentre = new Vector2f(World.WorldSize * .5f, World.WorldSize * .5f) - Position.XY;
            float distToCentre = dirToCentre.Normalize();
            float blackoutRadius = World.WorldSize * .5f * CORNER_SQRT2 + 2;
            float blackoutRange = 5f;
            float t = Utils.Lerp(distToCentre, blackoutRadius, blackoutRadius + blackoutRange, 0f, 1f, true);
            IncreaseEyesClosedBlackoutLevel(t);

            const float BLACKOUT_THRESH = 0.5f;
            return t > BLACKOUT_THRESH;
        }

        /// <summary>
        /// Keeps the darkest of all requests made this frame. UpdateBlackoutLevel resets the target
        /// to 0 after using it.
        /// </summary>
        private void IncreaseEyesClosedBlackoutLevel(float level)
        {
            mEyesClosedBlackoutLevelTarget = Math.Max(level, mEyesClosedBlackoutLevelTarget);
        }

        /// <summary>
        /// Portal entry halves velocity each frame so the player glides to a stop. Input rotation
        /// still applies, and only LockToSeasonPortal or another transition leaves this state.
        /// </summary>
        private State MovementEnteringSeasonPortal(PlayerState state, float time)
        {
            mVelXY *= .5f;
            Vector3f newPos = Position + new Vector3f(mVelXY * time, 0f);
            if (ControlEnabled)
            {
                Position = newPos;
                DoPlayerInputRotate(time);
            }
            return State.EnteringSeasonPortal;
        }

        /// <summary>
        /// Normal walking. It marks tiles within 5 units as visited, walks, and respawns the player
        /// on the island once they are fully blacked out beyond the map edge. It switches to
        /// Quitting when SetQuitState was called, or to Sitting when Space or the A button is
        /// pressed.
        /// </summary>
        private State MovementOnFoot(PlayerState state, float time)
        {
            bool oceanBlackoutApplies = SetOceanBlackout();
            PaintVisitation(time, 5f);

            MapTile currentTile = World.GetTile(Position);
            DoStandardWalkingMovement(time, currentTile);
            Trample();

            // All three are needed: past the ocean radius, the overlay has actually reached full
            // black, and there is no map tile underfoot.
            if (oceanBlackoutApplies && EyesClosedBlackoutLevel > .999f && currentTile == null)
            {
                TeleportToRandomPlaceOnIsland();
            }

            if (mQuitState)
            {
                return State.Quitting;
            }

            CheckUserQuit();

            {
            if (KeyboardAction() || Game.ButtonAJustPressed)
            {
                if (!FloatingAboveGround())
                {
                    // Only allows sitting when nearly still, with a speed below about .316
                    // (squared speed under .1).
                    if (mVelXY.LengthSquared < .1f)
                    {
                        return PlayerObject.State.Sitting;
                    }
                }
            }
            }


            return State.OnFoot;
        }

        /// <summary>
        /// Puts the player at the centre of a random respawn tile with a random facing between -100
        /// and 100 degrees and a level head.
        /// </summary>
        private void TeleportToRandomPlaceOnIsland()
        {
            MapTile t = World.PickRandomRespawnTile();
            Teleport
            (
                t.GetCentrePos(),
                World.RNG.RandomInRange(-100f, 100f),
                0f
            );
        }

        /// <summary>
        /// Turns movement input into a capped, smoothed velocity. It then applies the blackout
        /// hold, the glass wall, and collisions with major objects on the current and neighbouring
        /// tiles, and finally snaps height to the terrain. Position changes only while
        /// ControlEnabled.
        /// </summary>
        private void DoStandardWalkingMovement(float time, MapTile tile)
        {
            float finalResponse = .1f;
            Vector2f vecInput = GetPlayerInputMove(time);
            Vector2f inputVelXY = ModifyMovementInput(vecInput, time);

            // Each frame velocity moves 10% towards the slope-adjusted input, then is limited to
            // mMaxXYSpeed (6).
            mVelXY = inputVelXY * finalResponse + mVelXY * (1.0f - finalResponse);
            if (mVelXY.Length > mMaxXYSpeed)
            {
                mVelXY.Length = mMaxXYSpeed;
            }

            // A full blackout (1) zeroes movement. A tower teleport therefore pins the player
            // until the blackout fades over 3 s.
            mVelXY *= (1f - BlackoutLevel);

            float currentSpeed = mVelXY.Length;
            // Speeds of .5 or less give 1 and speeds of 2 or more give 1.5, linear between. A
            // speed of 1.25 gives 1.25.
            mMovementTimeDilation = Utils.Lerp(currentSpeed, .5f, 2f, 1f, 1.5f, true);

            ModifyByGlassWall(ref mVelXY);

            float relativeSpeed = 1f;
            Vector3f newPos = Position + new Vector3f(mVelXY * time * relativeSpeed, 0f);
            {

                // Off-map positions have no tile, so collisions and the road flag are skipped
                // there.
                List<MapTile> nts = new List<MapTile>();
                if (tile != null)
                {
                    nts = tile.GetNeighbours(true);
                    nts.Add(tile);
                    mIsMovingAlongRoad = IsOnOrNearRoad(nts) && IsMoving();

                    // Any collision cancels the slope run bonus through full suppression, which
                    // then decays in ModifyMovementInput.
                    bool collided = ResolveCollisions(Position, ref newPos, nts);
                    if (collided)
                    {
                        mCurrentRunSuppression = 1f;
                    }
                }
            }

            // Near sea level the run bonus is also suppressed.
            if (Position.Z < UvMargin)
            {
                mCurrentRunSuppression = 1f;
            }

            newPos = UpdateVerticalMotion(time, newPos);

            if (ControlEnabled)
            {
                Position = newPos;
                DoPlayerInputRotate(time);
            }
        }

        /// <summary>
        /// Opening darkness. It plays water sounds, holds the overlay at 1.25, and moves to Intro
        /// once more than 1 s has been spent in the state.
        /// </summary>
        private State UpdateEyesClosed(PlayerState state, float time)
        {
            World.AudioManager.Cue("water sfx", 1f);
            mEyesClosedBlackoutLevelTarget = 1.25f;

            if (OpenEyesAtStartCheck(state))
            {
                return State.Intro;
            }
            else
            {
                return State.EyesClosed;
            }
        }

        private static bool OpenEyesAtStartCheck(PlayerState state)
        {
            if (state.TimeInState > 1f)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Keeps normal walking active, ignoring its state result, while the overlay darkens
        /// linearly from 0 to 1.25 over the first 6 s. QuitRequest is raised after
        /// QUIT_STATE_DURATION (12 s).
        /// </summary>
        private State UpdateQuitting(PlayerState state, float time)
        {
            MovementOnFoot(state, time);

            mEyesClosedBlackoutLevelTarget = Utils.Lerp(state.TimeInState, 0f, 6f, 0f, 1.25f, true);

            if (state.TimeInState > QUIT_STATE_DURATION)
            {
                QuitRequest = true;
            }

            return State.Quitting;
        }

        public AbstractStripePainting AbstractStripePainting
        {
            get { return mAbstractStripePainting; }
        }

        public float TimeSinceLastExplore
        {
            get { return mTimeSinceLastExplore; }
        }

        public float TreeCue
        {
            get { return mTreeCue; }
        }

        public int CarriedPackage
        {
            get { return mCarriedPackage; }
            protected set { mCarriedPackage = value; }
        }

        public float CarriedItemScreenPos
        {
            get { return mCarriedItemScreenPos; }
            private set { mCarriedItemScreenPos = value; }
        }

        public float MovementTimeDilation
        {
            get { return mMovementTimeDilation; }
        }

        public float BlackoutLevel
        {
            get { return mBlackoutLevel; }
            set { mBlackoutLevel = value; }
        }

        public float WhiteoutLevel
        {
            get { return mWhiteoutLevel; }
            set { mWhiteoutLevel = value; }
        }

        public float EyesClosedBlackoutLevel
        {
            get { return mEyesClosedBlackoutLevel; }
        }

        /// <summary>
        /// Gates all position writes and input rotation in the walking and portal states, and the
        /// cheat and invert keys in Update.
        /// </summary>
        public bool ControlEnabled
        {
            get;
            set;
        }

        public Vector2f VelXY
        {
            get { return mVelXY; }
        }

        public bool OnGround
        {
            get { return mOnGround; }
        }

        /// <summary>
        /// Called after a window resize and at construction. It restarts the warp grace period and
        /// asks Update to recentre the mouse datum on the window.
        /// </summary>
        public void OnResize()
        {
            mMouseWarpsDone = 0;
            pendingMouseAdjustment = true;
        }

        public bool MouseLookEnabled
        {
            get { return mMouseLookEnabled; }
            // Setting the value warps the cursor to the warp point whenever it is off the datum.
            set
            {
                mMouseLookEnabled = value;
                WarpMouse(); // if switching mouselook on, or switching off, always reposition mouse to middle of window
            }
        }

        public bool Running
        {
            get { return mRunning; }
        }

        public float CurrentRunEnergy
        {
            get { return mCurrentRunEnergy; }
        }

        /// <summary>
        /// Called from the constructor and again every Update, so changes to key-binding settings
        /// take effect on the next frame.
        /// </summary>
        public void RefreshFromSettings()
        {
            mMovementKeyBinding = (int)ProteusGame.ProteusInstance.Settings.GetNumber(SettingKey.MovementKeys);
            mRotateKeyBinding = (int)ProteusGame.ProteusInstance.Settings.GetNumber(SettingKey.RotateKeys);
        }

        /// <summary>
        /// A null postcard starts a new game in the Intro state with the player dropped onto the
        /// terrain at pos. A postcard restores the saved position, facing and head tilt and starts
        /// OnFoot with no eyes-closed darkness, with the celestial TimeFreeze set to 0.
        /// </summary>
        public PlayerObject(Vector3f pos, PostcardData pd, GameWorld world)
            : base(aidStand, pos, world)
        {
            mMouseSmoother = new MouseSmoother();
            mUphillStruggleOscillator = new Oscillator(1f, 1f, 0f);

            RefreshFromSettings();

            mAnimationDictionary.Clear();

            if (pd == null)
            {
                SetPosOnTerrain(pos.X, pos.Y);
                InitStates(State.Intro);
            }
            else
            {
                Position = pd.PlayerPos;
                FacingAngle = pd.PlayerFacing;
                HeadTiltAngle = pd.PlayerHeadTilt;
                InitStates(State.OnFoot);
                mEyesClosedBlackoutLevelTarget = mEyesClosedBlackoutLevel = 0f;
                world.CelestialSphere.TimeFreeze = 0f;
            }

            // Primes the mouse recentring for the first frame.
            OnResize();
        }

        public Vector3f AheadVec
        {
            get { return mAheadVec; }
        }

        public Vector3f RightVec
        {
            get { return mRightVec; }
        }

        /// <summary>
        /// Per-frame order matters. Facing vectors are built before the state machine so movement
        /// uses them. The state machine runs before UpdateBlackoutLevel so this frame's darkness
        /// targets are consumed. UpdateSunglare follows, so its whiteout starts fading the next
        /// frame. Floating, tower teleports and audio come last, using the final position.
        /// </summary>
        internal override void Update(float time)
        {
            mInvertY = ProteusGame.ProteusInstance.Settings.GetBool(SettingKey.InvertY);
            RefreshFromSettings();

            mAnimalFriendMode = World.DivineAdministrator.GetEffect(DivEff.AnimalFriendMode) > 0f;
            mAnimalStealthMode = World.DivineAdministrator.GetEffect(DivEff.AnimalStealthMode) > 0f;

            UpdateTrail();

            mAheadVec = new Vector3f(Utils.DegToRad(FacingAngle));
            mRightVec = new Vector3f(Utils.DegToRad(FacingAngle + 90f));

            UpdateMotionTendencyDir(time);

            // normal update
            UpdateViewFog(time);

            UpdateFovEffects();

            if (AbstractStripePainting != null)
            {
                AbstractStripePainting.Update(Position, time);
            }

            mMovementModeFsm.Update(time);

            UpdateBlackoutLevel(time);
            UpdateSunglare(time);

            // After a resize, the datum and warp point move to the window centre, computed from
            // the screen size halved.
            if (pendingMouseAdjustment)
            {
                {
                    Vector2i pos = Game.Mouse.Position;

                    mouseCentreX_Adjust = (short)pos.X;
                    mouseCentreY_Adjust = (short)Game.Mouse.Position.Y;
                }

                mouseCentreX_Datum = mouseCentreX_Warp = (short)(Game.Instance.ScreenWidth / 2);
                mouseCentreY_Datum = mouseCentreY_Warp = (short)(Game.Instance.ScreenHeight / 2);
                pendingMouseAdjustment = false;


            }

            if (ControlEnabled)
            {
                // Cheat mode creates the debug teleporter on first use. R teleports the player to
                // the camera position, nudged .01 down in Y.
                if (ProteusGame.CheatKeysEnabled)
                {
                    if (mDebugTeleporter == null)
                    {
                        mDebugTeleporter = new DebugTeleporter(World);
                    }
                    if (mDebugTeleporter != null)
                    {
                        mDebugTeleporter.Update(this);
                    }

                    if (ProteusGame.CheatKeyJustPressed(Key.R))
                    {
                        Vector3f pos = World.RtGameCamera.Position;
                        pos.Y -= .01f;
                        Teleport(pos);
                    }
                }

                // Y toggles inverted pitch for both mouse and keys when no divine administrator is
                // active. The setting is read back at the start of the next Update.
                if (!World.DivineAdministrator.Active && Game.Keys.KeyJustPressed(Key.Y))
                {
                    ProteusGame.ProteusInstance.Settings.Toggle(SettingKey.InvertY);
                }
            }

            // Floating keeps the player at least at floatingZ. A min Z of .5 targets half the
            // cloud top. A min Z of 1.5 targets the cloud top plus 8 units. The lift made this
            // frame is stored as mFeetToGroundDist, which drives FloatingAboveGround.
            if (mFloatUpwardsMinZ > 0f)
            {
                float floatingZ;
                if (mFloatUpwardsMinZ > 1f)
                {
                    floatingZ = World.CloudLayer.GetCloudLayerTop() + (mFloatUpwardsMinZ - 1f) * 16f;
                }
                else
                {
                    floatingZ = mFloatUpwardsMinZ * World.CloudLayer.GetCloudLayerTop();
                }
                mFeetToGroundDist = Math.Max(0f, floatingZ - Position.Z);
                Position += new Vector3f(0f, 0f, mFeetToGroundDist);
            }
            else
            {
                mFeetToGroundDist = 0f;
            }

            MapTile currentTile = World.GetTile(Position);

            // Neighbour list for teleport and audio checks: the tile's neighbours plus the tile
            // itself, or empty off the map.
            List<MapTile> nts = new List<MapTile>();
            if (currentTile != null)
            {
                nts = currentTile.GetNeighbours(true);
                nts.Add(currentTile);
            }

            DoTowerTeleport(nts);

            if ((mMovementModeFsm.CurrentState as PlayerState).EnableNormalAudio)
            {
                DoAudioCues(currentTile, nts, time);
            }
        }

        private void Teleport(Vector3f pos)
        {
            Teleport(pos, FacingAngle, HeadTiltAngle);
        }

        /// <summary>
        /// Moves to pos, then re-snaps height to the terrain at the new XY, so only the horizontal
        /// part of pos is kept. The world is then notified of the teleport.
        /// </summary>
        private void Teleport(Vector3f pos, float facingAngle, float headTiltAngle)
        {
            Position = pos;
            SetPosOnTerrain(Position.XY);
            FacingAngle = facingAngle;
            HeadTiltAngle = headTiltAngle;
            World.OnPlayerTeleport();
        }

        public float CameraWobbleScale
        {
            get { return mCameraWobbleScale; }
        }

        /// <summary>
        /// A field of view of 120 or more gives a wobble of 1, 50 or less gives .5, and it is
        /// linear between.
        /// </summary>
        private void UpdateFovEffects()
        {
            float fov = World.RtGameCamera.FOV;
            mCameraWobbleScale = Utils.Lerp(fov, 120f, 50f, 1f, .5f, true);
        }

        /// <summary>
        /// While floating upwards no tower can be entered. Otherwise the first qualifying tower
        /// nearby sends the player to its partner, and only once per entry thanks to mDoneTeleport.
        /// </summary>
        private void DoTowerTeleport(List<MapTile> neighbours)
        {
            if (mFloatUpwardsMinZ > 0f)
            {
                // cannot  go in anything at this point.
                return;
            }

            WorldObject teleportSender = CheckTowerTeleport(neighbours);

            if (teleportSender != null)
            {
                if (!mDoneTeleport)
                {
                    mDoneTeleport = true;
                    DoTowerTeleportFrom(teleportSender);
                }
            }
            else
            {
                mDoneTeleport = false;
            }
        }

        /// <summary>
        /// Keeps the same offset from the destination tower that the player had from the source
        /// one, then blacks the screen out. If no partner tower is found, nothing happens.
        /// </summary>
        private void DoTowerTeleportFrom(WorldObject teleportSender)
        {
            WorldObject dest = World.InterestingObjectManager.FindOtherTower(teleportSender);
            if (dest != null)
            {
                Vector3f diff = Position - teleportSender.Position;
                Teleport(dest.Position + diff);
                BlackoutLevel = 1.0f;
            }
        }

        /// <summary>
        /// Checks only tiles whose major object is a Broch, in list order. The first one that
        /// passes CheckTowerTeleport wins.
        /// </summary>
        private WorldObject CheckTowerTeleport(List<MapTile> neighbours)
        {
            for (int i = 0; i < neighbours.Count; i++)
            {
                WorldObject obj = neighbours[i].MajorObject;
                if (obj is Broch)
                {
                    bool result = CheckTowerTeleport(obj);
                    if (result)
                    {
                        return obj;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The player must have a nearly level head (|tilt| up to .25), stand within .75 of the
        /// tower centre horizontally, be within .3 of one of its axes, and face it with a dot
        /// product above .8, about 37 degrees. Standing exactly on the centre (distance 0) never
        /// qualifies.
        /// </summary>
        private bool CheckTowerTeleport(WorldObject obj)
        {
            if (Math.Abs(HeadTiltAngle) > .25f)
            {
                return false;
            }

            Vector3f diff = obj.Position - Position;
            Vector2f CentreOffset = diff.XY;
            float dist = CentreOffset.Length;
            if (dist > 0f && dist < .75f)
            {
                if (Math.Abs(CentreOffset.X) < .3f || Math.Abs(CentreOffset.Y) < .3f)
                {
                    CentreOffset /= dist;
                    float dotProd = CentreOffset.DotProduct(AheadVec.XY);
                    if (dotProd > .8f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void UpdateViewFog(float time)
        {
            float viewFog = GetCurrentViewFog();
            World.Fog.UpdateViewFog(viewFog, time);
        }

        /// <summary>
        /// Fog only appears in the cloud layer's normal state, while raining, and below the clouds.
        /// It adds .2 for cloud here, .5 for cloud 2 units ahead, .1 for each of the two points 2
        /// ahead and 2 to each side, and .1 for cloud 4 ahead, so the most it can reach is 1.
        /// </summary>
        private float GetCurrentViewFog()
        {
            if (World.CloudLayer.IsInNormalState())
            {
                if (World.CloudLayer.IsRaining())
                {
                    if (!World.CloudLayer.IsAboveClouds(Position.Z))
                    {
                        float ViewFogForward = 2f;
                        float fog = 0;
                        if (World.CloudLayer.CloudCoverAtPos(Position))
                        {
                            fog += .2f;
                        }
                        if (World.CloudLayer.CloudCoverAtPos(Position + mAheadVec * ViewFogForward))
                        {
                            fog += .5f;
                        }
                        if (World.CloudLayer.CloudCoverAtPos(Position + mAheadVec * ViewFogForward + mRightVec * ViewFogForward))
                        {
                            fog += .1f;
                        }
                        if (World.CloudLayer.CloudCoverAtPos(Position + mAheadVec * ViewFogForward - mRightVec * ViewFogForward))
                        {
                            fog += .1f;
                        }
                        if (World.CloudLayer.CloudCoverAtPos(Position + mAheadVec * ViewFogForward * 2f))
                        {
                            fog += .1f;
                        }

                        return fog;
                    }
                }
            }
            return 0f;
        }

        /// <summary>
        /// The package timer maps 0 to 5 s remaining onto .05 to .25 of the minimum head angle.
        /// Tilting down past that angle shows the item. Being in a town, on a road, or showing the
        /// item refills the timer, and letting it run out drops the package.
        /// </summary>
        private void UpdateCarriedItem(float time)
        {
            float packageTimeRatio = Utils.Lerp(mTimeUntilForgetPackage, 0f, mMaxTimeUntilForgetPackage, .05f, .25f, true);

            // left hand
            CarriedItemScreenPos = Utils.Lerp(HeadTiltAngle, WorldObject.mMinHeadAngle, WorldObject.mMinHeadAngle * packageTimeRatio, 1f, 0f, true);

            if (CarriedPackage != -1)
            {
                mTimeUntilForgetPackage -= time;

                MapTile currentTile = World.GetTile(Position);
                if (currentTile.Region.Town != null || CarriedItemScreenPos > .01 || mIsMovingAlongRoad)
                {
                    mTimeUntilForgetPackage = mMaxTimeUntilForgetPackage;
                }

                if (mTimeUntilForgetPackage < 0.0f)
                {
                    RemovePackage();
                }
            }
        }

        /// <summary>
        /// True when any tile in the list carries a road terrain addition. An empty list gives
        /// false.
        /// </summary>
        private bool IsOnOrNearRoad(List<MapTile> nts)
        {
            foreach (MapTile nt in nts)
            {
                if (nt.TerrainAddition.IsRoad())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps the celestial time-of-day name to a value from -3 (night) to 1 (noon and just
        /// after). Unknown names give 0.
        /// </summary>
        private int GetTimeOfDayTemperatureFactor()
        {
            switch (World.CelestialSphere.CurrentTimeOfDay)
            {
                case "postMidnight":
                    return -3;
                case "dawn1":
                    return -3;
                case "dawn2":
                    return -2;
                case "dawn3":
                    return -1;
                case "preNoon":
                    return 0;
                case "noon":
                    return 1;
                case "postNoon":
                    return 1;
                case "dusk1":
                    return 0;
                case "dusk2":
                    return -1;
                case "dusk3":
                    return -2;
                case "preMidnight":
                    return -3;
                case "midnight":
                    return -3;
                default:
                    return 0;
            }
        }

        #region collisions

        /// <summary>
        /// Horizontal position is kept and height is set to the terrain at the new XY, so walking
        /// always follows the ground.
        /// </summary>
        private Vector3f UpdateVerticalMotion(float time, Vector3f newPos)
        {
            float terrainZ = World.GetTerrainHeight(newPos.X, newPos.Y);

            newPos.Z = terrainZ;

            return newPos;
        }

        /// <summary>
        /// Every major object on the listed tiles whose top is above the old foot height may push
        /// newPos back. The |= keeps looping, so each object adjusts the position already corrected
        /// by earlier ones, and one hit is enough to report a collision.
        /// </summary>
        private bool ResolveCollisions(Vector3f oldPos, ref Vector3f newPos, List<MapTile> neighbours)
        {
            bool collided = false;
            foreach (MapTile tile in neighbours)
            {
                WorldObject wo = tile.MajorObject;
                if (wo != null)
                {
                    float top = wo.Position.Z + wo.Height;
                    if (oldPos.Z < top)
                    {
                        collided |= wo.PreventEntry(oldPos, ref newPos);
                    }
                }
            }
            return collided;
        }

        #endregion

        /// <summary>
        /// Turns on time skipping and sets the alarm a random 4 to 7 units of future time from now,
        /// through the celestial sphere.
        /// </summary>
        private void FallAsleep()
        {
            Sleeping = World.TimeSkipEnabled = true;

            float nightDelay = World.RNG.RandomInRange(4f, 7);
            float futureTime;
            int futureDay = World.CelestialSphere.GetFutureTime(out futureTime, 0, nightDelay);
            mAlarmClock.Set(futureDay, futureTime);
        }

        private void WakeUp()
        {
            Sleeping = World.TimeSkipEnabled = false;
        }

        private void Trample()
        {
        }

        /// <summary>
        /// Mirror the divine effects as refreshed at the start of Update.
        /// </summary>
        public bool AnimalStealthMode
        {
            get { return mAnimalStealthMode; }
        }

        public bool AnimalFriendMode
        {
            get { return mAnimalFriendMode; }
        }

        /// <summary>
        /// Builds the ambient mix from the tiles around the player: trees, blossom, herbs, terrain
        /// paint, shore and road counts, footsteps and weather. Volumes shrink with the MutePlants
        /// and MuteTerrain divine effects and, for some layers, with the night factor. Nothing
        /// plays while floating upwards.
        /// </summary>
        private void DoAudioCues(MapTile tile, List<MapTile> neighbours, float deltaTime)
        {
            // no point doing audio cues while floating away.
            if (mFloatUpwardsMinZ > 0f)
            {
                return;
            }

            float rainVolume = 1f;

            float plantVolume = 1f - World.DivineAdministrator.GetEffect(DivEff.MutePlants);
            float terrainVolume = 1f - World.DivineAdministrator.GetEffect(DivEff.MuteTerrain);

            // autumn vignette check.
            if (tile != null)
            {
                // A region's autumn vignette can cue its own sound whenever it reports a cue for
                // the current hour.
                VignetteInfo vi = tile.Region.AutumnVignetteInfo;
                if (vi != null)
                {
                    if (vi.GetCueForTime(World.CelestialSphere.CurrentHour))
                    {
                        World.AudioManager.Cue(vi.SoundCue, 1f);
                    }
                }
            }

            World.InterestingObjectManager.UpdateAudio(deltaTime);

            World.CloudLayer.UpdateInCloudAudio();

            bool aboveCloudsBeforeSynth = World.CloudLayer.IsAboveClouds(Position.Z);
            // At full night factor (1) the background and plant layers are silent. At 0 they play
            // at full volume.
            float fadeAudioDueToCelestialUpdate = 1f - World.VignetteManager.EffectiveNighttimeFactor;
            if (!aboveCloudsBeforeSynth)
            {
                Vector3f curPos = Position;
                if (curPos.Z > 0f)
                {
                    World.AudioManager.Cue("background sfx", 1f * terrainVolume);
                    World.AudioManager.Cue("background", fadeAudioDueToCelestialUpdate * terrainVolume);
                }
            }

            World.AudioManager.Cue("background B", fadeAudioDueToCelestialUpdate * terrainVolume);

            if (tile != null)
            {
                float blossomCount = 0f;
                float treeCount = 0f;
                float oceanCount = 0f;
                float pathCount = 0f;

                Dictionary<string, float> plantCues = new Dictionary<string, float>();
                Dictionary<string, float> terrainCues = new Dictionary<string, float>();

                // Tallies each cue across the neighbour list. A herb name is looked up in the
                // world database, and its cue is skipped when the herb is hidden in the current
                // season.
                for (int i = 0; i < neighbours.Count; i++)
                {
                    MapTile nt = neighbours[i];

                    if (nt.TreeName != null && nt.TreeName != "")
                    {
                        treeCount += 1.0f;

                        Tree tree = nt.MajorObject as Tree;
                        if (tree != null && tree.ShedsBlossom)
                        {
                            blossomCount += 1.0f;
                        }
                    }

                    foreach (string herbName in nt.HerbNames)
                    {
                        WDBI_Herb herbData = World.WorldDatabase.GetItem(herbName) as WDBI_Herb;
                        string cueName = herbData.SoundCue;
                        if (cueName != null && !herbData.HideInSeasons[World.CurrentSeason])
                        {
                            if (plantCues.ContainsKey(cueName))
                            {
                                plantCues[cueName] += 1.0f;
                            }
                            else
                            {
                                plantCues[cueName] = 1.0f;
                            }
                        }
                    }

                    string newTerrainCue = null;
                    TerrainPaintData ptd = nt.TerrainPaintData;
                    newTerrainCue = ptd.AudioCue;

                    if (newTerrainCue != null)
                    {
                        if (terrainCues.ContainsKey(newTerrainCue))
                        {
                            terrainCues[newTerrainCue] += 1.0f;
                        }
                        else
                        {
                            terrainCues[newTerrainCue] = 1.0f;
                        }
                    }

                    // These two checks test the centre tile, not the neighbour, so each loop pass
                    // adds one when the player's own tile is beach or ocean, or a road.
                    if (tile.Terrain == "beach" || tile.Terrain == "ocean")
                    {
                        oceanCount += 1.0f;
                    }

                    if (tile.TerrainAddition == TerrainAdditionType.Road)
                    {
                        pathCount += 1.0f;
                    }
                }

                DoAudioCuesMemorial(tile, neighbours, deltaTime);

                // trees
                {
                    const float maxTreeTrigger = 1f;
                    // One tree anywhere nearby already gives a full cue, because the trigger is 1.
                    mTreeCue = Utils.Clamp(treeCount / maxTreeTrigger, 0f, 1f);
                    World.AudioManager.Cue("trees", mTreeCue * plantVolume);
                }

                {
                    const float maxTreeBlossomTrigger = 1f;
                    float blossomCue = Utils.Clamp(blossomCount / maxTreeBlossomTrigger, 0f, 1f);
                    World.AudioManager.Cue("blossom", blossomCue * plantVolume);
                }

                // plants
                const float maxPlantTrigger = 4f;
                // Each plant cue becomes count divided by 4, capped at 1. Two tiles with the same
                // herb give .5.
                ApplyPlantAudioRules(plantCues, maxPlantTrigger);

                foreach (KeyValuePair<string, float> pair in plantCues)
                {
                    World.AudioManager.Cue(pair.Key, pair.Value * plantVolume * fadeAudioDueToCelestialUpdate);
                }

                // terrain
                if (terrainCues.Count > 1)
                {
                    terrainCues.Remove("ocean");
                }
                else
                {
                    TerrainPaintData ptd = tile.TerrainPaintData;
                    if (ptd.AudioCue != null)
                    {
                        World.AudioManager.Cue("terrain_" + ptd.AudioCue, 1f * terrainVolume);
                    }
                    else
                    {
                        World.AudioManager.Cue("terrain_" + ptd.Name, 1f * terrainVolume);
                    }
                }

                // Each terrain cue scales with how many listed tiles carry it, reaching full
                // volume at 8.
                const float maxTerrainTrigger = 8;
                foreach (KeyValuePair<string, float> pair in terrainCues)
                {
                    float val = Utils.Clamp(pair.Value / maxTerrainTrigger, 0f, 1f);
                    World.AudioManager.Cue("terrain_" + pair.Key, val * terrainVolume);
                }

                // ocean
                const float maxShoreTrigger = 8;
                float oceanCue = Utils.Clamp(oceanCount / maxShoreTrigger, 0f, 1f);
                World.AudioManager.Cue("water sfx", oceanCue);

                if (IsMoving())
                {
                    // path
                    if (pathCount > 1f)
                    {
                        World.AudioManager.Cue("path", 1f * terrainVolume);
                    }

                    Vector3f curPos = Position;
                    if (curPos.Z > 0f)
                    {
                        // footsteps
                        float fadeCue = Utils.Lerp(Position.Z, 5.75f, 6.25f, 1f, 0f, true);
                        World.AudioManager.Cue("moving", fadeCue * terrainVolume);
                    }
                }
            }
            else
            {
                World.AudioManager.Cue("terrain_ocean", 1f * terrainVolume);
                World.AudioManager.Cue("water sfx", 1f);
            }

            // Weather
            {
                Vector3f curPos = Position;
                // Rain or snow is heard only under cloud cover and below the cloud layer. Rain
                // drops are added when ShouldHearRainDrops agrees.
                if (World.CloudLayer.CloudCoverAtPos(curPos) && !World.CloudLayer.IsAboveClouds(curPos.Z))
                {
                    if (World.CloudLayer.Precipitation == Precipitation.Rain)
                    {
                        World.AudioManager.Cue("rain sfx", 1f * rainVolume);

                        if (ShouldHearRainDrops())
                        {
                            World.AudioManager.Cue("rain drops", 1f * rainVolume);
                        }
                    }
                    else if (World.CloudLayer.Precipitation == Precipitation.Snow)
                    {
                        World.AudioManager.Cue("snow", World.CloudLayer.GetPreciptationSoundLevel() * terrainVolume);
                    }
                }
            }
        }

        /// <summary>
        /// Counts memorial, bonfire and spirit statue objects on the centre tile (index -1) and
        /// each listed tile. Spirit statues or an active vignette pulse drive the star pulse. A
        /// memorial with the unique grave flower on the centre tile cues the melancholy sound.
        /// </summary>
        private void DoAudioCuesMemorial(MapTile tile, List<MapTile> neighbours, float deltaTime)
        {
            // gate audio stuff
            int bonfireTriggerCount = 0;
            int memorialTriggerCount = 0;
            int spiritStatueTriggerCount = 0;
            bool seenUniqueFlower_Graveyard = false;

            for (int i = -1; i < neighbours.Count; i++)
            {
                WorldObject major = i < 0 ? tile.MajorObject : neighbours[i].MajorObject;
                if (major != null)
                {
                    if (major is Memorial)
                    {
                        memorialTriggerCount++;
                        if (tile.HerbNames.Contains("uniqueflower_grave"))
                        {
                            seenUniqueFlower_Graveyard = true;
                        }
                    }
                    else if (major is Bonfire)
                    {
                        bonfireTriggerCount++;
                    }
                    else if (major is SpiritStatue)
                    {
                        spiritStatueTriggerCount++;
                    }
                }
            }

            if (spiritStatueTriggerCount > 0 || World.VignetteManager.VignetteStarPulse > 0f) // star pulse
            {
                // The countdown is forced to 0 every such frame, so UpdatePulseEffect sees it run
                // out and gives a full pulse whenever the celestial sphere reports pulse time.
                mTimeUntilStarPulse = 0f;
                UpdatePulseEffect(deltaTime);
            }
            else
            {
                World.CelestialSphere.SetStarPulse(0f);
            }

            if (memorialTriggerCount > 0)
            {
                if (seenUniqueFlower_Graveyard)
                {
                    World.AudioManager.Cue("melancholy2", 1.0f);
                }
            }
        }

        /// <summary>
        /// Orders cue names from strongest to weakest by insertion, with ties kept in dictionary
        /// order. Each value is then clamped to 0 up to maxInputClamp and divided by it, so with a
        /// clamp of 4, counts 2, 5 and 1 become .5, 1 and .25.
        /// </summary>
        private void ApplyPlantAudioRules(Dictionary<string, float> plantCues, float maxInputClamp)
        {
            List<string> plantsSortedByCueStrength = new List<string>();
            bool inserted;
            int j;
            foreach (string s in plantCues.Keys)
            {
                if (plantsSortedByCueStrength.Count == 0)
                {
                    plantsSortedByCueStrength.Add(s);
                    continue;
                }

                inserted = false;
                for (j = 0; j < plantsSortedByCueStrength.Count; j++)
                {
                    if (plantCues[s] > plantCues[plantsSortedByCueStrength[j]])
                    {
                        plantsSortedByCueStrength.Insert(j, s);
                        inserted = true;
                        break;
                    }
                }

                if (!inserted)
                {
                    plantsSortedByCueStrength.Add(s);
                }
            }

            float cueFactor = 1f;
            // 0.0 <= cueFactor <= 1.0

            for (j = 0; j < plantsSortedByCueStrength.Count; j++)
            {
                string cue = plantsSortedByCueStrength[j];
                float raw = Utils.Clamp(plantCues[cue], 0f, maxInputClamp);
                float shifted = raw / maxInputClamp;
                plantCues[cue] = shifted * cueFactor;
            }
        }

        private void DoPoppyEffects(float uniqueFlowerCue)
        {
            const float MAX_DESIRED_EFFECT = 1f;
            float goalEffect = MAX_DESIRED_EFFECT * uniqueFlowerCue;
        }

        /// <summary>
        /// When not floating, the pulse brightens as .25 * (1 - remaining / 10) squared while the
        /// countdown runs, so 5 s left gives .0625, and jumps to 1 when it ends. Outside pulse time
        /// the countdown refills once the effect has dimmed below .25. Winter forces 0, and autumn
        /// uses the vignette pulse instead.
        /// </summary>
        private void UpdatePulseEffect(float timeDelta)
        {
            if (!FloatingAwayBegun())
            {
                float val = 0f;
                if (World.CelestialSphere.IsStarPulseTime())
                {
                    mTimeUntilStarPulse -= timeDelta;
                    if (mTimeUntilStarPulse < 0f)
                    {
                        val = 1f;
                    }
                    else
                    {
                        val = 1 - mTimeUntilStarPulse / MAX_TIME_UNTIL_STAR_PULSE;
                        val *= val;
                        val *= .25f;
                    }
                }
                else if (World.CelestialSphere.StarPulseEffect < .25f) // else dimming
                {
                    mTimeUntilStarPulse = MAX_TIME_UNTIL_STAR_PULSE;
                }

                if (World.CurrentSeason == Seasons.Winter)
                {
                    val = 0f;
                }
                else if (World.CurrentSeason == Seasons.Autumn)
                {
                    val = World.VignetteManager.VignetteStarPulse;
                }

                
                World.CelestialSphere.SetStarPulse(val);
            }
            else
            {
                World.CelestialSphere.SetStarPulse(0f);
            }
        }

        /// <summary>
        /// Any speed above about .032 (squared .001) counts as moving for road and footstep cues.
        /// </summary>
        private bool IsMoving()
        {
            return mVelXY.LengthSquared > .001;
        }

        /// <summary>
        /// Keyboard turning always runs. [ and ] lower or raise mouse sensitivity. Mouse and
        /// joystick turning run only while the Mouselook setting is on.
        /// </summary>
        private void DoPlayerInputRotate(float time)
        {
            KeyboardRotate(time);
            
            if (Game.Keys.KeyJustPressed(Key.LeftBracket))
            {
                ProteusGame.ProteusInstance.Settings.DecreaseValue(SettingKey.MouseSensitivity);
            }
            else if (Game.Keys.KeyJustPressed(Key.RightBracket))
            {
                ProteusGame.ProteusInstance.Settings.IncreaseValue(SettingKey.MouseSensitivity);
            }

            if (ProteusGame.ProteusInstance.Settings.GetBool(SettingKey.Mouselook))
            {
                DoMouseRotation(time, 1.0f);
            }
        }

        /// <summary>
        /// Right-stick turning comes first: each axis passes the dead zone, pushing right lowers
        /// the facing angle, and Y flips with inverted pitch. Narrow fields of view slow turning,
        /// from a factor of 1 at 80 degrees down to .35 at 10.
        /// </summary>
        private void DoMouseRotation(float time, float rotateSpeed)
        {
            float stickX = Game.RightStickX;
            float stickY = Game.RightStickY;

            Vector2f rotateStick = new Vector2f(
                GetStick(false, stickX) - GetStick(true, stickX),
                (GetStick(true, stickY) - GetStick(false, stickY)) * (mInvertY ? -1 : 1));
            mSmoothedRotateStick = mSmoothedRotateStick * joyPadRotationSmoothing + rotateStick * (1f - joyPadRotationSmoothing);
            float fovFactor = Utils.Lerp(World.RtGameCamera.FOV, 80, 10, 1, .35f, true);
            FacingAngle += Utils.RadToDeg(mSmoothedRotateStick.X * time) * joyPadSpeed * fovFactor;
            HeadTiltAngle += mSmoothedRotateStick.Y * time * joyPadSpeed * fovFactor;

            if (MouseLookEnabled)
            {
                // Mouse look works only while SDL reports input focus. Without focus the cursor is
                // shown and no mouse rotation happens.
                byte appState = Sdl.SDL_GetAppState();

                if ((appState & Sdl.SDL_APPINPUTFOCUS) != 0)
                {

                    // Movement since the last warp, in pixels, measured as datum minus cursor.
                    // During the first two frames after a resize it is forced to 0 so the warp
                    // jump is not read as turning.
                    int mouseXPosChange = mouseCentreX_Datum - Mouse.MousePosition.X;
                    int mouseYPosChange = mouseCentreY_Datum - Mouse.MousePosition.Y;
                    if (mMouseWarpsDone < MOUSE_WARPS_UNTIL_INPUT_OK)
                    {
                        mouseXPosChange = mouseYPosChange = 0;
                    }
                    mMouseSmoother.Update(mouseXPosChange, mouseYPosChange, time);
                    Vector2f smoothed = mMouseSmoother.GetSmoothed();

                    // factors time in deliberately, to normalise them. This way is chosen as opposed to adjusting the mouse sensitivity setting's values themselves
                    float sens = ProteusGame.ProteusInstance.Settings.GetNumber(SettingKey.MouseSensitivity);
                    FacingAngle += Utils.RadToDeg(smoothed.X * rotateSpeed * time * mouseRotateScaleX * sens);
                    float delta = smoothed.Y * rotateSpeed * time * mouseRotateScaleY * sens;
                    if (mInvertY)
                    {
                        delta *= -1;
                    }
                    HeadTiltAngle += delta * Utils.Lerp(World.RtGameCamera.FOV, 80, 10, 1, .35f, true);

                    Mouse.ShowCursor = !mHideMouseCursor;

                    // Recentres the cursor every frame so the next delta is measured from the
                    // datum again.
                    WarpMouse();

                    if (mMouseWarpsDone < MOUSE_WARPS_UNTIL_INPUT_OK)
                    {
                        ++mMouseWarpsDone;
                    }
                }
                else
                {
                    Mouse.ShowCursor = true;
                }
            }
        }

        /// <summary>
        /// Arrow or IJKL turning at .6 radians per second. Each frame keeps 60% of the previous
        /// smoothed step, so at 60 fps the first step is .004 rad and it settles at .01 rad, about
        /// .57 degrees per frame. Pitch uses half the smoothed step and respects inverted Y.
        /// </summary>
        private void KeyboardRotate(float time)
        {
            if (!World.DivineAdministrator.Active)
            {
                // yaw

                float scale = .6f;
                float smoothingFactor = .6f;
                float rotX = 0;
                if (RotateKeyHeldLeft())
                {
                    rotX += scale * time;
                }
                if (RotateKeyHeldRight())
                {
                    rotX -= scale * time;
                }

                mSmoothedKeyboardRotateX = smoothingFactor * mSmoothedKeyboardRotateX + (1f - smoothingFactor) * rotX;
                FacingAngle += Utils.RadToDeg(mSmoothedKeyboardRotateX);

                // pitch
                float rotY = 0;
                if (RotateKeyHeldUp())
                {
                    rotY += scale * time;
                }
                if (RotateKeyHeldDown())
                {
                    rotY -= scale * time;
                }
                if (mInvertY)
                {
                    rotY *= -1;
                }

                mSmoothedKeyboardRotateY = smoothingFactor * mSmoothedKeyboardRotateY + (1f - smoothingFactor) * rotY;
                HeadTiltAngle += mSmoothedKeyboardRotateY * .5f;
            }
        }

        /// <summary>
        /// Moves head tilt towards a target built from the terrain height 2 units ahead relative to
        /// the player. Nothing else in this class calls it.
        /// </summary>
        private void LookAtGroundAhead(float time)
        {
            // angle:   atan ( DropToGround / HorizDistance )

            float HorizontalDistance = 2f;
            Vector3f ForwardPos = mAheadVec * HorizontalDistance;
            Vector3f GotoForward = Position + (ForwardPos);
            float TerrainHeightAhead = World.GetTerrainHeight(GotoForward.X, GotoForward.Y);
            float HeightDrop = TerrainHeightAhead - Position.Z;

            float TargetTiltAngle = (float)Math.Tan(HeightDrop / HorizontalDistance);
            const float MAX_DEG_PER_SECOND = .75f;
            float AngleMaxDelta = MAX_DEG_PER_SECOND * time;
            float AngleDelta = TargetTiltAngle - HeadTiltAngle;
            float AngleDeltaAbs = Math.Abs(AngleDelta);
            if (AngleDeltaAbs < AngleMaxDelta)
            {
                HeadTiltAngle = TargetTiltAngle;
            }
            else
            {
                if (AngleDelta > 0f)   // move up
                {
                    HeadTiltAngle += AngleDeltaAbs;
                }
                else
                {
                    HeadTiltAngle -= AngleDeltaAbs;
                }
            }
        }

        /// <summary>
        /// Warps only when the cursor is off the datum. The datum then becomes the position read
        /// back after the warp, so later deltas are measured from where the cursor actually landed.
        /// </summary>
        private static void WarpMouse()
        {
            if (mouseCentreX_Datum - Mouse.MousePosition.X != 0
                || mouseCentreY_Datum - Mouse.MousePosition.Y != 0)
            {
                Game.Mouse.WarpMouse(mouseCentreX_Warp, mouseCentreY_Warp);
                Vector2i pos = Game.Mouse.Position;
                mouseCentreX_Datum = (short)pos.X;
                mouseCentreY_Datum = (short)Game.Mouse.Position.Y;
            }
        }

        /// <summary>
        /// A zero vector leaves facing unchanged. Otherwise the angle is atan2 in degrees: (1, 1)
        /// gives 45.
        /// </summary>
        protected void SetFacingAngleFromVector(Vector2f dir)
        {
            if (dir.LengthSquared > 0)
            {
                dir.Normalize();
                float newAngle = (float)(Math.Atan2(dir.Y, dir.X) * 180 / Math.PI);
                FacingAngle = newAngle;
            }
        }

        /// <summary>
        /// Converts the combined input into a world vector relative to the camera's flattened view
        /// direction. The right axis is forward crossed with up, so a forward of (1, 0, 0) gives a
        /// right of (0, -1, 0). Returns zero while the debug camera is active, or when the camera
        /// looks straight up or down.
        /// </summary>
        private Vector2f GetPlayerInputMove(float time)
        {
            if (World.mDebugCamActive)
            {
                return new Vector2f();
            }

            UpdateMoveInput(time);
            
            Vector3f moveVec = new Vector3f();

            {
                Vector3f forwardVec = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
                forwardVec.Z = 0f;
                if (forwardVec.LengthSquared == 0f)
                {
                    return (Vector2f)moveVec;
                }

                forwardVec.Normalize();
                Vector3f rightVec = forwardVec.CrossProduct(Vector3f.UnitZ);

                float inputFwd = mCombinedMovementInputVector.Y;
                if (inputFwd > 0f)
                {
                    inputFwd *= mMoveSpeed;
                }
                else
                {
                    inputFwd *= mMoveSpeed * mMoveSpeedBackwardScale;
                }
                moveVec += forwardVec * inputFwd;

                moveVec += rightVec * mMoveSpeed * mMoveSpeedSidewaysScale * mCombinedMovementInputVector.X;
            }

            // Shift or the right shoulder multiplies speed by 10 with cheats on and by .5 without.
            // A pending temporary run gives 3x, but only when the cheat boost is not taking
            // priority. Summer then multiplies everything by a further 1.25.
            bool legacyRunFlag = false;
            bool debugRunFlag = false;
            if (SpeedChangeKeyHeld())
            {
                if (ProteusGame.CheatKeysEnabled)
                {
                    debugRunFlag = true;
                }
                else
                {
                    legacyRunFlag = true;
                }
            }

            if (debugRunFlag)
            {
                moveVec *= mDebugRunMultiplier;
            }
            else if (mTempRunFlag)
            {
                moveVec *= 3f;
            }
            else if (legacyRunFlag)
            {
                moveVec *= .5f;
            }

            if (World.CurrentSeason == Seasons.Summer)
            {
                moveVec *= 1.25f;
            }

            // Cleared after every read, so a temporary run lasts one frame unless it is requested
            // again.
            mTempRunFlag = false;

            return (Vector2f)moveVec;
        }

        /// <summary>
        /// Forward or backward input cancels auto-walk. Otherwise Q toggles it, and while it is on
        /// forward is forced to 1. Diagonal input is scaled back to unit length, so (1, 1) becomes
        /// about (.707, .707). The idle timer resets on any input or auto-walk.
        /// </summary>
        private void UpdateMoveInput(float time)
        {
            float fwd = ForwardControlInput();
            float backward = BackwardControlInput();
            if (fwd > 0 || backward > 0)
            {
                mAutoWalkToggle = false;
            }
            else if (KeyboardAutoWalkToggle())
            {
                mAutoWalkToggle = !mAutoWalkToggle;
            }

            if (mAutoWalkToggle)
            {
                fwd = 1;
            }

            mCombinedMovementInputVector.X = RightwardControlInput() - LeftwardControlInput();
            mCombinedMovementInputVector.Y = fwd - backward;

            float inputStrength = mCombinedMovementInputVector.Length;
            if (inputStrength > 1f)
            {
                mCombinedMovementInputVector /= inputStrength;
            }
            
            if (inputStrength > 0f || mAutoWalkToggle)
            {
                mTimeSinceMoveInput = 0f;
            }
            else
            {
                mTimeSinceMoveInput += time;
            }
        }

        /// <summary>
        /// A bound key counts as full strength. Otherwise the matching half of the left stick past
        /// the dead zone is used, from 0 to 1.
        /// </summary>
        private float LeftwardControlInput()
        {
            if (MoveKeyHeldStrafeLeft())
            {
                return 1f;
            }
            return GetStick(false, Game.LeftStickX);
        }

        private float RightwardControlInput()
        {
            if (MoveKeyHeldStrafeRight())
            {
                return 1f;
            }
            return GetStick(true, Game.LeftStickX);
        }

        /// <summary>
        /// Holding the right mouse button walks backward, and holding the left one walks forward.
        /// </summary>
        private float BackwardControlInput()
        {
            if (MoveKeyHeldBackward() || Game.Mouse.RButtonHeld)
            {
                return 1f;
            }
            return GetStick(false, Game.LeftStickY);
        }

        private float ForwardControlInput()
        {
            if (MoveKeyHeldForward() || Game.Mouse.LButtonHeld)
            {
                return 1f;
            }
            return GetStick(true, Game.LeftStickY);
        }

        /// <summary>
        /// Returns false while a divine administrator is active. Binding 1 uses the arrow keys, 2
        /// uses IJKL, and anything else has no rotation keys.
        /// </summary>
        private bool RotateKeyHeldDown()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mRotateKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.DownArrow);
                    }
                case 2: // ijkl
                    {
                        return Game.Keys.KeyHeld(Key.K);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private bool RotateKeyHeldUp()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mRotateKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.UpArrow);
                    }
                case 2: // ijkl
                    {
                        return Game.Keys.KeyHeld(Key.I);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private bool RotateKeyHeldRight()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mRotateKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.RightArrow);
                    }
                case 2: // ijkl
                    {
                        return Game.Keys.KeyHeld(Key.L);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private bool RotateKeyHeldLeft()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mRotateKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.LeftArrow);
                    }
                case 2: // ijkl
                    {
                        return Game.Keys.KeyHeld(Key.J);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Movement bindings: 1 arrows, 2 IJKL, 3 WASD, anything else none. All return false while
        /// a divine administrator is active. If rotation also uses arrows, the same keys both turn
        /// and move.
        /// </summary>
        private bool MoveKeyHeldStrafeLeft()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mMovementKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.LeftArrow);
                    }
                case 2: // same as rotate
                    {
                        return Game.Keys.KeyHeld(Key.J);
                    }
                case 3: // wasd
                    {
                        return Game.Keys.KeyHeld(Key.A);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private bool MoveKeyHeldStrafeRight()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mMovementKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.RightArrow);
                    }
                case 2: // same as rotate
                    {
                        return Game.Keys.KeyHeld(Key.L);
                    }
                case 3: // wasd
                    {
                        return Game.Keys.KeyHeld(Key.D);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private bool MoveKeyHeldForward()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mMovementKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.UpArrow);
                    }
                case 2: // same as rotate
                    {
                        return Game.Keys.KeyHeld(Key.I);
                    }
                case 3: // wasd
                    {
                        return Game.Keys.KeyHeld(Key.W);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        private bool MoveKeyHeldBackward()
        {
            if (World.DivineAdministrator.Active)
            {
                return false;
            }

            switch (mMovementKeyBinding)
            {
                case 1: // arrows
                    {
                        return Game.Keys.KeyHeld(Key.DownArrow);
                    }
                case 2: // same as rotate
                    {
                        return Game.Keys.KeyHeld(Key.K);
                    }
                case 3: // wasd
                    {
                        return Game.Keys.KeyHeld(Key.S);
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Space sits down in the walking state. The A button is checked separately by the caller.
        /// </summary>
        private bool KeyboardAction()
        {
            return !World.DivineAdministrator.Active && Game.Keys.KeyJustPressed(Key.Space);
        }

        /// <summary>
        /// Just-pressed Q toggles auto-walk. While Escape is held, Q also quits through
        /// CheckUserQuit.
        /// </summary>
        private bool KeyboardAutoWalkToggle()
        {
            return !World.DivineAdministrator.Active && Game.Keys.KeyJustPressed(Key.Q);
        }

        /// <summary>
        /// Static settings shared by every caller. The setter recomputes the live range, and the
        /// field initializer computes it from the declared dead zone, giving .75.
        /// </summary>
        private static float mStickDeadzone = 0.25f;
        public static float StickDeadzone
        {
            get { return mStickDeadzone; }
            set
            {
                mStickDeadzone = value;
                mStickLivezone = 1f - mStickDeadzone;
            }
        }
        private static float mStickLivezone = 1f - mStickDeadzone;
        /// <summary>
        /// Signed version for callers outside this class. For example .7 gives .6, -.7 gives -.6,
        /// and anything within .25 of centre gives 0.
        /// </summary>
        public static float GetStick(float rawValue)
        {
            if (rawValue > 0f)
            {
                return GetStick(true, rawValue);
            }
            return -GetStick(false, rawValue);
        }

        /// <summary>
        /// Reads one direction of an axis. The positive side takes values past +deadzone and the
        /// negative side values past -deadzone, both rescaled to 0..1 over the live range: (.7 -
        /// .25) / .75 = .6. The opposite direction returns 0.
        /// </summary>
        private static float GetStick(bool positive, float rawValue)
        {
            float returnVal;
            if (positive)
            {
                returnVal = rawValue - mStickDeadzone;
            }
            else
            {
                returnVal = -mStickDeadzone - rawValue;
            }
            if (returnVal > 0)
            {
                returnVal /= mStickLivezone;
                return returnVal;
            }
            else
            {
                return 0;
            }
        }

        private static bool SpeedChangeKeyHeld()
        {
            return Game.Keys.KeyHeld(Key.LeftShift) || Game.Keys.KeyHeld(Key.RightShift) || Game.ButtonRightShoulderHeld;
        }

        public override void Draw()
        {

        }

        internal void HitByRain()
        {

        }

        /// <summary>
        /// Blackout and whiteout each fade by 1/3 per second until they drop to 0 or below, and are
        /// then held at 0. The eyes-closed overlay steps towards this frame's target at .5 per
        /// second, and the target is then cleared. Outside the intro the overlay also mutes audio:
        /// full volume up to .5, linearly down to silent at 1.
        /// </summary>
        private void UpdateBlackoutLevel(float time)
        {
            if (mBlackoutLevel > 0f)
            {
                mBlackoutLevel -= time / mBlackoutFadeAwayTime;
            }
            else
            {
                mBlackoutLevel = 0f;
            }

            if (mWhiteoutLevel > 0f)
            {
                mWhiteoutLevel -= time / mWhiteoutFadeAwayTime;
            }
            else
            {
                mWhiteoutLevel = 0f;
            }

            float BLACK_ADJUST_SPEED = .5f;
            Utils.StepTowards(ref mEyesClosedBlackoutLevel, mEyesClosedBlackoutLevelTarget, BLACK_ADJUST_SPEED, BLACK_ADJUST_SPEED, time);
            mEyesClosedBlackoutLevelTarget = 0f;

            if (mMovementModeFsm.GetCurrentStateName() != PlayerObject.State.Intro)
            {
                float soundScale = Utils.Lerp(mEyesClosedBlackoutLevel, .5f, 1f, 1f, 0f, true);
                World.AudioManager.BlackoutVolumeScaler = soundScale;
            }
        }

        /// <summary>
        /// With a package and moving along a road, every city layer up to the current gear plays at
        /// full volume. Otherwise each is cued at 0.
        /// </summary>
        private void UpdateCityEffects()
        {
            const float maxRange = 3f;
            float distToNearestBuilding = Math.Min(maxRange, GetDistanceToNearestBuilding(maxRange));
            Utils.Lerp(distToNearestBuilding, 3f * 0.25f, 3f, 1f, 0f, true);

            float cueAmt = CarriedPackage >= 0 && mIsMovingAlongRoad ? 1f : 0f;
            for (int i = 1; i <= mCurrentCityGear; i++)
            {
                World.AudioManager.Cue("city" + i, cueAmt);
            }
        }

        /// <summary>
        /// Scans every tile in the box around the player, clamped to the map. Only major objects
        /// with an owning town id of 0 or more count, and the nearest horizontal distance is
        /// returned. With none found the result is the square root of float.MaxValue, so callers
        /// clamp it.
        /// </summary>
        private float GetDistanceToNearestBuilding(float maxRange)
        {
            int xMin = Math.Max(0, (int)(Position.X - maxRange));
            int xMax = Math.Min(World.WorldSize - 1, (int)Math.Ceiling(Position.X + maxRange));
            int yMin = Math.Max(0, (int)(Position.Y - maxRange));
            int yMax = Math.Min(World.WorldSize - 1, (int)Math.Ceiling(Position.Y + maxRange));

            float distMin = float.MaxValue;

            for (int x = xMin; x <= xMax; x++)
            {
                for (int y = yMin; y <= yMax; y++)
                {
                    MapTile tile = World.GetTile(x, y);
                    WorldObject nearby = tile.MajorObject;
                    if (nearby == null || nearby.OwningTownId <= -1)
                    {
                        continue;
                    }

                    float distSq = (nearby.Position - Position).XY.LengthSquared;
                    if (distSq < distMin)
                    {
                        distMin = distSq;
                    }
                }
            }

            return (float)Math.Sqrt(distMin);
        }

        /// <summary>
        /// Tilts the head down to -10 and raises the city music gear by one, up to the maximum of
        /// 5.
        /// </summary>
        internal void GivePackage(int destId)
        {
            CarriedPackage = destId;

            HeadTiltAngle = -10f;
            if (mCurrentCityGear < mMaxCityGear)
            {
                mCurrentCityGear++;
            }
        }

        /// <summary>
        /// Dropping a package also resets the city gear to 0, silencing the city layers.
        /// </summary>
        internal void RemovePackage()
        {
            CarriedPackage = -1;

            mCurrentCityGear = 0;
        }

        /// <summary>
        /// Forces the portal state from outside, regardless of the current state.
        /// </summary>
        public void LockToSeasonPortal()
        {
            mMovementModeFsm.Transition(State.EnteringSeasonPortal);
        }

        /// <summary>
        /// Clears run energy, the package, auto-walk and any glass wall, and returns to walking
        /// unless the intro is still running.
        /// </summary>
        public override void OnSeasonChange()
        {
            ResetRunEnergy();
            RemovePackage();
            if (mMovementModeFsm.GetCurrentStateName() != PlayerObject.State.Intro)
            {
                mMovementModeFsm.Transition(State.OnFoot);
            }
            mAutoWalkToggle = false;
            ClearGlassWall();
        }

        /// <summary>
        /// Adds this frame's time to every tile whose centre lies strictly within maxRange of the
        /// player, inside a box clamped to the map. Touching a tile with zero visitation time
        /// counts as a discovery and resets the explore timer.
        /// </summary>
        private void PaintVisitation(float time, float maxRange)
        {
            bool newDiscovery = false;

            int xMin = Math.Max(0, (int)(Position.X - maxRange));
            int xMax = Math.Min(World.WorldSize - 1, (int)Math.Ceiling(Position.X + maxRange));
            int yMin = Math.Max(0, (int)(Position.Y - maxRange));
            int yMax = Math.Min(World.WorldSize - 1, (int)Math.Ceiling(Position.Y + maxRange));

            // Discretised Circular section
            for (int x = xMin; x <= xMax; x++)
            {
                for (int y = yMin; y <= yMax; y++)
                {
                    MapTile tile = World.GetTile(x, y);
                    float range = (tile.GetCentrePosXY() - Position.XY).LengthSquared;
                    if (range < maxRange * maxRange)
                    {
                        if (tile.VisitationTime == 0f)
                        {
                            newDiscovery = true;
                        }
                        tile.AddVisitationTime(time);
                    }
                }
            }

            if (newDiscovery)
            {
                mTimeSinceLastExplore = 0f;
            }
            else
            {
                mTimeSinceLastExplore += time;
            }
        }

        /// <summary>
        /// Squared distance is halved, so sqrt(2) away gives 1 and anything closer caps at full
        /// volume. At a distance of 2 the value is 2, giving 1 - .5 * attenuationFactor. Passing
        /// in2d ignores height differences.
        /// </summary>
        internal float GetAttenuatedVolume(Vector3f sourcePos, float attenuationFactor, bool in2d)
        {
            Vector3f diff = Position - sourcePos;
            if (in2d)
            {
                diff.Z = 0;
            }

            float distSq = diff.LengthSquared;
            distSq /= 2f; // max of 2 is sqrt(2)^2
            float result = 1f - (1f - 1f / distSq) * attenuationFactor;
            if (result > 1f)
            {
                result = 1f;
            }
            return result;
        }

        public float FloatUpwardsMinZ
        {
            get { return mFloatUpwardsMinZ; }
        }

        /// <summary>
        /// Raising this above 0 starts floating, which blocks tower teleports and ambient audio and
        /// makes sitting give way.
        /// </summary>
        internal void SetFloatUpwardsMinZ(float z)
        {
            mFloatUpwardsMinZ = z;
        }

        public bool FloatingAwayBegun()
        {
            return mFloatUpwardsMinZ > 0f;
        }

        internal void SetQuitState()
        {
            mQuitState = true;
        }

        /// <summary>
        /// Returns to a fresh start: grounded at the world start position, fully dark, the state
        /// machine reset to eyes closed, and every map tile's visitation time cleared.
        /// </summary>
        internal void DemoReset()
        {
            mFloatUpwardsMinZ = 0f;
            mVelXY = Vector2f.Zero;
            Vector3f startPos = World.GetPlayerStartPos();
            SetPosOnTerrain(startPos.X, startPos.Y);

            mEyesClosedBlackoutLevel = 1f;
            mEyesClosedBlackoutLevelTarget = 1f;

            mMovementModeFsm.Reset(State.EyesClosed);

            for (int x = 0; x < World.WorldSize; x++)
            {
                for (int y = 0; y < World.WorldSize; y++)
                {
                    MapTile tile = World.GetTile(x, y);
                    tile.VisitationTime = 0f;
                }
            }
        }

        /// <summary>
        /// Names of the movement states. InitStates registers every one except ShamanicFlying.
        /// </summary>
        public enum State { EyesClosed, Intro, OnFoot, Quitting, Sitting, ShamanicFlying, EnteringSeasonPortal }
        
        /// <summary>
        /// Rain drops are heard when above UvMargin height, or in any walking state.
        /// </summary>
        internal bool ShouldHearRainDrops()
        {
            return Position.Z > UvMargin || mMovementModeFsm.GetCurrentStateName() == State.OnFoot;
        }

        internal void SetTemporaryRun()
        {
            mTempRunFlag = true;
        }

        /// <summary>
        /// Smooths mouse deltas using a short history of recent frames. Each entry stores x, y and
        /// the frame time in Z, newest first.
        /// </summary>
        private class MouseSmoother
        {
            private enum Mode
            {
                Old,
                Dralavan,
                _Count
            }

            /// <summary>
            /// Dralavan is the starting mode. GetMode reports the current mode's enum name.
            /// </summary>
            private Mode mMode = Mode.Dralavan;

            public string GetMode()
            {
                return mMode.ToString();
            }

            /// <summary>
            /// Advances to the next mode and wraps around through _Count, so only Old and Dralavan
            /// are ever chosen.
            /// </summary>
            public void CycleMode()
            {
                int next = (int)mMode;
                next++;
                next %= (int)Mode._Count;
                mMode = (Mode)next;
            }

            List<Vector3f> mQueue = new List<Vector3f>();

            private static float dralavanScale = .5f;
            private static float SmoothSampleTime = .2f;
            /// <summary>
            /// Old blends the two newest samples 70/30 in favour of the older. Dralavan weights
            /// each sample by 1 minus its cumulative time over .2 s, clamped, then halves the sum.
            /// At .05 s frames the weights are .75, .5, .25, 0, so a steady delta d gives .75 * d.
            /// </summary>
            public Vector2f GetSmoothed()
            {
                switch (mMode)
                {
                    case Mode.Old:
                        {
                            Vector2f smoothedDelta;
                            {
                                const float IIR = .7f;

                                Vector3f xyl_new = mQueue.Count >= 1 ? mQueue[0] : Vector3f.Zero;
                                Vector3f xyl_old = mQueue.Count >= 2 ? mQueue[1] : Vector3f.Zero;

                                smoothedDelta = new Vector2f(xyl_old.X * IIR + xyl_new.X * (1f - IIR), xyl_old.Y * IIR + xyl_new.Y * (1f - IIR));
                            }
                            
                            return smoothedDelta;
                        }

                    case Mode.Dralavan:
                        {
                            Vector2f smoothedDelta = Vector2f.Zero;

                            float totalMilliseconds = 0;
                            for (int i = 0; i < mQueue.Count; i++)
                            {
                                Vector3f item = mQueue[i];
                                totalMilliseconds += item.Z;
                                float milliFactor = totalMilliseconds / SmoothSampleTime;
                                Utils.Clamp(ref milliFactor, 0f, 1f);
                                float importanceFactor = 1f - milliFactor;
                                smoothedDelta += (item.XY) * importanceFactor;
                            }

                            smoothedDelta *= dralavanScale;

                            return smoothedDelta;
                        }
                    default: return Vector2f.Zero;
                }
            }

            /// <summary>
            /// Pushes the new sample to the front, then drops the sample whose cumulative time
            /// first exceeds .5 s and everything older. A single frame longer than .5 s empties the
            /// queue, its own sample included.
            /// </summary>
            public void Update(int x, int y, float timeDelta)
            {
                mQueue.Insert(0, new Vector3f(x, y, timeDelta));
                int remove = mQueue.Count;
                
                float totalMilliseconds = 0;
                float milliseconds = .5f;
                for(int i = 0; i < mQueue.Count; i++)
                {
                    totalMilliseconds += mQueue[i].Z;
                    if (totalMilliseconds > milliseconds)
                    {
                        remove = i;
                        break;
                    }
                }

                for (int i = mQueue.Count - 1; i >= remove; i--)
                {
                    mQueue.RemoveAt(i);
                }
            }
        }

        private float mSunGlare;
        private float mSunBlindness;
        private float mFullBlindnessTimer;
        /// <summary>
        /// Sun angles of 15 or less give full glare, 35 or more none, linear between, then scaled
        /// by the celestial sunburn factor.
        /// </summary>
        internal void SetSunAngle(float angle)
        {
            float factor = Utils.Lerp(angle, 15, 35f, 1f, 0f, true);
            factor *= World.CelestialSphere.SunburnFactor();
            SetSunGlare(factor);
        }

        /// <summary>
        /// Glare is weighted by season (summer 1, spring and winter .5, autumn .3) and reduced by
        /// the current fog factor, falling to nothing in full fog.
        /// </summary>
        internal void SetSunGlare(float glareFactor)
        {
            float seasonFactor;
            switch (World.CurrentSeason)
            {
                case Seasons.Spring: seasonFactor = .5f; break;
                case Seasons.Summer: seasonFactor = 1f; break;
                case Seasons.Autumn: seasonFactor = .3f; break;
                case Seasons.Winter: default: seasonFactor = .5f; break;
            }
            mSunGlare = glareFactor * seasonFactor;
            mSunGlare *= (1f - World.Fog.FogFactor);
        }

        /// <summary>
        /// Blindness follows the glare at .02 per second, so going from 0 to 1 takes 50 s. Time
        /// spent above .9 builds a timer that drains below it, and the "sun_blind" cue plays while
        /// the timer is positive. Whiteout is raised to the larger of (blindness - .5) * 2 and half
        /// the glare, so a blindness of .75 gives .5.
        /// </summary>
        private void UpdateSunglare(float time)
        {
            const float maxUpdateFactor_Inverse = 100f;

            const float BLACK_ADJUST_SPEED = 2f / maxUpdateFactor_Inverse;
            Utils.StepTowards(ref mSunBlindness, mSunGlare, BLACK_ADJUST_SPEED, BLACK_ADJUST_SPEED, time);

            if (mSunBlindness > .9f)
            {
                mFullBlindnessTimer += time;
            }
            else if (mFullBlindnessTimer > 0f)
            {
                mFullBlindnessTimer -= time;
            }

            if (mFullBlindnessTimer > 0f)
            {
                World.AudioManager.Cue("sun_blind", 1f);
            }

            float fade = Math.Max((mSunBlindness - .5f) * 2f, mSunGlare * .5f);
            WhiteoutLevel = Math.Max(WhiteoutLevel, fade);

            WhiteoutLevel = Math.Max(WhiteoutLevel, World.DivineAdministrator.GetEffect(DivEff.WhiteOut));

            World.AudioManager.Cue("sun_angry", mSunBlindness);
        }

        internal bool IsInIntroState()
        {
            return mMovementModeFsm.GetCurrentStateName() == State.Intro;
        }

        /// <summary>
        /// True only strictly inside the square from 0 to WorldSize on both axes.
        /// </summary>
        internal bool IsOnMap()
        {
            if (Position.X > 0f && Position.X < World.WorldSize)
            {
                if (Position.Y > 0f && Position.Y < World.WorldSize)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stores a day and hour to wake at.
        /// </summary>
        private struct AlarmClock
        {
            float mHourToWakeUp;
            int mDayToWakeUp;

            public void Set(int day, float hour)
            {
                mDayToWakeUp = day;
                mHourToWakeUp = hour;
            }

            /// <summary>
            /// Compares day and hour separately: both must be at or past the stored values.
            /// </summary>
            public bool Check(int currentDay, float currentHour)
            {
                return currentDay >= mDayToWakeUp && currentHour >= mHourToWakeUp;
            }
        }

        /// <summary>
        /// Moves a fractional position through an ordered list of sound phases. Every phase below
        /// the position plays fully, and the phase it is in plays at the fractional part: at 1.4,
        /// phase 0 plays at 1 and phase 1 at .4.
        /// </summary>
        public class PhasedSystem
        {
            // keep it simple: an up sound that fades in and out, and down sound that fades in and out
            private class Phase
            {
                public float mUpSpeed, mDownSpeed;
                public string mAudioCueName;

                public Phase(string audio, float up, float down)
                {
                    mAudioCueName = audio;
                    mUpSpeed = up;
                    mDownSpeed = down;
                }
            }

            private float mCurrentPosition;
            List<Phase> mPhases = new List<Phase>();

            public PhasedSystem()
            {
            }

            public void Reset()
            {
                mCurrentPosition = 0f;
            }

            /// <summary>
            /// At least one phase must be added before the first Update, since the current phase is
            /// indexed directly. The position rises at the current phase's up speed while the cue
            /// is higher and falls at its down speed otherwise, clamped just below the phase count
            /// so the floor is always a valid index.
            /// </summary>
            internal void Update(Proteus.Audio.Manager audioManager, float cue, float deltaTime)
            {
                int currentIndex = (int)Math.Floor(mCurrentPosition);
                for (int i = 0; i <= currentIndex; i++)
                {
                    float val = Utils.Clamp(mCurrentPosition - i, 0f, 1f);
                    audioManager.Cue(mPhases[i].mAudioCueName, val);
                }

                if (cue > mCurrentPosition)
                {
                    mCurrentPosition += mPhases[currentIndex].mUpSpeed * deltaTime;
                }
                else
                {
                    mCurrentPosition -= mPhases[currentIndex].mDownSpeed * deltaTime;
                }
                Utils.Clamp(ref mCurrentPosition, 0, mPhases.Count - .0001f);
            }

            internal void AddPhase(string audio, float upspeed, float downspeed)
            {
                Phase phase = new Phase(audio, upspeed, downspeed);
                mPhases.Add(phase);
            }
        }
        /// <summary>
        /// Any state other than Sitting counts as standing.
        /// </summary>
        internal bool IsStanding()
        {
            return !(mMovementModeFsm.CurrentState.Name == State.Sitting);
        }

        /// <summary>
        /// Returns null when the player is off the map.
        /// </summary>
        internal GameWorldRegion GetCurrentRegion()
        {
            MapTile tile = World.GetTile(Position);
            if (tile != null)
            {
                return tile.Region;
            }
            return null;
        }

        /// <summary>
        /// The trail gets a new point once the player is farther than .5 times a random factor
        /// between .8 and 1.2 from the last point, and keeps at most 192 points, dropping the
        /// oldest.
        /// </summary>
        private const float MIN_TRAIL_SPACING = 0.5f;
        private const float TRAIL_SPACING_VARIANCE = 0.2f;
        private const float MAX_TRAIL_POINTS = 192f;
        private List<Vector2f> mTrail = new List<Vector2f>();
        private float mCurrentTrailSpacingMultiplier = 1f;

        private void UpdateTrail()
        {
            float currentMinSpacingSq = MIN_TRAIL_SPACING * mCurrentTrailSpacingMultiplier;
            currentMinSpacingSq *= currentMinSpacingSq;
            float currentDistSquared = GetDistSqToTrailEnd();
            if (currentDistSquared > currentMinSpacingSq)
            {
                AddTrailPoint();
            }
        }

        private void AddTrailPoint()
        {
            mCurrentTrailSpacingMultiplier = World.RNG.RandomInRange(1 - TRAIL_SPACING_VARIANCE, 1 + TRAIL_SPACING_VARIANCE);

            if (mTrail.Count >= MAX_TRAIL_POINTS)
            {
                mTrail.RemoveAt(0);
            }
            mTrail.Add(Position.XY);
        }

        /// <summary>
        /// An empty trail reports a large distance so the first Update always records a point.
        /// </summary>
        private float GetDistSqToTrailEnd()
        {
            if (mTrail.Count == 0)
            {
                return 10000;
            }
            return (Position.XY - mTrail[mTrail.Count - 1]).LengthSquared;
        }

        /// <summary>
        /// Returns the newest count trail points, oldest first, converted to 3D vectors. Fewer are
        /// returned when the trail is shorter.
        /// </summary>
        internal List<Vector3f> GeneratePostcardPreTrail(int count)
        {
            List<Vector3f> pre = new List<Vector3f>();
            int first = Math.Max(0, mTrail.Count - count);
            for (int i = first; i < mTrail.Count; i++)
            {
                pre.Add(mTrail[i].XYZ);
            }
            return pre;
        }

        private Vector2f mMotionTendencyDir = new Vector2f();
        /// <summary>
        /// Random walk of a unit direction. Each frame adds a random unit vector scaled by the
        /// frame time and renormalises, keeping the previous direction if the sum is zero.
        /// </summary>
        private void UpdateMotionTendencyDir(float time)
        {
            const float varianceRateOfScrew = 1f;
            Vector2f delta = World.RNG.RandomVec2fDir() * varianceRateOfScrew * time;
            Vector2f newDir = mMotionTendencyDir + delta;

            if (!newDir.IsZero())
            {
                mMotionTendencyDir = newDir.NormalizedVersion();
            }
        }

        /// <summary>
        /// Adds slope behaviour to walking input. Energy builds when the input points along the
        /// terrain's downhill normal plus a wandering tendency. Uphill input drains it and adds an
        /// oscillating struggle penalty. The result scales input by 1 plus the speed factor, and
        /// floating input passes through unchanged.
        /// </summary>
        private Vector2f ModifyMovementInput(Vector2f inputVel, float time)
        {
            // input can mean request to move, or if we're at an intro state, a directional aid for the earth eye.
            if (FloatingAboveGround())
            {
                return inputVel;
            }

            // update run energy
            if (inputVel.IsZero())
            {
                Utils.StepTowards(ref mCurrentRunEnergy, 0f, Constants.RUN_ENERGY_DEPLETION_REQUEST, Constants.RUN_ENERGY_DEPLETION_REQUEST, time);
            }
            else
            {
                Utils.StepTowards(ref mCurrentRunEnergy, 0f, Constants.RUN_ENERGY_DEPLETION_REQUEST, Constants.RUN_ENERGY_DEPLETION_GOT, time);
            }
            Utils.StepTowards(ref mCurrentRunSuppression, 0f, Constants.RUN_SUPPRESSION_REQUEST, Constants.RUN_SUPPRESSION_RATE, time);

            // get vector to add to input velocity
            Vector2f extraSpeedDir = mMotionTendencyDir * Constants.EXTRA_SPEED_WIGGLE;
            MapTile curTile = World.GetTile(Position);
            if (curTile != null)
            {
                extraSpeedDir += curTile.Normal.XY;
            }

            float toInputFactor = 0f;
            if (!inputVel.IsZero())
            {
                // Cosine between the input direction and the preferred direction. The preferred
                // vector is not normalised, so steep ground can push the value past 1.
                toInputFactor = inputVel.NormalizedVersion().DotProduct(extraSpeedDir); // -1 == altering in opposite direction to tendency. 0 == left/right. 1 == moving how terrain wants.
            }

            mUphillStruggleOscillator.Update(time * Constants.STRUGGLE_OSCILLATOR_RATE);

            float speedFactor;

            if (toInputFactor > 0f) // downhill
            {
                // Downhill alignment of 0 to .5 sets an energy goal of 0 to 1. Energy rises
                // towards it at the downhill acceleration rate, then suppression is subtracted.
                float resultEnergy = Utils.Lerp(toInputFactor, 0f, 0.5f, 0f, 1.0f, true);
                if (mCurrentRunEnergy < resultEnergy)
                {
                    mCurrentRunEnergy += time * Constants.RUN_ACCEL_FACTOR_DOWNHILL;
                }
                speedFactor = CalcCurrentRunEnergy();
            }
            else // uphill
            {
                const float speedRampUpFactor = Constants.SPEED_LOSS_GOT_UPHILL;
                // Uphill alignment beyond .05 drains energy, fully so at .6. The same amount
                // scales the oscillator-driven struggle penalty subtracted from the remaining
                // energy bonus.
                float distanceLost = Utils.Lerp(-toInputFactor, .05f, .6f, 0f, 1f, true);
                mCurrentRunEnergy -= distanceLost * time * speedRampUpFactor;
                if (mCurrentRunEnergy < 0f)
                {
                    mCurrentRunEnergy = 0f;
                }
                float uphillStruggleMin = Constants.UPHILL_STRUGGLE_MIN;
                float uphillStruggleMax = Constants.UPHILL_STRUGGLE_MAX;
                float uphillStruggleRand = Utils.Lerp(mUphillStruggleOscillator.GetValue(), -1, 1, uphillStruggleMin, uphillStruggleMax, true);
                speedFactor = -(distanceLost * uphillStruggleRand) + CalcCurrentRunEnergy();
            }

            if (speedFactor > 0f)
            {
                CueVariableSpeedSounds(speedFactor / 0.7f, "slope_descent");
            }
            else
            {
                CueVariableSpeedSounds(-speedFactor / 0.5f, "slope_ascent");
            }

            // Outside summer the speed bonus is halved, so .4 becomes .2 and input is scaled by
            // 1.2. Uphill penalties are never halved.
            if (World.CurrentSeason != Seasons.Summer && speedFactor > 0f)
            {
                speedFactor *= .5f;
            }
            Vector2f vel = inputVel * (1f + speedFactor);

            vel *= World.DivineAdministrator.GetPlayerSpeedChange();

            return vel;
        }

        /// <summary>
        /// Three layered cues crossfade in as the factor passes .25 to .5, .5 to .75 and .75 to 1.
        /// A factor of .6 gives layer 1 at 1, layer 2 at .4 and layer 3 at 0.
        /// </summary>
        private void CueVariableSpeedSounds(float factor, string cuePrefix)
        {
            float cueVolume = 1f - World.DivineAdministrator.GetEffect(DivEff.MuteTerrain);

            float val1 = Utils.Lerp(factor, .25f, .5f, 0f, 1f, true);
            World.AudioManager.Cue(cuePrefix + 1, val1 * cueVolume);

            float val2 = Utils.Lerp(factor, .5f, .75f, 0f, 1f, true);
            World.AudioManager.Cue(cuePrefix + 2, val2 * cueVolume);

            float val3 = Utils.Lerp(factor, .75f, 1f, 0f, 1f, true);
            World.AudioManager.Cue(cuePrefix + 3, val3 * cueVolume);
        }

        public void ResetRunEnergy()
        {
            mCurrentRunEnergy = mCurrentRunSuppression = 0f;
        }

        /// <summary>
        /// Energy minus suppression, kept between 0 and 1.
        /// </summary>
        private float CalcCurrentRunEnergy()
        {
            return Utils.Clamp(mCurrentRunEnergy - mCurrentRunSuppression, 0f, 1f);
        }

        /// <summary>
        /// Saves the player's position, facing and head tilt, which the constructor restores from a
        /// postcard.
        /// </summary>
        internal void WritePostcardData(PostcardData pcd)
        {
            pcd.PlayerPos = Position;
            pcd.PlayerFacing = FacingAngle;
            pcd.PlayerHeadTilt = HeadTiltAngle;
        }

        private Vector2f mGlassWallVector;
        private float mGlassWallDensity;

        /// <summary>
        /// dir is the direction the wall lets the player move in. A density of 0 disables the wall.
        /// </summary>
        public void SetGlassWall(Vector2f dir, float density)
        {
            mGlassWallDensity = density;
            mGlassWallVector = dir;
        }

        public void ClearGlassWall()
        {
            mGlassWallDensity = 0;
        }

        /// <summary>
        /// Removes density times the part of the velocity moving against the wall direction. With a
        /// unit dir of (1, 0) and velocity (-2, 1), a density of 1 gives (0, 1) and a density of .5
        /// gives (-1, 1). Motion along dir is untouched.
        /// </summary>
        private void ModifyByGlassWall(ref Vector2f vel)
        {
            if (mGlassWallDensity > 0f)
            {
                float curDot = vel.DotProduct(mGlassWallVector);

                if (curDot < 0f)
                {
                    Vector2f parallelComponent = mGlassWallVector * -curDot;
                    vel = vel + parallelComponent * mGlassWallDensity;
                }
            }
        }
    }
}
