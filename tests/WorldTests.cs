/*
 * Builds one seed's island the way the title screen does and checks that generation is repeatable
 * and that its roads can be walked. Generate starts the load timer by reflection and then calls
 * TickGeneration four times. Placed lists, in grid order, the tiles whose major object has a given
 * type name, so two runs can be compared tile by tile.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Proteus.Game;
using Proteus.World;
using Xunit;

public class WorldTests
{
	const int Seed = 2024;

	/// <summary>
	/// The island of one seed as the title screen makes it (PossibleWorld), generated through
	/// terrain, interest nodes, roads and scene objects, in the game's folder (its resources).
	/// </summary>
	static GameWorld Generate(int seed)
	{
		TestGame.Start();
		GameWorld world = new PossibleWorld(48, seed, "default").Pick();
		// TickGenerationUntilFinished starts the section timer before the steps.
		typeof(GameWorld).GetMethod("StartLoadTiming", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(world, null);
		string progress = "";
		for (int step = 0; step < 4; step++)
		{
			world.TickGeneration(ref progress);
		}
		return world;
	}

	static List<string> Placed(GameWorld world, string name)
	{
		List<string> found = new List<string>();
		foreach (MapTile tile in world.GameWorldGrid)
		{
			if (tile.MajorObject != null && tile.MajorObject.TypeName == name)
			{
				// Tiles are recorded as "x,y" in enumeration order, so list equality checks both
				// the positions and their order.
				found.Add(tile.X + "," + tile.Y);
			}
		}
		return found;
	}

	[Fact]
	public void ASeedPlacesItsSeasonGateAndStoneCircleOnTheSameTilesAgain()
	{
		GameWorld first = Generate(Seed);
		List<string> gate = Placed(first, "seasonGate");
		List<string> circle = Placed(first, "circleStone");
		Assert.Single(gate);
		// The circle needs at least six stones, and exactly one region has a Circle interest node.
		Assert.True(circle.Count >= 6);
		Assert.Single(first.GameWorldRegions.Values, r => r.InterestNodeType == InterestNodeType.Circle);

		GameWorld second = Generate(Seed);
		Assert.Equal(gate, Placed(second, "seasonGate"));
		Assert.Equal(circle, Placed(second, "circleStone"));
	}

	[Fact]
	public void APathFollowerAlongARoadReachesItsLastTile()
	{
		GameWorld world = Generate(Seed);
		Road road = world.Roads[0];
		PathFollower follower = new PathFollower(road.Tiles, world, 1f / GameWorld.PixelsPerTile, 0.25f);
		int steps = 0;
		while (!follower.TakeStep())
		{
			steps++;
			// This guards against a follower that never arrives: a 10-tile road allows at most 20
			// × PixelsPerTile steps.
			Assert.True(steps < road.Tiles.Count * 2 * GameWorld.PixelsPerTile);
		}
		// The follower must end on the road's last tile.
		Assert.Equal(road.Tiles[road.Tiles.Count - 1].Pos, world.GetTile(follower.Pos).Pos);
	}
}
