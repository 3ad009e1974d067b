/*
 * Provides a plant world object drawn as a billboard sprite that can change by season, wobble when
 * tweaked and pulse to a beat. The constructor loads one animation per season, or a single stem
 * animation with a random frame. SetFrame caches the frame's source rectangle and world size for
 * drawing. Tweak starts a decaying sway that Update advances and Draw applies by nudging Position
 * only while drawing. SetSummerBeatPulse sets a scale pulse that Draw uses once and then clears.
 */
using System;
using Jalromex.Maths;
using Tianxia.Drawing;
using Jalromex.Core;
using Tao.OpenGl;
using Proteus.Game;
using System.Drawing;
using Jalromex.Animationery;

namespace Proteus.World
{
    class Herb : WorldObject
    {
        /// <summary>
        /// Database entry for this herb type, read again for seasons, nectar, sinking and sound.
        /// </summary>
        WDBI_Herb mInitData;

        /// <summary>
        /// The trampled state lasts as long as this timer is above zero.
        /// </summary>
        float mTimeToTrampleRecovery = 0;
        public bool IsTrampled { get { return mTimeToTrampleRecovery > 0; } }

        float mTweakAmplitude;
        float mTweakTime;
        float mTweakProgress;
        /// <summary>
        /// Latest sway offset from EvaluateTweak; Draw uses it only while mTweakTime is above zero.
        /// </summary>
        float mTweakOut = 0;

        /// <summary>
        /// Cached by SetFrame so drawing does not need to query the animation each frame.
        /// </summary>
        Rectangle mSrcRect;
        Vector2f mSize;

        public Herb(string typename, Vector3f pos, GameWorld world)
            : base(typename, pos, world)
        {
            mInitData = (WDBI_Herb)world.WorldDatabase.GetItem(typename);

            this.InitCommon(mInitData);

            BillboardResFactor = 4;

            // match animation order in Animationery with Season enum order!! Ugh.
            if (mInitData.mSeasonSprites != null)
            {
                foreach (var kvp in mInitData.mSeasonSprites)
                {
                    // Each animation is named by its season key's string, which SetSpriteForSeason
                    // later looks up with the season index.
                    LoadBillboard(kvp.Value, kvp.Key.ToString());
                }
                SetSpriteForSeason(0);
            }
            else
            {
                LoadBillboard(mInitData.StemSprite);
                // Random starting frame so neighbouring herbs of one type do not all look alike.
                SetFrame(world.RNG.Next(mCurrentAnimation.GetNumFrames()));
            }
            ColorName = mInitData.ColorName;
        }

        /// <summary>
        /// Converts a sprite rectangle in pixels to world units: divide by GameWorld.PixelsPerTile,
        /// then by BillboardResFactor.
        /// </summary>
        public Vector2f CalcSize(Rectangle srcRect)
        {
            var size = new Vector2f(srcRect.Width, srcRect.Height);
            size /= GameWorld.PixelsPerTile;
            size /= BillboardResFactor;
            return size;
        }

        void SetFrame(int frame)
        {
            mCurrentAnimation.CurrentFrame = frame;
            mSrcRect = mCurrentAnimation.GetCurrentFrame().frame;
            mSize = CalcSize(mSrcRect);
        }

        /// <summary>
        /// Keeps the current frame index, so the new animation needs at least that many frames.
        /// </summary>
        void SwitchAnim(string animName)
        {
            int currFrame = CurrentAnimation.CurrentFrame;
            mCurrentAnimation = mAnimationDictionary[animName];
            SetFrame(currFrame);
        }

        public override void ShuffleGraphics()
        {
            if (CurrentAnimation != null)
            {
                int i = World.RNG.Next(CurrentAnimation.GetNumFrames());
                SetFrame(i);
            }
        }

        public override void OnSeasonChange()
        {
            if (mInitData.mSeasonSprites != null)
            {
                SetSpriteForSeason(World.CurrentSeason);
            }
        }

        /// <summary>
        /// A season with no animation sets mCurrentAnimation to null, which makes DrawHerb draw
        /// nothing and ShuffleGraphics do nothing.
        /// </summary>
        void SetSpriteForSeason(int seasonId)
        {
            var key = seasonId.ToString();
            if (mAnimationDictionary.ContainsKey(key))
            {
                mCurrentAnimation = mAnimationDictionary[key];
                ShuffleGraphics();
            }
            else
            {
                mCurrentAnimation = null;
            }
        }

        /// <summary>
        /// Lowers the herb by half the height of frame 0 of whichever animation the dictionary
        /// yields first; the loop stops after one value.
        /// </summary>
        public void SitInGround()
        {
            if (mInitData.HalfUnderground)
            {
                float size = 0;
                foreach (var currAnim in mAnimationDictionary.Values)
                {
                    size = CalcSize(currAnim.GetFrame(0).frame).Y * 0.5f;
                    break;
                }
                ChangePosition(0, 0, -size);
            }
        }

        public void Tweak()
        {
            // Amplitude 0.04 to 0.05 with a random sign, lasting 0.5 to 0.8 seconds.
            Tweak(World.RNG.RandomInRange(0.04f, 0.05f) * (World.RNG.RandomBool() ? 1 : -1), World.RNG.RandomInRange(0.5f, 0.8f));
        }

