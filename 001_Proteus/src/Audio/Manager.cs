/*
 * Owns all ambient audio for one scene. LoadSounds runs a Lua script that calls back into the
 * Make* methods to build elements; each element registers itself here in a set keyed by its name.
 * The sets are then finalised so modulation links can find their targets by name. After that, game
 * code drives the manager by name with Cue, once per frame with Update, and with Start, Stop,
 * fades and time-of-day intensities. The fade-in speed multiplier is static, so every manager
 * shares it.
 */
using System;
using System.Collections.Generic;

using SdlDotNet.Audio;
using LuaInterface;

using Jalromex.Core;
using Proteus.World;
using Jalromex.Maths;
using Jalromex.Debugging;
using Jalromex.Audio;

namespace Proteus.Audio
{
    public class Manager : IDisposable
    {
        #region Fields

        private const int numToDisplay = 25;

        WwRandom mRNG;
        int mSeason;
        WorldDatabase mWorldDb;

        SoundManager mSoundManager = new SoundManager();

        /// <summary>
        /// One set per element name; several elements may share a name so that all of them answer
        /// the same cue.
        /// </summary>
        Dictionary<string, ElementSet> mElements = new Dictionary<string, ElementSet>();
        bool mLoaded = false;
        object thisLock = new object();
        bool mEnabled = true;
        string mScriptFilename;
        float mFastVolumeChangeTimer;
        int firstIndex;

        public SoundManager SoundManager { get { return mSoundManager; } }
        public Dictionary<string, ElementSet> Elements { get { return mElements; } }

        #endregion

        #region Construction

        public Manager(string scriptFilename, int season, WwRandom rng, WorldDatabase db)
        {
            mScriptFilename = scriptFilename;
            mSeason = season;
            mRNG = rng;
            mWorldDb = db;
        }

        public void LoadSounds()
        {
            // The lock makes loads run one at a time; Start calls this lazily if the sounds aren't
            // loaded yet.
            lock (thisLock) {
                LuaHelper.InitLua(this, LuaRegistration, "Resources/scripts/" + mScriptFilename + ".lua");
                FinaliseElements();
                mLoaded = true;
            }
        }

        #endregion

        #region Registration for lua

        /// <summary>
        /// Exposes these types and methods to the script; the registered functions are the ones the
        /// script can call to build elements and query season state.
        /// </summary>
        public void LuaRegistration(object target, LuaInterface.Lua lua)
        {
            LuaHelper.RegisterType(lua, "Jalromex.Maths.Vector3f");
            LuaHelper.RegisterType(lua, "Jalromex.Maths.Vector2f");
            LuaHelper.RegisterType(lua, "Jalromex.Maths.Vector2i");

            LuaHelper.RegisterType(lua, "Proteus.Audio.Element");
            LuaHelper.RegisterType(lua, "Proteus.Audio.LoopingElement");
            LuaHelper.RegisterType(lua, "Proteus.Audio.OneShotElement");

            LuaHelper.RegisterFunction(lua, this, "MakeLoopingElement");
            LuaHelper.RegisterFunction(lua, this, "MakeLoopingElementQuick");
            LuaHelper.RegisterFunction(lua, this, "MakeOneShotElement");
            LuaHelper.RegisterFunction(lua, this, "MakeOneShotElementSeq");
            LuaHelper.RegisterFunction(lua, this, "MakeOneShotElementVol");
            LuaHelper.RegisterFunction(lua, this, "GetSeason");
            LuaHelper.RegisterFunction(lua, this, "CheckAnimalInSeason");
        }

        #endregion

        #region Lua script stuff

        public int GetSeason()
        {
            return mSeason;
        }

