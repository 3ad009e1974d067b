/*
 * Describes a guide path whose search ends at any tile in the end tile's region, with tile cost
 * raised by slope and major objects and scaled on roads and plazas.
 */
using Jalromex.Core;

namespace Proteus.World
{
	public class SpiritGuidePathSpec : MapTilePathSpec
	{
		public SpiritGuidePathSpec(MapTile start, MapTile end) : base(start, end)
		{
		}

		public override bool AstarEndCondition(MapTile currentNode)
		{
			// Matching region ids lets the search stop at any tile of the goal's region, not only
			// the end tile itself.
			return currentNode.Region.Id == EndNode.Region.Id;
		}

		protected override float GetNavPenalty(MapTile mapTile)
		{
			float penaltyMultiplier = 1.0f;

			float absSlope = mapTile.Slope;
			// Remaps slope from the 0–40 range onto a 1–4 cost multiplier.
			float penalty = Jalromex.Core.Utils.Lerp(absSlope, 0.0f, 40f, 1f, 4f, true);

			penaltyMultiplier *= penalty * 1.0f;

			if (mapTile.TerrainAddition == TerrainAdditionType.Road || mapTile.TerrainAddition == TerrainAdditionType.RoadChanneller || 
				mapTile.TerrainAddition == TerrainAdditionType.Plaza)
			{
				penaltyMultiplier *= ROAD_COST_REDUCTION;
			}

			if (penaltyMultiplier < float.MaxValue)
			{
				if (mapTile.HasObject(ObjData.Class.Major))
				{
					// Tiles holding a major object cost 20% more.
					penaltyMultiplier *= 1.2f;
				}
			}
			
			return penaltyMultiplier;
		}
	}
}
