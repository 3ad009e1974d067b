/*
 * Tests for the world builder, the seeded random generator and the finite state machine. Each test
 * builds its own objects and checks either determinism by seed or the order of events.
 */
using System.Collections.Generic;
using Jalromex.AI;
using MonoSource;
using Tianxia.Model;
using Tianxia.Model.Builder;
using Xunit;

public class CoreTests
{
	// The island heightmap as GameWorld.CreateHeightmap builds it for a balanced world.
	static float[,] BuildIsland(int seed)
	{
		// A side of 64 gives a 65 by 65 grid, one point more than the side on each axis, and the
		// heights are read back over that whole range.
		const int size = 64;
		World world = new World(size + 1, size + 1, seed);
		WorldBuilder builder = new WorldBuilder(world);
		builder.AddStep(new WGS_InitTerrain());
		builder.AddStep(new WGS_NodelandBaseTerrain(true, 16, 20, 33, 5.5f));
		builder.AddStep(new WGS_ClampTerrain(0, 100000));
		// The steps run one after another until DoStep returns true.
		while (!builder.DoStep()) { }

		float[,] heights = new float[size + 1, size + 1];
		for (int x = 0; x <= size; x++)
			for (int y = 0; y <= size; y++)
				heights[x, y] = world.Terrain.TerrainTile(x, y).Height;
		return heights;
	}

	[Fact]
	public void IslandHeightmapFollowsTheSeed()
	{
		float[,] first = BuildIsland(1234);
		// The same seed must give the same heights every time, and a different seed must give a
		// different map.
		Assert.Equal(first, BuildIsland(1234));
		Assert.NotEqual(first, BuildIsland(4321));
	}

	[Theory]
	[InlineData(77)]
	[InlineData(-2147483648)]
	public void MonoRandomGivesTheFrameworkSequence(int seed)
	{
		MonoRandom ours = new MonoRandom(seed);
		System.Random theirs = new System.Random(seed);
		for (int i = 0; i < 200; i++)
		{
			// Both generators are called in the same order, so ours has to match the framework's
			// state call by call, across all four kinds of draw.
			Assert.Equal(theirs.Next(), ours.Next());
			Assert.Equal(theirs.Next(1000), ours.Next(1000));
			Assert.Equal(theirs.Next(-50, 50), ours.Next(-50, 50));
			Assert.Equal(theirs.NextDouble(), ours.NextDouble());
		}
	}

	class LoggingState : FiniteState<int>
	{
		List<string> mLog;
		int mNext;
		public LoggingState(int name, int next, List<string> log) : base(name) { mNext = next; mLog = log; }
		public override void onEnter() { mLog.Add("enter " + Name); }
		public override void onExit() { mLog.Add("exit " + Name); }
		/// <summary>
		/// Update returns the name of the state to move to. State 2 returns its own name, so the
		/// machine stays there.
		/// </summary>
		public override int Update(float time) { return mNext; }
	}

	[Fact]
	public void StateMachineLeavesThenEnters()
	{
		List<string> log = new List<string>();
		FiniteStateMachine<int> fsm = new FiniteStateMachine<int>();
		fsm.AddState(new LoggingState(1, 2, log));
		fsm.AddState(new LoggingState(2, 2, log));
		fsm.Transition(1);
		fsm.Update(0.1f);
		fsm.Update(0.1f);
		// On the second update, state 2 names itself, and the log shows no extra exit or enter for
		// it.
		Assert.Equal(new[] { "enter 1", "exit 1", "enter 2" }, log);
		Assert.Equal(2, fsm.GetCurrentStateName());
	}
}
