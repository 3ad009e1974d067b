/*
 * Checks that the shipped resources load and answer the names the game asks for: each season's
 * palettes, the init script's terrain paint rules and time-of-day palettes, the world database's
 * items and critter classes, a database script that raises an error, and three bitmap fonts. Most
 * tests start TestGame first so resource paths resolve. Some call private members by reflection
 * (GameWorld.InitFromScript on an unconstructed object, WorldDatabase.GetAvailableCritterTypes) to
 * run one step without building a whole world.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using Jalromex.Core;
using Jalromex.Drawing;
using Proteus.Game;
using Proteus.World;
using Xunit;

/// <summary>
/// The shipped resource tree (001_Proteus/resources) read through the classes that read it.
/// Texture and script paths go through the game's ModLookup, so tests start TestGame.
/// </summary>
public class ResourceTests
{
	// Colour names the code asks for by name, and the vignette palettes.
	static readonly string[] sColourNames = {
		"gen_tint", "atmos_sky", "atmos_fogGround", "atmos_fogSky", "cel_sun", "cel_moon", "cel_star1",
		"cel_aurora1", "cel_aurora2", "cloud_above", "cloud_below", "terr_ocean", "terr_beach", "terr_bare1",
		"terr_bare2", "terr_path", "terr_snow1", "built_Tower" };
	static readonly string[] sCluts = {
		"noon", "dawn", "dusk", "midnight", "vigStars", "vigStarsB", "vigMagic1", "vigMagic2", "vigMagic3", "vigTree",
		"vigIcy", "vigWeirdAutumnNeg", "vigBrightFlowersAdd", "vigSaturationAdd", "vigPinklightAdd" };

	[Fact]
	public void EverySeasonsClutAnswersEveryColourName()
	{
		TestGame.Start();
		// Seasons are numbered 0 to 3 here, and one ClutManager is built per season.
		for (int season = 0; season < 4; season++)
		{
			ClutManager cm = new ClutManager(season, "default", -1);
			foreach (string clut in sCluts)
			{
				// Each listed palette is blended halfway with noon, so every vignette palette is
				// loaded for this season before the colour checks run on midnight.
				cm.SetLerpedClut("noon", clut, 0.5f);
			}
			cm.SetClut("midnight");
			foreach (string name in sColourNames)
			{
				// A black colour counts as a failure, and the colour name is the assertion
				// message.
				Assert.False(cm.GetColor(name).IsBlack(), name);
			}
		}
	}

	[Fact]
	public void InitScriptPaintsEveryTerrainWithClutColours()
	{
		TestGame.Start();
		// GetUninitializedObject skips the constructor, so the world holds only what
		// InitFromScript sets up.
		GameWorld world = (GameWorld)FormatterServices.GetUninitializedObject(typeof(GameWorld));
		typeof(GameWorld).GetMethod("InitFromScript", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(world, new object[] { PossibleWorld.InitScript });
		WorldInitData wid = world.WorldInitData;

		// This gives 5 fixed names plus 2×2×2×2 = 16 soil names (for example "soilWDLM" or
		// "soilASEC"), 21 terrains in all.
		List<string> terrains = new List<string> { "bare", "ocean", "beach", "snow1", "snow2" };
		foreach (string w in new[] { "W", "A" })
			foreach (string d in new[] { "D", "S" })
				foreach (string l in new[] { "L", "E" })
					foreach (string m in new[] { "M", "C" })
						terrains.Add("soil" + w + d + l + m);

		ClutManager cm = new ClutManager(0, "default", -1);
		WwRandom rng = new WwRandom(1);
		foreach (string terrain in terrains)
		{
			TerrainPaintData tpd = wid.GetTPD(terrain);
			// Each terrain gets 12 samples, at heights 0, 0.25, … 2.75.
			for (float height = 0; height < 3; height += 0.25f)
			{
				// Nothing is asserted here, so the test passes as long as every paint rule yields
				// a colour name the palette can look up without throwing.
				cm.GetColor(tpd.GetPaintColorName(0, 0, height, 5, 0, rng));
			}
		}
		foreach (TimeOfDay tod in wid.TimeOfDayTable.Values)
		{
			cm.GetClut(tod.Pal);
		}
	}

	[Fact]
	public void WorldDatabaseHoldsWhatGenerationPlaces()
	{
		WorldDatabase db = new WorldDatabase("worlddb.lua");

		Assert.IsType<WDBI_Herb>(db.GetItem("seaweed"));
		Assert.Equal(SpecialObjectType.SeasonGate, ((WDBI_Building)db.GetItem("seasonGate")).Special);
		foreach (string name in new[] { "circleStone", "avenueStone", "cairn", "house", "tower", "memorial",
			"spiritStatue", "bonfire", "townSign", "uniqueflower_grave", "bee_hive" })
		{
			Assert.True(db.HasItem(name), name);
		}

		// CritterGroup makes its critters by type name with these arguments.
		var groups = (List<WDBI_CritterGroup>)typeof(WorldDatabase)
			.GetMethod("GetAvailableCritterTypes", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(db, null);
		Assert.NotEmpty(groups);
		foreach (WDBI_CritterGroup group in groups)
		{
			// CritterClass must be a full type name found in the game's own assembly, and that
			// type must have the six-argument constructor listed below.
			Type type = typeof(GameWorld).Assembly.GetType(group.CritterClass);
			Assert.NotNull(type);
			Assert.NotNull(type.GetConstructor(new[] { typeof(CritterGroup), typeof(int), typeof(string), typeof(string),
				typeof(Jalromex.Maths.Vector3f), typeof(GameWorld) }));
		}
	}

	[Fact]
	public void ScriptErrorEscapesWorldDatabase()
	{
		TestGame.Start();
		string bad = Path.GetTempFileName();
		File.WriteAllText(bad, "AddItem(dbHerb(\"seaweed\"))\nerror(\"broken database\")\n");
		// WorldDatabase looks in Resources/scripts: climb from there to the root.
		string up = "../../";
		foreach (char c in Directory.GetCurrentDirectory())
		{
			if (c == '/') up += "../";
		}
		try
		{
			// The script's error() call must surface as an exception whose message carries the
			// script's text.
			Exception e = Assert.ThrowsAny<Exception>(() => new WorldDatabase(up + bad.TrimStart('/')));
			Assert.Contains("broken database", e.Message);
		}
		finally
		{
			// This runs in finally, so the temp script is deleted even when an assertion fails.
			File.Delete(bad);
		}
	}

	[Theory]
	[InlineData("resources/Fonts/debugfont.fnt")]
	[InlineData("Resources/fonts/smallfont.fnt")]
	[InlineData("Resources/fonts/bigfancy.fnt")]
	public void FontLoadsAndMeasures(string file)
	{
		TestGame.Start();
		BitmapFont font = new BitmapFont(file);
		Assert.True(font.GetStringWidth("a") > 0);
		// "Proteus" has seven letters, and the test expects them to measure seven times the width
		// of "a".
		Assert.Equal(7 * font.GetStringWidth("a"), font.GetStringWidth("Proteus"));
	}
}
