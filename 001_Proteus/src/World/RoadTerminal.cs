/*
 * Road terminal ranks, with None at zero and three explicit levels.
 */
using Jalromex.Core;
using Jalromex.Filing;
using Proteus.Game;
using Jalromex.Maths;


namespace Proteus.World
{
	public enum RoadTerminal
	{
		None = 0,
		Primary = 1,
		Secondary = 2,
		Tertiary = 3
	}
}
