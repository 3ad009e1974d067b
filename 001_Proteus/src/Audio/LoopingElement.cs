/*
 * Continuous background loops whose volume follows the strongest cue received each frame, plus the
 * links through which one loop turns another named set up or down. Each LoopingElement owns a
 * one-channel sound bank that plays its file on repeat. Update steps the current volume toward a
 * target derived from the cue, writes the result to the channel and then sends a volume factor to
 * other sets through its ModulationLinks. Links are created by name and are matched to actual sets
 * only in Finalise, once the manager has created every element.
 */
using System;
using System.Collections.Generic;

using SdlDotNet.Audio;

using Jalromex.Core;
using Jalromex.Audio;

namespace Proteus.Audio
{
    /// <summary>
    /// Names a target set and an effect. TargetElementSet stays null until Finalise finds the name,
    /// and stays null if that name is never registered.
    /// </summary>
    public class ModulationLink
    {
        string mTargetName;
        public ElementSet mTargetElementSet;
        public EffectType mEffect;
        public float mMagnitude;

        public string TargetName { get { return mTargetName; } }
        public ElementSet TargetElementSet { get { return mTargetElementSet; } }
        public EffectType Effect { get { return mEffect; } }
        public float Magnitude { get { return mMagnitude; } }

        public enum EffectType
        {
            ChangeVolume,
        }

        public ModulationLink(string name, EffectType eff, float amount)
        {
            mTargetName = name;
            mEffect = eff;
            mMagnitude = amount;
        }

        public void Finalise(Dictionary<string, ElementSet> elements)
        {
            if (elements.ContainsKey(mTargetName))
            {
                mTargetElementSet = elements[mTargetName];
            }
        }
    }

    public class LoopingElement : Element
    {
        #region Fields

        private float mMinVolume;
        private string mAudioFilename;

        float mCurrentCueScore;
        float mCurrentVolume;
        float mTargetVolume;

        float mFadeInTime;
        float mFadeOutTime;
        bool mAutoResetCue;

        private SoundBank mSoundBank;
        bool mRestartOnZero;

        int mOldSdlVolume;
        #endregion

        #region Properties, etc.

        public float MinVolume { get { return mMinVolume; } }

        #endregion

        List<ModulationLink> mModulationLinks = new List<ModulationLink>();

        public LoopingElement(Manager audioManager, string name, string filename)
            :base(name, audioManager)
        {
            mAudioFilename = filename;
            mAutoResetCue = true;
            mFadeInTime = mFadeOutTime = 1;

            // The base constructor has already added this element to its set, so the count
            // includes it. The first loop named "wind" gets bank "wind1" and the second gets
            // "wind2", which keeps banks distinct within a set.
            string sbName = name + audioManager.Elements[name].Count;
            mSoundBank = audioManager.SoundManager.CreateNewSoundBank(sbName, 1);
            mSoundBank.AddSound(Element.MakeAudioFilename(mAudioFilename), mAudioFilename);
            mSoundBank.Load();
        }

        #region Overrides

        /// <summary>
        /// Resets cue and volume so the loop starts silent and fades in on later cues.
        /// </summary>
        public override void Start()
        {
            mCurrentCueScore = 0;
            mCurrentVolume = 0;
            mTargetVolume = 0;
            StartLoop();
        }

        private void StartLoop()
        {
            mSoundBank.PlayLoopedSoundInChannel(0, mAudioFilename, 0);
        }

        public override void Stop()
        {
            mSoundBank.KillChannel(0);
        }

        /// <summary>
        /// Keeps the highest cue seen since the last Update, so several callers cueing in one frame
        /// don't add up.
        /// </summary>
        public override void Cue(float val)
        {
            if (val > mCurrentCueScore)
            {
                mCurrentCueScore = val;
            }

        }
        