        public void Tweak(float amp, float dur)
        {
            mTweakAmplitude = amp;
            mTweakTime = dur;
            mTweakProgress = 0;
            // A zero or negative duration leaves the previous mTweakOut, which Draw ignores
            // because mTweakTime is not positive.
            if (mTweakTime > 0)
            {
                mTweakOut = EvaluateTweak();
            }
        }

        public void UpdateTweak(float timeDelta)
        {
            if (mTweakTime > 0)
            {
                mTweakProgress += timeDelta;
                mTweakOut = EvaluateTweak();
            }
        }

        /// <summary>
        /// Returns a sine at 10 rad/s scaled by a linear fade to zero over mTweakTime, then pushed
        /// away from zero. For example, amplitude 0.045, duration 0.6 and t = 0.1: sin(1) = 0.841,
        /// times 0.833 = 0.701, (0.701 + 1) * 0.5 = 0.851, times 0.045 = 0.038. Once the time runs
        /// out it clears amplitude and time, which ends the tweak.
        /// </summary>
        float EvaluateTweak()
        {
            if (mTweakProgress < mTweakTime)
            {
                float t = mTweakProgress;
                float val = (float)Math.Sin(t * 10) * (1 - t / mTweakTime);
                // Any nonzero value maps into 0.5 to 1 in size with its sign kept, so the sway
                // stays visible until it ends.
                val = (val + Math.Sign(val)) * 0.5f;
                val *= mTweakAmplitude;
                return val;
            }
            else
            {
                this.mTweakAmplitude = 0;
                this.mTweakTime = 0;
                return 0;
            }
        }

        internal override void Update(float time)
        {
            base.Update(time);
            UpdateTweak(time);
        }

        // hack to try do more with less: check angle once and then cull each plant.
        static bool oldStylePreCheck = true;
        /// <summary>
        /// With the pre-check on and old-style render off, culling is done here and drawing goes
        /// through SimpleBB.
        /// </summary>
        static bool oldStyleRender = false;

        public override void Draw()
        {
            if (HideInSeasons[World.CurrentSeason])
                return;

            if (mTweakTime > 0)
            {
                // The sway is sideways relative to the player's view plus a lift by its size;
                // Position is restored right after drawing so the offset never persists.
                Vector3f push = World.Player.RightVec * (mTweakOut * 0.5f);
                push.Z += Math.Abs(mTweakOut);
                Position += push;
                DrawHerb();
                Position -= push;
            }
            else
            {
                DrawHerb();
            }

            // The pulse lasts one draw; SetSummerBeatPulse must set it again before the next one.
            mSummerBeatPulse = 0;
        }

        private void DrawHerb()
        {
            Vector3f camForward = new Vector3f(0, 0, 0);

            Vector3f delta = new Vector3f(0, 0, 0);
            float distSqr = 0;
            if (oldStylePreCheck)
            {
                camForward = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
                delta = World.TxRenderer.Camera.Position - this.Position;
                distSqr = delta.LengthSquared;

                // Skips herbs farther than DrawDistance, comparing squared lengths so no square
                // root is needed.
                if (distSqr > DrawDistance * DrawDistance)
                    return;

                // delta points from the herb to the camera, so a positive dot with the view
                // direction means the herb is behind the camera; herbs within 2 units (distSqr 4)
                // are still drawn.
                if (delta.DotProduct(camForward) > 0.0f && distSqr > 4.0f)
                    return;
            }
            if (mCurrentAnimation != null)
            {
                var tint = World.ClutManager.GetColor(ColorName);

                if (oldStyleRender)
                {
                    if (IgnoreLighting)
                        tint = ColorF.White;
                    else
                        tint = World.CurrentGeneralTintColor;

                    DrawBillboard(Position, tint, mCurrentAnimation, BBZMode, BillboardFlip, camForward, (float)Math.Sqrt(distSqr));
                }
                else
                {
                    // A pulse of 1 enlarges the sprite by 15 percent on top of the vignette scale.
                    float flailScale = World.VignetteManager.SpriteScale * (1f + mSummerBeatPulse * 0.15f);
                    SimpleBB.DrawBottomAnchor(tint, mSrcRect, mCurrentAnimation.TextureHandle, Position, mSize.X, mSize.Y, Vector3f.UnitZ * flailScale, World.Player.RightVec * flailScale);
                }
            }
        }

        float mSummerBeatPulse = 0;

        internal bool HasNectarNow()
        {
            return mInitData.HasNectar(World.CurrentSeason);
            
        }

        internal void SetSummerBeatPulse(float maxValue, float dist, bool beat)
        {
            if (mInitData.SoundCue != null)
            {
                // Utils.Lerp is given dist with the range 2 to 4 and the outputs 1 and 0, clamped,
                // so the pulse falls off with distance before the sigmoid shapes it.
                float mix = Utils.Lerp(dist, 2, 4, 1, 0, true);
                mix = Utils.Sigmoid(mix);

                mSummerBeatPulse = maxValue * mix;
                // On a beat the frame may change at random, with a chance that rises with the
                // pulse strength.
                if (beat && World.RNG.RandomBool(mix * maxValue))
                {
                    this.ShuffleGraphics();
                }
            }
        }
    }
}