        /// <summary>
        /// Throws if there is no world database. Otherwise it returns true only when the item is a
        /// WDBI_CritterGroup that isn't hidden in the current season, and false for any other item
        /// type.
        /// </summary>
        public bool CheckAnimalInSeason(string animalName)
        {
            if (null == mWorldDb) { throw new Exception("CheckAnimalInSeason needs a worldDB"); }

            WDBI_CritterGroup group = mWorldDb.GetItem(animalName) as WDBI_CritterGroup;
            if (null != group)
            {
                return (!group.HideInSeasons[this.GetSeason()]);
            }
            return false;
        }

        void FinaliseElements()
        {
            foreach (ElementSet eles in mElements.Values)
            {
                eles.Finalise();
            }
        }

        /// <summary>
        /// Creates the set the first time a name is used, so duplicate names are grouped rather
        /// than rejected.
        /// </summary>
        public void AddElement(Element elem)
        {
            if (! mElements.ContainsKey(elem.Name)) 
            {
                mElements.Add(elem.Name, new ElementSet());
            }
            mElements[elem.Name].Add(elem);
        }

        public LoopingElement MakeLoopingElement(string name, string file)
        {
            LoopingElement le = new LoopingElement(this, name, file);

            return le;
        }

        /// <summary>
        /// Fixes MinVolume at 0, so a zero cue fades the loop fully out.
        /// </summary>
        public LoopingElement MakeLoopingElementQuick(string name, string file, int maxVol, float fadeIn, float fadeOut)
        {
            LoopingElement le = new LoopingElement(this, name, file);
            le.SetVolumeRange(0, maxVol);
            le.SetFadeTimes(fadeIn, fadeOut);
            return le;
        }

        public OneShotElement MakeOneShotElement(string name, string files, int numChannels)
        {
            // Uses 255 as the max volume.
            return MakeOneShotElementVol(name, files, numChannels, 255f);
        }

        public OneShotElement MakeOneShotElementVol(string name, string files, int numChannels, float maxVolume)
        {
            OneShotElement n = new OneShotElement(this, mRNG, numChannels, name, files);
            n.SetMaxVolume(maxVolume);
            return n;
        }

        /// <summary>
        /// Sequential elements play their files in order instead of picking one at random.
        /// </summary>
        public OneShotElement MakeOneShotElementSeq(string name, string files, int numChannels)
        {
            OneShotElement n = new OneShotElement(this, mRNG, numChannels, name, files);
            n.Sequential = true;
            return n;
        }

        #endregion

        #region External usage

        static float mFastFadeMultiplier = 2f;
        static float mGlobalFadeInSpeedChange = 1f;

        public void Cue(string name, float level)
        {
            if (mEnabled) 
            { 
                ElementSet elements;
                // Unknown names are ignored rather than throwing.
                if (mElements.TryGetValue(name, out elements)) { elements.Cue(level); }
            }
        }

        public void Start()
        {
            if (mEnabled) 
            {
                if (!mLoaded)
                {
                    LoadSounds();
                }

                // Start clears any blackout dimming left over from before.
                mBlackoutVolumeScaler = 1f;

                foreach (ElementSet elements in mElements.Values)
                {
                    elements.Start();
                }
            }
        }

        public void Stop()
        {
            foreach (ElementSet elements in mElements.Values)
            {
                elements.Stop();
            }
        }

        float mGlobalVolume = 1f;

        public float GlobalVolume
        {
            set { mGlobalVolume = value; }
            get { return mGlobalVolume; }
        }

        float mBlackoutVolumeScaler = 1f;

        public float BlackoutVolumeScaler
        {
            set { mBlackoutVolumeScaler = value; }
            get { return mBlackoutVolumeScaler; }
        }

        public static float GlobalFadeInSpeedChange { get { return mGlobalFadeInSpeedChange; } }

        /// <summary>
        /// Opens a one-second window during which loops fade in twice as fast.
        /// </summary>
        public void SetFastVolChange()
        {
            mFastVolumeChangeTimer = 1;
        }

