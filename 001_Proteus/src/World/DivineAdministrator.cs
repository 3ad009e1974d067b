/*
 * Maps developer hotkeys to float effect values that other code reads each frame through GetEffect
 * and the speed and time-warp helpers. Each slot of an array indexed by DivEff holds an Effect. On
 * every Update while Active, each Effect reads the keyboard and moves its value according to its
 * mode: tap, hold, toggle or tuneable. The constructor fills the table and then checks that no two
 * effects share a key, apart from the shared colour reset key. When inactive, effects are not
 * updated and keep their last values, while the cached creature-mute factor goes back to 1.
 */
using System;
using Jalromex.Core;
using System.Collections.Generic;


using K = SdlDotNet.Input.Key;

namespace Proteus.World
{
    /// <summary>
    /// A Developer/Debuggery tool.
    /// 
    /// All hotkeys are handled here and in here only so as to make development of such things as
    /// speed, time and various graphical reductions into extreme cases quicker to test and to switch on and off.
    /// 
    /// Warning: This class contains a large collection of magic numbers.
    ///          Also while you can add as many hotkeys as you like to this code, there aren't that many spare keys
    ///          - be judicious.
    /// </summary>
    public class DivineAdministrator
    {
        /// <summary>
        /// One hotkey-driven value. Its range is 0 to 1 with a default of 0 unless WithMinMaxDef is
        /// called. The With methods return the same instance so they can be chained in the
        /// constructor table.
        /// </summary>
        class Effect
        {
            public enum Type
            {
                Tap,        // taps (triggers effect on the frame the key is pressed, otherwise off)
                Hold,       // holds (makes effect last while held then turns off)
                Toggle,     // turns the effect on and off
                Tuneable,   // when key pressed resets to default - otherwise you can use up/down keys to tweak the value into a new, sticky mode
            }

            K mKey;          // either the single key you hit for the effect or the reset key for a tuneable effect
            K mKeyUp;        // for a tuneable key, the key to increase the value
            K mKeyDown;      // for a tuneable key, the key to decrease the value
            
            Type mType;
            /// <summary>
            /// The value handed out by GetValue. Hold, Toggle and Tuneable change it through a
            /// rate, while Tap sets it directly.
            /// </summary>
            float mCurrentValue;
            /// <summary>
            /// The rate actually applied this frame, stepped toward mDesiredRate in
            /// ApplyDesiredRate.
            /// </summary>
            float mCurrentRate;
            float mDesiredRate;
            /// <summary>
            /// Units per unit of time. For Hold and Toggle, an effect with speed 0.2 takes 5 time
            /// units to climb from 0 to 1 once the rate has reached it.
            /// </summary>
            float mSpeed;
            float mMaxValue = 1f;
            /// <summary>
            /// Only used by Toggle, and flipped on each press.
            /// </summary>
            bool mToggleState;

            float mMinValue;
            float mDefaultValue;
            /// <summary>
            /// When set, leaving the range wraps to the other end instead of clamping.
            /// </summary>
            bool mWrap;
            /// <summary>
            /// When set, each fresh press of a tuneable's reset key picks a new default at random
            /// within the range.
            /// </summary>
            bool mRandomDefault;

            /// <summary>
            /// Used for Tap, Hold and Toggle effects; the up and down keys stay unset.
            /// </summary>
            public Effect(K key, float speed, Type type)
            {
                mSpeed = speed;
                mKey = key;
                mType = type;
            }

            /// <summary>
            /// Builds a Tuneable effect: keyDown and keyUp nudge the value, and keyReset eases it
            /// back to the default.
            /// </summary>
            public Effect(K keyDown, K keyUp, K keyReset, float speed)
            {
                mSpeed = speed;
                mKey = keyReset;
                mKeyDown = keyDown;
                mKeyUp = keyUp;
                mType = Type.Tuneable;
            }

