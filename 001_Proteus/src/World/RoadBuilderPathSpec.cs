/*
 * Describes a path between two tiles and keeps every MapTilePathSpec behavior unchanged.
 */
using Jalromex.Core;

namespace Proteus.World
{
	public class RoadBuilderPathSpec : MapTilePathSpec
	{
		public RoadBuilderPathSpec(MapTile start, MapTile end) : base(start, end)
		{
		}
	}
}