        public override void Update(float frameTime, float globalVolume)
        {
            // For example, MinVolume 20, MaxVolume 200 and a cue of 0.5 give a target of 110. A
            // frame with no cue aims at MinVolume.
            mTargetVolume = mCurrentCueScore * (MaxVolume - MinVolume) + MinVolume;

            // Always finish at the same time
            float fRate = MaxVolume / mFadeInTime;
            float dRate = MaxVolume / mFadeOutTime;


            // The fade-in rate is multiplied by the manager's global speed change, which is 2
            // during a fast volume change; the fade-out rate is not.
            Utils.StepTowards(ref mCurrentVolume, mTargetVolume, fRate * Manager.GlobalFadeInSpeedChange, dRate, frameTime);
            mCurrentVolume = Utils.Clamp(mCurrentVolume, 0, 255f);

            // The channel volume folds in modulation from other loops, the global volume and the
            // time-of-day scale, and is truncated to an int.
            int nextSdlVolume = (int)(mCurrentVolume * VolumeModulationFactor * globalVolume * TimeDependentVolumeScale);

            // With RestartOnZero set, a loop that rises from silence is killed and restarted so it
            // plays from the top. mOldSdlVolume starts at 0, so the first audible frame also
            // restarts the loop.
            if (mRestartOnZero && mOldSdlVolume == 0 && nextSdlVolume > 0)
            {
                Stop();
                StartLoop();
            }

            mSoundBank.SetChannelVolume(0, nextSdlVolume);

            mOldSdlVolume = nextSdlVolume;

            // mAutoResetCue is set to true in the constructor, so each cue lasts one frame and
            // must be sent again every frame to hold the volume up.
            if (mAutoResetCue) { mCurrentCueScore = 0; }

            UpdateModulations();
        }

        public void UpdateModulations()
        {
            for (int i = 0; i < mModulationLinks.Count; i++)
            {
                ModulationLink link = mModulationLinks[i];
                if (null != link.TargetElementSet)
                {
                    // The factor sent comes from Utils.Lerp over the time-scaled current volume,
                    // the span 0..MaxVolume and the span 1..Magnitude. The target set multiplies
                    // it into its VolumeModulationFactor.
                    float vol = Utils.Lerp(mCurrentVolume * TimeDependentVolumeScale, 0, MaxVolume, 1, link.Magnitude, true);
                    link.TargetElementSet.RecieveModulation(link.Effect, vol);
                }
                
            }
        }

        #endregion



        public void SetFadeTimes(float inTime, float outTime)
        {
            mFadeInTime = inTime;
            mFadeOutTime = outTime;
        }


        /// <summary>
        /// Also writes the base class's max volume field, so MaxVolume reflects this range.
        /// </summary>
        public void SetVolumeRange(int min, int max)
        {
            mMinVolume = min;
            mMaxVolume = max;
        }

        /// <summary>
        /// Only records the link by name; it has no effect until Finalise matches the name to a
        /// set.
        /// </summary>
        public void ChangeOtherLoopVolume(string name, float amount)
        {
            ModulationLink link = new ModulationLink(name, ModulationLink.EffectType.ChangeVolume, amount);
            mModulationLinks.Add(link);
        }

        #region Debug

        public override string ToString()
        {
            return mAudioFilename + " | v:" + (int)mCurrentVolume + "x" + VolumeModulationFactor + " | q:" + mCurrentCueScore;
        }

        #endregion


        #region IDisposable Members

        /// <summary>
        /// Must run after every element exists, which Manager.LoadSounds ensures by finalising only
        /// after the script has run.
        /// </summary>
        public override void Finalise()
        {
            foreach (ModulationLink link in mModulationLinks)
            {
                link.Finalise(this.AudioManager.Elements);
            }
            base.Finalise();
        }

        #endregion

        #region Debug

        internal override System.Drawing.Color GetDebugDisplayColour()
        {
            System.Drawing.Color col = System.Drawing.Color.White;

            if (mCurrentVolume < 0.5) { col = System.Drawing.Color.Gray; }

            if (VolumeModulationFactor < 0.99)
            {
                col = System.Drawing.Color.FromArgb(col.R, col.B, (byte)((float)col.B * VolumeModulationFactor));
            }

            return col;
        }
        #endregion

        #region IDisposable Members

        public override void Dispose()
        {
            mSoundBank.Unload();
        }

        #endregion

        #region Debug


        public override void RestartOnZero()
        {
            mRestartOnZero = true;
        }

        #endregion
    }
}
