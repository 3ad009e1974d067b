using System.Collections.Generic;
using Tao.Sdl;

namespace Jalromex.Audio
{
    /// <summary>
    /// Makes sound banks and shares out SDL_mixer's channels among them. The channels belong to
    /// the one mixer, so every manager shares out the same ones.
    /// </summary>
    public class SoundManager
    {
        private static List<bool> mChannelTaken = new List<bool>();

        public SoundBank CreateNewSoundBank(string name, int channels)
        {
            return new SoundBank(channels, name, this);
        }

        /// <summary>
        /// Takes the first run of free channels long enough, asking the mixer for more channels
        /// when the run goes past its last one, and returns the run's first channel.
        /// </summary>
        internal int ClaimChannels(int count)
        {
            lock (mChannelTaken)
            {
                int first = 0;
                for (int c = 0; c < mChannelTaken.Count && c < first + count; c++)
                {
                    if (mChannelTaken[c])
                        first = c + 1;
                }
                while (mChannelTaken.Count < first + count)
                    mChannelTaken.Add(false);
                for (int c = first; c < first + count; c++)
                    mChannelTaken[c] = true;
                if (mChannelTaken.Count > SdlMixer.Mix_AllocateChannels(-1))
                    SdlMixer.Mix_AllocateChannels(mChannelTaken.Count);
                return first;
            }
        }

        internal void ReleaseChannels(int first, int count)
        {
            lock (mChannelTaken)
            {
                for (int c = first; c < first + count; c++)
                    mChannelTaken[c] = false;
            }
        }
    }
}