        public void Update(float frameTime)
        {
            // The timer counts down by frame time, and the multiplier is 2 whenever the timer was
            // positive at the start of the frame. With 0.4 s frames the timer reads 1, 0.6, 0.2,
            // then -0.2, so three updates run at double speed before the multiplier drops back to
            // 1.
            if (mFastVolumeChangeTimer > 0)
            {
                mFastVolumeChangeTimer -= frameTime;
                mGlobalFadeInSpeedChange = mFastFadeMultiplier;
            }
            else
            {
                mGlobalFadeInSpeedChange = 1f;
            }


            // Each set's modulations are cleared right after its own update. A modulation sent to
            // a set not yet updated this frame is used this frame, while one sent to a set already
            // updated waits for its next update. Which case applies depends on dictionary order.
            foreach (ElementSet elements in mElements.Values)
            {
                elements.Update(frameTime, mGlobalVolume * mBlackoutVolumeScaler);
                elements.ClearModulations();
            }
        }

        int mDebugDisplayYPix = 100;

        // DEBUG //
        public void DebugDisplay()
        {
            int currXPix = 400;
            int currYPix = mDebugDisplayYPix;

            int iIndex = 0;
            foreach (ElementSet elements in mElements.Values)
            {
                // Shows a window of 25 sets starting at firstIndex; holding a bracket key scrolls
                // it by one set per frame.
                if (iIndex >= firstIndex && iIndex < firstIndex + numToDisplay)
                {
                    elements.DebugDisplay(currXPix, ref currYPix);
                }
                iIndex++;
            }


            if (Jalromex.Core.Game.Keys.KeyHeld(SdlDotNet.Input.Key.LeftBracket)) { firstIndex--; }
            if (Jalromex.Core.Game.Keys.KeyHeld(SdlDotNet.Input.Key.RightBracket)) { firstIndex++; }
        }

        /// <summary>
        /// Each element rebuilds its time-of-day scale from these intensities, weighting them by
        /// its own tags.
        /// </summary>
        internal void SetTimeVolumeScales(Intensity[] intensities)
        {
            foreach (ElementSet elements in mElements.Values)
            {
                elements.SetTimeVolumeScale(intensities);
            }
        }

        /// <summary>
        /// Stops each set before disposing it, which unloads the elements' sound banks.
        /// </summary>
        public void Dispose()
        {
            foreach (ElementSet elements in mElements.Values)
            {
                elements.Stop();
                elements.Dispose();
            }
        }

        /// <summary>
        /// Lets callers choose which file a sequential one-shot plays next; unknown cues are
        /// ignored.
        /// </summary>
        internal void SetIndex(string cue, int index)
        {
            ElementSet elements;
            if (mElements.TryGetValue(cue, out elements)) { elements.SetIndex(index); }
        }
        #endregion

        #region Fading

        bool mIsFading;
        float mTotalFadeTime;
        float mRemainingFadeTime;

        internal void BeginFade(float fadeTime)
        {
            mIsFading = true;
            mTotalFadeTime = fadeTime;
            mRemainingFadeTime = fadeTime;
        }

        /// <summary>
        /// Call once per frame; it returns true when no fade is running or the fade has just
        /// finished. GlobalVolume comes from Utils.Lerp over the remaining time within 0..total and
        /// the span 0..1, so any value set elsewhere is overwritten during the fade. With a 2 s
        /// fade and 0.5 s steps it returns false four times, then the fifth call stops all audio
        /// and returns true.
        /// </summary>
        public bool UpdateFade(float timeDelta)
        {
            if (!mIsFading) { return true; }
            if (mRemainingFadeTime <= 0)
            {
                // Then it's time to stop the audio
                this.Stop();
                CancelFade();
                return true;
            }
            else
            {
                GlobalVolume = Utils.Lerp(mRemainingFadeTime, 0f, mTotalFadeTime, 0f, 1f, true);
                mRemainingFadeTime -= timeDelta;
                return false;
            }
        }

        /// <summary>
        /// Restores full global volume so the next Start isn't silent.
        /// </summary>
        private void CancelFade()
        {
            mIsFading = false;
            GlobalVolume = 1;
        }

        #endregion

    }
}
