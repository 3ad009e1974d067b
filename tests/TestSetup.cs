using System.IO;
using System.Reflection;
using Proteus.Game;
using Xunit;

// SDL, OpenGL and the engine's singletons are process-wide: test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The one game a test process may have (Game allows one), set up as ProteusGame.Main and Run set
/// it up before any world is made, short of a window; in the folder that holds the resources.
/// </summary>
static class TestGame
{
	public static ProteusGame Start()
	{
		Directory.SetCurrentDirectory(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "../../../../001_Proteus"));
		if (ProteusGame.ProteusInstance == null)
		{
			// The first connection to the X server now and then fails; Program's own SDL_Init then retries.
			Tao.Sdl.Sdl.SDL_Init(Tao.Sdl.Sdl.SDL_INIT_VIDEO | Tao.Sdl.Sdl.SDL_INIT_NOPARACHUTE);
			ProteusGame game = new ProteusGame();
			typeof(ProteusGame).GetField("mProteusInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, game);
			typeof(Jalromex.Core.Game).GetMethod("EnumerateVideoModes", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);
			typeof(ProteusGame).GetField("mSettings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game, new Settings(Path.GetTempPath() + "proteus-test"));
		}
		return ProteusGame.ProteusInstance;
	}
}
