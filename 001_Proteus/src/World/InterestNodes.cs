/*
 * Numbers interest node kinds explicitly, with None at zero, and declares two delegate shapes over
 * a GameWorldRegion: one that builds with no result, and one that returns a float score.
 */
using Jalromex.Maths;
using System.Xml.XPath;
using Proteus.Game;
using Jalromex.Debugging;
using Jalromex.Core;

namespace Proteus.World
{
	public enum InterestNodeType
	{
		None = 0,
		GiantTree = 1,
		Clearing = 2,
		Circle = 3,
		Monastery = 4,
		Hut = 5,
		Cairn = 6,
		StoneAvenue = 7,
		GhostTower = 8,
		BlankPathTerminal = 9,
		BlankPathNexus = 10,
		Graveyard = 11,
		SpiritGroup = 12,
		Bonfire = 13,
		ChristmasTree = 14
	};

	internal delegate void InterestNodeBuilder(GameWorldRegion gwr);
	internal delegate float InterestNodeScorer(GameWorldRegion gwr);
}