            /// <summary>
            /// Also sets the current value to the default, so the effect starts at def. For Hold
            /// and Toggle effects the default isn't used afterwards, because the value rests at min
            /// whenever the key is up.
            /// </summary>
            public Effect WithMinMaxDef(float min, float max, float def)
            {
                mMinValue = min;
                mMaxValue = max;
                mDefaultValue = def;
                mCurrentValue = mDefaultValue;
                return this;
            }

            public Effect WithRandomDefault()
            {
                mRandomDefault = true;
                return this;
            }

            public Effect WithWrappedRange()
            {
                mWrap = true;
                return this;
            }

            public override string ToString()
            {
                return mCurrentValue.ToString();
            }

            /// <summary>
            /// Called once per frame with the frame's time step. The rng is only used by tuneables
            /// with a random default.
            /// </summary>
            public void Update(float time, WwRandom rng)
            {
                switch (mType)
                {
                    // Only reached for a Type value outside the four declared ones.
                    default:
                        throw new Exception();
                    // Holding ramps toward max and releasing ramps back to min, clamped or wrapped
                    // in ApplyDesiredRate.
                    case Type.Hold:
                        if (Jalromex.Core.Game.Keys.KeyHeld(mKey))
                            mDesiredRate = mSpeed;
                        else
                            mDesiredRate = -mSpeed;
                        ApplyDesiredRate(time);
                        break;
                    // The value is max only on the frame of the press and min on every other
                    // frame, so readers must look every frame or miss it.
                    case Type.Tap:
                        if (Jalromex.Core.Game.Keys.KeyJustPressed(mKey))
                            mCurrentValue = mMaxValue;
                        else
                            mCurrentValue = mMinValue;
                        break;
                    // A press flips the target, and the value then ramps like a held key: toward
                    // max while on and back to min while off.
                    case Type.Toggle:
                        if (Jalromex.Core.Game.Keys.KeyJustPressed(mKey))
                            mToggleState = !mToggleState;
                        if (mToggleState)
                            mDesiredRate = mSpeed;
                        else
                            mDesiredRate = -mSpeed;
                        ApplyDesiredRate(time);
                        break;
                    // When several keys are held, up beats down and both beat reset. With none
                    // held the desired rate is 0.
                    case Type.Tuneable:
                        if (Jalromex.Core.Game.Keys.KeyHeld(mKeyUp))
                            mDesiredRate = mSpeed;
                        else if (Jalromex.Core.Game.Keys.KeyHeld(mKeyDown))
                            mDesiredRate = -mSpeed;
                        else if (Jalromex.Core.Game.Keys.KeyHeld(mKey))
                        {
                            // Only on the first frame of the press, so holding the key keeps one
                            // random target rather than picking a new one each frame.
                            if (mRandomDefault && Jalromex.Core.Game.Keys.KeyJustPressed(mKey))
                                mDefaultValue = rng.RandomInRange(mMinValue, mMaxValue);
                            if (mCurrentValue < mDefaultValue)
                                mDesiredRate = mSpeed;
                            else if (mCurrentValue > mDefaultValue)
                                mDesiredRate = -mSpeed;
                            // Snaps once the gap is smaller than the speed itself, not speed times
                            // time. For SunX (speed 14, default 80), a value of 70 is within 14
                            // and jumps straight to 80.
                            if (Math.Abs(mCurrentValue - mDefaultValue) < Math.Abs(mDesiredRate))
                            {
                                mCurrentValue = mDefaultValue;
                                mCurrentRate = 0f;
                                mDesiredRate = 0f;
                            }
                        }
                        else
                        {
                            mDesiredRate = 0f;
                        }

                        ApplyDesiredRate(time);

                        break;

                }
            }


