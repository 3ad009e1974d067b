/*
 * Keeps two tables: key to filename, which lasts across loads, and key to SDL_mixer chunk, which
 * only exists while the bank holds channels from its SoundManager. A non-negative mFirstChannel
 * marks the bank as loaded. Unload halts the bank's channels, frees the chunks and hands the
 * channels back, so a later Load reads every file again. Callers give channel numbers relative to
 * the bank, and mFirstChannel is added before they reach the mixer. Adding, loading, unloading and
 * playing all lock mChunks.
 */
using System;
using System.Collections.Generic;
using Tao.Sdl;

namespace Jalromex.Audio
{
    /// <summary>
    /// Sounds played by key on a few channels of their own. Volumes run 0 to 255. Load claims the
    /// channels and loads the sounds; a sound that cannot load (no file, no audio device) stays
    /// silent.
    /// </summary>
    public class SoundBank
    {
        private int mNumChannels;
        private SoundManager mManager;
        /// <summary>
        /// -1 while unloaded; otherwise the first mixer channel of the claimed run.
        /// </summary>
        private int mFirstChannel = -1;
        private Dictionary<string, string> mFilenames = new Dictionary<string, string>();
        /// <summary>
        /// A failed load is stored as IntPtr.Zero, so it is not retried and Play skips it.
        /// </summary>
        private Dictionary<string, IntPtr> mChunks = new Dictionary<string, IntPtr>();

        public SoundBank(int channels, string name, SoundManager manager)
        {
            mNumChannels = channels;
            mManager = manager;
        }

        private bool Loaded { get { return mFirstChannel >= 0; } }

        /// <summary>
        /// Added to a loaded bank, the sound loads at once. Returns false when it failed to load.
        /// </summary>
        public bool AddSound(string filename, string key)
        {
            lock (mChunks)
            {
                // A duplicate key keeps its first filename.
                if (!mFilenames.ContainsKey(key))
                    mFilenames.Add(key, filename);
                // While unloaded, only the filename is recorded; Load reads it later.
                if (!Loaded)
                    return true;
                return LoadChunk(key) != IntPtr.Zero;
            }
        }

        private IntPtr LoadChunk(string key)
        {
            IntPtr chunk;
            // A cached entry is reused even if it is zero, so each file is tried once per load.
            if (!mChunks.TryGetValue(key, out chunk))
            {
                chunk = SdlMixer.Mix_LoadWAV(mFilenames[key]);
                mChunks.Add(key, chunk);
            }
            return chunk;
        }

        public void Load()
        {
            lock (mChunks)
            {
                if (Loaded)
                    return;
                mFirstChannel = mManager.ClaimChannels(mNumChannels);
                foreach (string key in mFilenames.Keys)
                    LoadChunk(key);
            }
        }

        public void Unload()
        {
            lock (mChunks)
            {
                if (!Loaded)
                    return;
                // Channels are halted before their chunks are freed, so no channel is left playing
                // a freed chunk.
                for (int c = 0; c < mNumChannels; c++)
                    SdlMixer.Mix_HaltChannel(mFirstChannel + c);
                foreach (IntPtr chunk in mChunks.Values)
                {
                    if (chunk != IntPtr.Zero)
                        SdlMixer.Mix_FreeChunk(chunk);
                }
                mChunks.Clear();
                mManager.ReleaseChannels(mFirstChannel, mNumChannels);
                mFirstChannel = -1;
            }
        }

        public void PlaySound(string key)
        {
            PlaySound(key, 255);
        }

        /// <summary>
        /// Plays on the bank's first idle channel; with every channel busy the sound is dropped.
        /// </summary>
        public void PlaySound(string key, int volume)
        {
            lock (mChunks)
            {
                // The Loaded test in the loop condition makes an unloaded bank play nothing.
                for (int c = 0; c < mNumChannels && Loaded; c++)
                {
                    if (SdlMixer.Mix_Playing(mFirstChannel + c) == 0)
                    {
                        Play(c, key, volume, 0);
                        return;
                    }
                }
            }
        }

        public void PlayLoopedSoundInChannel(int channel, string key, int volume)
        {
            lock (mChunks)
            {
                // A loop count of -1 repeats until the channel is halted.
                Play(channel, key, volume, -1);
            }
        }

        public void KillChannel(int channel)
        {
            if (Loaded)
                SdlMixer.Mix_HaltChannel(mFirstChannel + channel);
        }

        public void SetChannelVolume(int channel, int volume)
        {
            if (Loaded)
                SdlMixer.Mix_Volume(mFirstChannel + channel, ToMixerVolume(volume));
        }

        private void Play(int channel, string key, int volume, int loops)
        {
            IntPtr chunk;
            if (!Loaded || !mChunks.TryGetValue(key, out chunk) || chunk == IntPtr.Zero)
                return;
            SdlMixer.Mix_Volume(mFirstChannel + channel, ToMixerVolume(volume));
            SdlMixer.Mix_PlayChannel(mFirstChannel + channel, chunk, loops);
        }

        /// <summary>
        /// 0..255 to SDL_mixer's 0..128 (MIX_MAX_VOLUME).
        /// </summary>
        private static int ToMixerVolume(int volume)
        {
            // Integer division truncates: 255 gives 128, 128 gives 64, 0 gives 0.
            return volume * 128 / 255;
        }
    }
}
