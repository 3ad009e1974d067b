/*
 * Base class for one sound source that the audio manager drives each frame. Constructing an
 * element registers it with its Manager, which groups elements by name into ElementSets and passes
 * cue, start, stop and update calls on to them. Subclasses turn cue levels into playback and scale
 * their output by three shared factors kept here: a maximum volume, a product of volume
 * modulations sent by other elements, and a time-of-day scale rebuilt from tag intensities.
 * Modulations keep multiplying together until ClearModulations runs, which the manager calls right
 * after each set's update.
 */
using System;
using System.Collections.Generic;

using System.Drawing;
using SdlDotNet.Audio;
using SdlDotNet.Core;
using Jalromex.Maths;
using LuaInterface;
using Jalromex.Core;
using Proteus.World;

namespace Proteus.Audio
{
    public abstract class Element : IDisposable
    {
        #region Fields

        private Manager mAudioManager;
        private string mName;

        protected float mMaxVolume = 255f;

        /// <summary>
        /// Maps a time-of-day tag to the volume weight this element gets while that tag is active.
        /// When it is empty, the element ignores time of day.
        /// </summary>
        Dictionary<string, float> mTimeOfDayTags = new Dictionary<string, float>();
        float mTimeDependentVolumeScale = 1f;

        #endregion

        #region Properties, etc

        public float MaxVolume { get { return mMaxVolume; } }

        public void SetMaxVolume(float vol) { mMaxVolume = vol; }
 
        public Manager AudioManager { get { return mAudioManager; } }
        public string Name { get { return mName; } }



        #endregion

        #region Abstract Functions




        public abstract void Cue(float val);
        public abstract void Update(float frameTime, float globalVolume);

        public abstract void Start();
        public abstract void Stop();

        #endregion

        public Element(string name, Manager audioManager)
        {
            mName = name;
            mAudioManager = audioManager;
            // Registration happens here, so by the time a subclass constructor body runs, the
            // manager's set for this name already contains this element.
            audioManager.AddElement(this);
        }

        public void AddTimeTag(string tag, float volume)
        {
            mTimeOfDayTags[tag] = volume;
        }

        #region Virtual Functions

        public virtual void Finalise()
        {
        }

        public virtual void RestartOnZero()
        {

        }


        #endregion

        private float mVolumeModulationFactor = 1f;
        protected float VolumeModulationFactor { get { return mVolumeModulationFactor; } }

        public void ClearModulations()
        {
            mVolumeModulationFactor = 1f;
        }
        /// <summary>
        /// Effects multiply together until the next ClearModulations, so two ChangeVolume links of
        /// 0.5 and 0.8 give a factor of 0.4. Effect types other than ChangeVolume are ignored.
        /// </summary>
        public void RecieveModulation(ModulationLink.EffectType effect, float amount)
        {
            switch (effect)
            {
                case ModulationLink.EffectType.ChangeVolume:
                    // Just multiply in
                    mVolumeModulationFactor = mVolumeModulationFactor * amount;
                    break;

                default:
                    break;
            }               
        }


        // FOR DEBUG PURPOSES
        internal abstract Color GetDebugDisplayColour();

        /// <summary>
        /// With tags defined, the scale is the weighted sum of the matching tags. For example, tags
        /// day=1 and night=0.2 with intensities day 0.75 and night 0.25 give 0.75 + 0.05 = 0.8. Any
        /// array length other than two uses only the first entry.
        /// </summary>
        internal void SetTimeVolumeScale(Intensity[] intensities)
        {
            if (mTimeOfDayTags.Count == 0)
            {
                mTimeDependentVolumeScale = 1f;
            }
            else
            {
                if (intensities.Length == 2)
                {
                    mTimeDependentVolumeScale = 
                        GetVolumeFromTagIntensity(intensities[0]) +
                        GetVolumeFromTagIntensity(intensities[1]);
                }
                else
                {
                    mTimeDependentVolumeScale = 
                        GetVolumeFromTagIntensity(intensities[0]);
                }
            }
        }

        /// <summary>
        /// A tag this element doesn't list contributes 0, so if tags are defined but none of the
        /// intensities match, the element is silenced.
        /// </summary>
        private float GetVolumeFromTagIntensity(Intensity intensity)
        {
            bool hasTag = mTimeOfDayTags.ContainsKey(intensity.audioTag);
            if (hasTag)
            {
                return mTimeOfDayTags[intensity.audioTag] * intensity.amount;
            }
            else
            {
                return 0f;
            }
        }

        protected float TimeDependentVolumeScale
        {
            get
            {
                return mTimeDependentVolumeScale;
            }
        }

        /// <summary>
        /// Bare names get the audio folder and an .ogg extension, so "birds" becomes
        /// "Resources/Audio/birds.ogg", while "Resources/x.wav" is returned unchanged.
        /// </summary>
        public static string MakeAudioFilename(string f)
        {
            string file = f;
            if (!file.StartsWith("Resources")) { file = "Resources/Audio/" + file; }
            if (!file.EndsWith(".ogg") && !file.EndsWith(".wav")) { file += ".ogg"; }
            return file;
        }

        #region IDisposable Members

        public abstract void Dispose();

        /// <summary>
        /// Does nothing by default; only elements that choose among several files use the index.
        /// </summary>
        public virtual void SetIndex(int index)
        {
            
        }

        #endregion
    }
}
