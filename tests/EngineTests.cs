/*
 * Tests for editor undo and redo, level save and load, weighted random picks, and string CRC-32.
 * Levels are built in memory with a null argument, and tiles are made through the Tile helper.
 */
using System.Collections.Generic;
using System.IO;
using Jalromex.AI;
using Jalromex.Core;
using Jalromex.Editors;
using Jalromex.World;
using Xunit;

public class EngineTests
{
	/// <summary>
	/// Builds a tile with flipY always false, so only flipX, rotation and the solid edges vary.
	/// </summary>
	static LevelTile Tile(int index, bool flipX, int rotation, LevelTile.SolidEdges solid)
	{
		LevelTile tile = new LevelTile();
		tile.Set(index, flipX, false, rotation, solid);
		return tile;
	}

	[Fact]
	public void UndoAndRedoOfAnOperationRestoreEachTile()
	{
		Level level = new Level(null);
		level.Grid.SetDefaultGridSize(4, 3);
		level.Grid.AddNewLayer();
		LevelTile first = Tile(5, true, 1, LevelTile.SolidEdges.Top);
		LevelTile second = Tile(7, false, 2, LevelTile.SolidEdges.All);
		LevelTile other = Tile(2, false, 0, LevelTile.SolidEdges.None);

		Operation op = new Operation("paint");
		// Two actions write to the same tile (1, 2) of layer 0. Undo has to bring back the empty
		// tile that was there before the first action, not the tile the first action wrote.
		op.AddAction(new MapEditorActionModifyTile(level, 1, 2, 0, first));
		op.AddAction(new MapEditorActionModifyTile(level, 1, 2, 0, second));
		op.AddAction(new MapEditorActionModifyTile(level, 3, 0, 0, other));
		// These checks come straight after AddAction, so adding an action applies it.
		Assert.True(level.Grid.GetTile(1, 2, 0).IsEqualTo(second));
		Assert.True(level.Grid.GetTile(3, 0, 0).IsEqualTo(other));

		op.Undo();
		Assert.True(level.Grid.GetTile(1, 2, 0).IsEqualTo(new LevelTile()));
		Assert.True(level.Grid.GetTile(3, 0, 0).IsEqualTo(new LevelTile()));

		op.Redo();
		Assert.True(level.Grid.GetTile(1, 2, 0).IsEqualTo(second));
		Assert.True(level.Grid.GetTile(3, 0, 0).IsEqualTo(other));
	}

	[Fact]
	public void ALevelSavedAndLoadedHoldsTheSameLayersAndTiles()
	{
		Level level = new Level(null);
		level.Grid.SetDefaultGridSize(3, 2);
		level.Grid.AddNewLayer();
		level.Grid.AddNewLayer();
		// Layer 1 gets a size of 2 by 4, which differs from the default 3 by 2, so each layer's
		// own size must survive the round trip.
		level.Grid.Layer(1).SetSize(2, 4);
		level.Grid.SetTile(2, 1, 0, Tile(9, true, 3, LevelTile.SolidEdges.Left | LevelTile.SolidEdges.Right));
		// Row 3 exists only in the resized layer.
		level.Grid.SetTile(1, 3, 1, Tile(4, false, 1, LevelTile.SolidEdges.Bottom));
		string file = Path.GetTempFileName() + ".xml";
		level.Save(file);

		Level loaded = new Level(null);
		loaded.Load(file);
		File.Delete(file);

		Assert.Equal(2, loaded.Grid.NumLayers);
		for (int i = 0; i < 2; i++)
		{
			Assert.Equal(level.Grid.Layer(i).Width, loaded.Grid.Layer(i).Width);
			Assert.Equal(level.Grid.Layer(i).Height, loaded.Grid.Layer(i).Height);
		}
		Assert.True(loaded.Grid.IsEqualTo(level.Grid));
		Assert.Equal(9, loaded.Grid.GetTile(2, 1, 0).mIndex);
	}

	class Weighted : IWeightedItem
	{
		public float Weight;
		public float GetWeight() { return Weight; }
	}

	[Fact]
	public void RoulettePicksNeverAZeroWeightItem()
	{
		List<Weighted> items = new List<Weighted>();
		// Three of the five weights are zero, and the two items left have weights 1 and 3.
		foreach (float w in new float[] { 0, 1, 0, 3, 0 })
			items.Add(new Weighted { Weight = w });
		WwRandom rng = new WwRandom(7);
		Dictionary<string, float> slices = new Dictionary<string, float> { { "none", 0 }, { "a", 1 }, { "b", 3 }, { "nil", 0 } };
		RouletteWheel<string> wheel = new RouletteWheel<string>(rng, slices);
		for (int i = 0; i < 500; i++)
		{
			Assert.NotEqual(0f, rng.RoulettePickFromList(items, false).Weight);
			// Every spin must land on "a" or "b", because the two zero-width slices can never be
			// picked.
			Assert.NotEqual(0f, slices[wheel.Spin()]);
		}
	}

	[Fact]
	public void Crc32OfAStringIsStableAndTellsStringsApart()
	{
		// 0xCBF43926 is the standard CRC-32 check value for "123456789".
		Assert.Equal(0xCBF43926L, CRC.GetCrc32("123456789"));
		Assert.Equal(CRC.GetCrc32("resources/bitmaps/blank.png"), CRC.GetCrc32("resources/bitmaps/blank.png"));
		Assert.NotEqual(CRC.GetCrc32("resources/bitmaps/blank.png"), CRC.GetCrc32("resources/bitmaps/title.png"));
	}
}