            /// <summary>
            /// Steps mCurrentRate toward mDesiredRate with Utils.StepTowards, using 100000 as both
            /// limits, then integrates the rate over the time step.
            /// </summary>
            private void ApplyDesiredRate(float time)
            {
                float limitMagnitude = 100000f;
                Utils.StepTowards(ref mCurrentRate, mDesiredRate, limitMagnitude, limitMagnitude, time);
                mCurrentValue += mCurrentRate * time;
                // Wrapping moves the value by at most one range length per frame. For SunY (0 to
                // 1), a value of 1.05 becomes 0.05.
                if (mWrap)
                {
                    float range = mMaxValue - mMinValue;
                    if (mCurrentValue > mMaxValue)
                        mCurrentValue -= range;
                    else if (mCurrentValue < mMinValue)
                        mCurrentValue += range;
                }
                else
                {
                    Utils.Clamp(ref mCurrentValue, mMinValue, mMaxValue);
                }
            }

            internal float GetValue()
            {
                return mCurrentValue;
            }

            /// <summary>
            /// Lists the bound keys in down, up, main order, each followed by a slash, such as
            /// "One/Two/BackQuote/" for ColourR. Keys equal to K.Unknown are left out.
            /// </summary>
            internal string GetKeyString()
            {
                string line = "";

                if (mKeyDown != K.Unknown)
                    line += mKeyDown + "/";

                if (mKeyUp != K.Unknown)
                    line += mKeyUp + "/";

                if (mKey != K.Unknown)
                    line += mKey + "/";

                return line;
            }

            /// <summary>
            /// Uses the same order and filtering as GetKeyString, and feeds CheckForClashes.
            /// </summary>
            internal List<K> GetListOfKeys()
            {
                List<K> retVal = new List<K>();

                if (mKeyDown != K.Unknown)
                    retVal.Add(mKeyDown);

                if (mKeyUp != K.Unknown)
                    retVal.Add(mKeyUp);

                if (mKey != K.Unknown)
                    retVal.Add(mKey);

                return retVal;
            }
            
        }

        /// <summary>
        /// While false, Update freezes every effect at its last value.
        /// </summary>
        bool mActive;
        public bool Active
        {
            get { return mActive; }
            set { mActive = value; }
        }

        /// <summary>
        /// Indexed by DivEff. Any slot left null is skipped by Update and the display, and
        /// GetEffect on it gives 0.
        /// </summary>
        Effect[] mEffects = new Effect[(int)DivEff.Num];

        /// <summary>
        /// Holds 1 minus the MuteCreatures value and is refreshed in Update. A value of 1 means no
        /// muting, and it resets to 1 whenever the administrator is inactive.
        /// </summary>
        public float mCacheMuteCreatures = 1f;

