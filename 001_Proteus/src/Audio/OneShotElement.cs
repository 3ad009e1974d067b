/*
 * Triggered sounds that play once per cue, choosing among several files either at random or in
 * sequence. All cues in a frame collapse to their maximum and are held as a pending volume. Update
 * fires one sound when something is pending and the repeat interval has passed, at a velocity
 * built from the pending level and the shared volume factors. Start and Stop are empty.
 */
using Jalromex.Core;
using SdlDotNet.Audio;
using System;
using Jalromex.Audio;

namespace Proteus.Audio
{
    public class OneShotElement : Element
    {
        SoundBank mSoundBank;

        string[] mFilenames;
        float mPendingVolume;
        WwRandom mRNG;

        int mSequentialIndex = 0;
        bool mSequential = false;

        float mRepeatInterval = 0;
        float mTimeSinceLastTrigger = 0;

        #region Properties etc

        public bool Sequential
        {
            get
            {
                return mSequential;
            }
            set
            {
                mSequential = value;
            }
        }

        #endregion

        public OneShotElement(Manager audioManager, WwRandom rng, int channels, string name, string filenames)
            : base(name, audioManager)
        {
            mRNG = rng;
            mPendingVolume = 0;
            // Filenames arrive as one ';'-separated string; "a;b" loads two sounds into a bank
            // with the given channel count.
            mFilenames = filenames.Split(';');

            mSoundBank = audioManager.SoundManager.CreateNewSoundBank(name, channels);

            for (int i = 0; i < mFilenames.Length; i++)
            {
                mSoundBank.AddSound(Element.MakeAudioFilename(mFilenames[i]), mFilenames[i]);
            }

            mSoundBank.Load();
        }

        public override void Cue(float val)
        {
            mPendingVolume = Math.Max(mPendingVolume, val);
        }

        public override void SetIndex(int index)
        {
            // Wraps the index, so with three files an index of 4 selects the second file.
            mSequentialIndex = index % mFilenames.Length;
        }

        public override void Update(float frameTime, float globalVolume)
        {
            // Pending cues are kept until the interval has passed, so repeated cueing during the
            // wait fires once, at the loudest level, when the wait ends. Time only accumulates on
            // frames that don't fire.
            if (mPendingVolume > 0 && mTimeSinceLastTrigger >= mRepeatInterval) 
            {
                mPendingVolume = Utils.Clamp(mPendingVolume, 0, 255f);

                int velocity = (int)(mPendingVolume * VolumeModulationFactor * MaxVolume * TimeDependentVolumeScale * globalVolume);

                int soundFileIndex;

                if (mSequential)
                {
                    soundFileIndex = mSequentialIndex;
                    // Only triggers with a velocity above 1 advance the sequence, so a near-silent
                    // play doesn't use up the next file.
                    if (velocity > 1)
                    {
                        mSequentialIndex = (mSequentialIndex + 1) % mFilenames.Length;
                    }
                }
                else
                {
                    // The generator must be a MonoSource.MonoRandom, or this cast throws.
                    soundFileIndex = ((MonoSource.MonoRandom)mRNG).Next(mFilenames.Length);
                }

                mSoundBank.PlaySound(mFilenames[soundFileIndex], velocity);

                mPendingVolume = 0;
                mTimeSinceLastTrigger = 0;
            }
            else
            {
                mTimeSinceLastTrigger += frameTime;
            }
        }

        public override void Start()
        {
            
        }

        public override void Stop()
        {
            
        }


        #region Debug

        public override string ToString()
        {
            return "1/" + mFilenames[0] + " | v:" + (int)mPendingVolume;
        }

        /// <summary>
        /// Setting the elapsed time to the interval lets the first cue fire immediately.
        /// </summary>
        public void SetRepeatInterval(int t)
        {
            mRepeatInterval = t;
            mTimeSinceLastTrigger = mRepeatInterval;
        }

        internal override System.Drawing.Color GetDebugDisplayColour()
        {
            float alpha = Utils.Lerp(mTimeSinceLastTrigger, 0, 1, 1, 0, true);
            var col = System.Drawing.Color.FromArgb((int)(alpha * 255), System.Drawing.Color.Violet);
            return col;
        }
        #endregion

        #region IDisposable Members

        public override void Dispose()
        {
            mSoundBank.Unload();
        }

        #endregion
    }
}
