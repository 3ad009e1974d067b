using System.IO;
using System.Reflection;
using System.Threading;
using Jalromex.Input;
using Jalromex.Maths;
using Proteus.Game;
using Proteus.World;
using SdlDotNet.Input;
using Xunit;

/// <summary>
/// A world as the title starts it (ProteusGame.BeginWorldGeneration on its thread, then
/// JoinWorldGenThread), played by ticking it as GameState_RtGame does, in a GL window.
/// </summary>
public class WorldJobTests
{
	const float Tick = 1f / 30;

	static WorldJobTests()
	{
		ProteusGame game = TestGame.Start();
		SdlDotNet.Graphics.Video.SetVideoMode(320, 200, 32, false, true, false, true, true);
		// What Initialise sets that a world uses: the models' texture folder, the title state
		// (a world fades the title's audio out).
		Jalromex.Drawing.ModelMaterialData.TexturePathModifier = "../Bitmaps/";
		FieldInfo title = typeof(ProteusGame).GetField("mTitleState", BindingFlags.NonPublic | BindingFlags.Instance);
		if (title.GetValue(game) == null)
		{
			title.SetValue(game, new GameState_Title(game, ProteusGameStateId.Title));
		}
	}

	static GameWorld Play(GameWorld world)
	{
		ProteusGame game = TestGame.Start();
		game.BeginWorldGeneration(world);
		while (!world.IsFinished())
		{
			Thread.Sleep(50);
		}
		game.JoinWorldGenThread();
		return world;
	}

	/// <summary>Sets a key as held now and (or not) one tick ago, as KeyboardStateRecorder.Update records it.</summary>
	static void Key(Key key, bool now, bool before)
	{
		KeyboardStateRecorder keys = Jalromex.Core.Game.Keys;
		bool[,] states = (bool[,])typeof(KeyboardStateRecorder).GetField("mStates", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keys);
		int current = (int)typeof(KeyboardStateRecorder).GetField("mCurrentState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(keys);
		states[current, (int)key] = now;
		states[1 - current, (int)key] = before;
	}

	static void Run(GameWorld world, float seconds)
	{
		for (float t = 0; t < seconds; t += Tick)
		{
			world.Update(Tick);
		}
	}

	[Fact]
	public void APlayerHoldingForwardWalksFromTheSeaWhileTheDayGoesOn()
	{
		GameWorld world = Play(new PossibleWorld(48, 4711, "default").Pick());
		Vector3f start = world.Player.Position;
		float hour = world.CelestialSphere.CurrentHour;
		Assert.True(world.GetTerrainHeight(start.X, start.Y) <= 0);

		Key(SdlDotNet.Input.Key.W, true, true);
		Run(world, 8);
		world.Render();
		Key(SdlDotNet.Input.Key.W, false, false);

		Assert.True((world.Player.Position - start).XY.Length > 3);
		Assert.True(world.CelestialSphere.CurrentHour > hour);

		// Ashore, then far out at sea: the screen goes dark and the player wakes on the island.
		world.Player.Position = world.SeasonTransitionGate.CurrentHost.Position;
		Run(world, 1);
		world.Player.Position = new Vector3f(-40, -40, 0);
		Run(world, 5);
		Assert.NotNull(world.GetTile(world.Player.Position));
	}

	[Fact]
	public void SevenSecondsInTheNightGateMoveSpringToSummerAndWinterEndsTheGame()
	{
		GameWorld world = Play(new PossibleWorld(48, 2024, "default").Pick());
		Assert.Equal(Seasons.Spring, world.CurrentSeason);
		// A gate whose host is not picked yet updates as well.
		new SeasonTransitionGate(world).Update(Tick);
		world.CelestialSphere.SetHour(20);
		world.Player.Position = world.SeasonTransitionGate.CurrentHost.Position;
		Run(world, 9);
		Assert.Equal(Seasons.Summer, world.CurrentSeason);

		world.NextSeason();
		world.NextSeason();
		Assert.Equal(Seasons.Winter, world.CurrentSeason);
		GameState_Title.GameWasJustCompleted = false;
		world.SeasonTransitionGate.HoursInCurrentSeason = 18;
		Run(world, 13);
		Assert.True(GameState_Title.GameWasJustCompleted);
		Assert.True(world.Player.QuitRequest);
	}

	[Fact]
	public void AnF9PostcardRecreatesItsIslandInItsSeasonAtItsPlace()
	{
		ProteusGame game = TestGame.Start();
		GameWorld world = Play(new PossibleWorld(48, 777, "default").Pick());
		world.NextSeason();
		Key(SdlDotNet.Input.Key.W, true, true);
		Run(world, 3);
		Key(SdlDotNet.Input.Key.W, false, false);
		Vector3f place = world.Player.Position;

		string folder = Path.Combine(Path.GetTempPath(), "proteus-postcards-" + System.Guid.NewGuid());
		string home = game.GameDataLocation;
		game.GameDataLocation = folder;
		typeof(ProteusGame).GetField("mRtWorld", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(game, world);
		Key(SdlDotNet.Input.Key.F9, true, false);
		typeof(Jalromex.Core.Game).GetMethod("HandleScreenshots", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(game, null);
		Key(SdlDotNet.Input.Key.F9, false, false);
		game.GameDataLocation = home;

		string[] cards = Directory.GetFiles(Path.Combine(folder, "Postcards"), "*.png");
		Assert.Single(cards);
		Postcard card = new Postcard(cards[0]);
		card.ReadFromFile();
		Directory.Delete(folder, true);
		Assert.True(card.HasValidData());
		Assert.Equal(777, card.WorldSeed);

		GameWorld again = Play(card.MakeWorld());
		Assert.Equal(Seasons.Summer, again.CurrentSeason);
		Assert.True((again.Player.Position - place).XY.Length < 0.5f);
	}
}