        public DivineAdministrator()
        {
            if (mActive)
                Proteus.Game.ProteusGame.CheatKeysEnabled = false;
            // Hold effects without WithMinMaxDef run from 0 to 1 and rest at 0. Keys must stay
            // unique except BackQuote, which CheckForClashes skips.
            mEffects[(int)DivEff.PlayerMoveSpeedSlow] = new Effect(K.S, 0.2f, Effect.Type.Hold);
            mEffects[(int)DivEff.PlayerMoveSpeedFast] = new Effect(K.LeftAlt, 0.2f, Effect.Type.Hold);
            mEffects[(int)DivEff.TimeAccelSlow] = new Effect(K.A, 0.05f, Effect.Type.Hold);

            mEffects[(int)DivEff.MuteCreatures] = new Effect(K.X, 0.4f, Effect.Type.Hold);
            mEffects[(int)DivEff.Mute] = new Effect(K.Z, 0.4f, Effect.Type.Hold);
            mEffects[(int)DivEff.MuteSickness] = new Effect(K.C, 0.4f, Effect.Type.Hold);
            mEffects[(int)DivEff.MutePost] = new Effect(K.V, 0.4f, Effect.Type.Hold);
            // Rests at 1 and climbs toward 2.5 while G is held.
            mEffects[(int)DivEff.MuteGravity] = new Effect(K.G, 0.1f, Effect.Type.Hold).WithMinMaxDef(1f,2.5f,1f);

            // The three colour tuneables share BackQuote, so one press resets all of them
            // together.
            mEffects[(int)DivEff.ColourR] = new Effect(K.One, K.Two, K.BackQuote, 0.2f).WithMinMaxDef(0f, 1f, 0f);
            mEffects[(int)DivEff.ColourG] = new Effect(K.Three, K.Four, K.BackQuote, 0.2f).WithMinMaxDef(0f, 1f, 0f);
            mEffects[(int)DivEff.ColourB] = new Effect(K.Five, K.Six, K.BackQuote, 0.2f).WithMinMaxDef(0f, 1f, 0f);

            mEffects[(int)DivEff.TimeDecel] = new Effect(K.Minus, 0.4f, Effect.Type.Hold);
            mEffects[(int)DivEff.TimeAccel] = new Effect(K.Equals, 0.4f, Effect.Type.Hold);
            
            // At speed 14 the value crosses the gap from 10 to the default of 80 in under 6 time
            // units.
            mEffects[(int)DivEff.SunX] = new Effect(K.Comma, K.Period, K.Slash, 14).WithMinMaxDef(10, 90, 80);
            // SunY and SunZ wrap over 0 to 1, and each reset picks a fresh random default.
            mEffects[(int)DivEff.SunY] = new Effect(K.Keypad1, K.Keypad4, K.Keypad7, 0.1f).WithMinMaxDef(0, 1, 0.2f).WithWrappedRange().WithRandomDefault();
            mEffects[(int)DivEff.SunZ] = new Effect(K.Keypad2, K.Keypad5, K.Keypad8, 0.1f).WithMinMaxDef(0, 1, 0.52f).WithWrappedRange().WithRandomDefault();
            
            mEffects[(int)DivEff.SunSaturation] = new Effect(K.RightControl, 0.2f, Effect.Type.Hold);
            // A Toggle with speed 1 fades fully in or out over one time unit at full rate.
            mEffects[(int)DivEff.RandomTint] = new Effect(K.Keypad0, 1, Effect.Type.Toggle);
            mEffects[(int)DivEff.SensitivityModifier] = new Effect(K.Seven, 1.6f, Effect.Type.Hold);
            mEffects[(int)DivEff.SensitivityModifierInv] = new Effect(K.Eight, 0.6f, Effect.Type.Hold);
            mEffects[(int)DivEff.PlayerThreatRange] = new Effect(K.Nine, 10.6f, Effect.Type.Hold);

            mEffects[(int)DivEff.TeleportMedow] = new Effect(K.B, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.TeleportForest] = new Effect(K.D, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.TeleportSea] = new Effect(K.F, 1, Effect.Type.Tap);

            mEffects[(int)DivEff.WaterLevel] = new Effect(K.LeftShift, 2f, Effect.Type.Hold).WithMinMaxDef(0, 3.3f, 0);

            mEffects[(int)DivEff.TextureDetail] = new Effect(K.Zero, 1, Effect.Type.Tap);

            mEffects[(int)DivEff.FogStart] = new Effect(K.LeftBracket, 10, Effect.Type.Hold);
            mEffects[(int)DivEff.FogEnd] = new Effect(K.RightBracket, 10, Effect.Type.Hold);

            mEffects[(int)DivEff.MaterialProps0A] = new Effect(K.Q, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.MaterialProps0B] = new Effect(K.W, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.MaterialProps1A] = new Effect(K.E, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.MaterialProps1B] = new Effect(K.R, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.MaterialProps2A] = new Effect(K.T, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.MaterialProps2B] = new Effect(K.Y, 1, Effect.Type.Tap);

            mEffects[(int)DivEff.IdMapMat0] = new Effect(K.U, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.IdMapMat1] = new Effect(K.I, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.IdMapMat2] = new Effect(K.O, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.IdMapToggle] = new Effect(K.P, 1, Effect.Type.Tap);

            mEffects[(int)DivEff.PauseMenu] = new Effect(K.Tab, 1, Effect.Type.Tap);
            mEffects[(int)DivEff.HudFade] = new Effect(K.Semicolon, 10, Effect.Type.Hold);

            // At full rate, speed 2000 would cross the 0 to 1 range in 1/2000 of a time unit
            // before clamping.
            mEffects[(int)DivEff.CharCreateRed] = new Effect(K.J, 2000, Effect.Type.Hold);
            mEffects[(int)DivEff.CharCreateGreen] = new Effect(K.K, 2000, Effect.Type.Hold);
            mEffects[(int)DivEff.CharCreateBlue] = new Effect(K.L, 2000, Effect.Type.Hold);

            // Runs after the table is full so that every binding is compared.
            CheckForClashes();
        }

