// Replaces SdlDotNet's Audio.Mixer: opening SDL_mixer's audio, through Tao.Sdl, with the member the project calls.
using Tao.Sdl;

namespace SdlDotNet.Audio
{
	public static class Mixer
	{
		/// <summary>Opens the audio device; without one, sound stays silent and nothing is thrown.</summary>
		public static void Initialize()
		{
			if (Sdl.SDL_InitSubSystem(Sdl.SDL_INIT_AUDIO) == 0)
			{
				SdlMixer.Mix_OpenAudio(SdlMixer.MIX_DEFAULT_FREQUENCY, (short)SdlMixer.MIX_DEFAULT_FORMAT, SdlMixer.MIX_DEFAULT_CHANNELS, 1024);
			}
		}
	}
}