        /// <summary>
        /// Maps each key to the first effect that used it. Any later effect using the same key
        /// brings up a message box naming the key and that first effect, and the later binding is
        /// not recorded. BackQuote is exempt because the colour tuneables share it. F12, read
        /// directly in Update, is not part of this table.
        /// </summary>
        private void CheckForClashes()
        {
            Dictionary<K, DivEff> keys = new Dictionary<K,DivEff>();
            for (int i=0; i<mEffects.Length; i++)
            {
                if (mEffects[i] != null)
                {
                    List<K> list = mEffects[i].GetListOfKeys();

                    foreach (K k in list)
                    {
                        if (k != K.BackQuote)
                        {
                            if (keys.ContainsKey(k))
                            {
                                System.Windows.Forms.MessageBox.Show(k + " is already assigned to " + keys[k], "Error Setting up key mapping");
                            }
                            else
                            {
                                keys.Add(k, (DivEff)i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Called once per frame with that frame's time step; it does nothing to the effects while
        /// inactive.
        /// </summary>
        internal void Update(float time, WwRandom rng)
        {
            if (Active)
            {
                // Holding F12 shows the keys and value of every effect.
                if (Jalromex.Core.Game.Keys.KeyHeld(K.F12))
                    DebugDisplay();
                
                // Computed before the effects update, so it carries the value from the end of the
                // previous frame.
                mCacheMuteCreatures = 1 - GetEffect(DivEff.MuteCreatures);

                for (int i = 0; i < mEffects.Length; ++i)
                {
                    if (mEffects[i] != null)
                        mEffects[i].Update(time, rng);
                }
            }
            else
            {
                mCacheMuteCreatures = 1f;
            }
        }

        /// <summary>
        /// Draws one row per slot at y = 10 + 16 * index, so null slots leave blank rows. A row
        /// reads like "S/PlayerMoveSpeedSlow 0.4".
        /// </summary>
        private void DebugDisplay()
        {
            for (int i = 0; i < mEffects.Length; ++i)
            {
                if (mEffects[i] != null)
                    Jalromex.Debugging.DebugText.DrawString(mEffects[i].GetKeyString() + (DivEff)i + " " + mEffects[i].ToString(), 10, 10 + 16 * i);
            }
        }

        /// <summary>
        /// Null slots give 0, which the helpers below treat as no change.
        /// </summary>
        internal float GetEffect(DivEff divEff)
        {
            return mEffects[(int)divEff]?.GetValue() ?? 0f;
        }

        /// <summary>
        /// Slow at full gives 0 (standing still), and fast at full gives 2.5. With slow at 0.5 and
        /// fast at 0.4, the factor is 0.5 * 1.6 = 0.8.
        /// </summary>
        internal float GetPlayerSpeedChange()
        {
            float retVal = 1f;
            retVal *= 1 - GetEffect(DivEff.PlayerMoveSpeedSlow)*1f;
            retVal *= 1 + GetEffect(DivEff.PlayerMoveSpeedFast) * 1.5f;
            return retVal;
        }

        /// <summary>
        /// Ranges from 0.01 with decel fully on to 50 with accel fully on. Both at full give 0.01 *
        /// 50 = 0.5.
        /// </summary>
        internal float GetTimeWarp()
        {
            float retVal = 1f;
            retVal *= (1 - GetEffect(DivEff.TimeDecel) * 0.99f);
            retVal *= (1 + GetEffect(DivEff.TimeAccel) * 49);
            return retVal;
        }
    }
}
