/*
 * Flattens the world by setting every terrain tile's height to zero, finishing in one DoStep call.
 */
using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
	public class WGS_InitTerrain : WorldGenStep
	{
		public WGS_InitTerrain()
		{
		}

		public override bool DoStep(World world)
		{
			foreach (TerrainTile tile in world.Terrain)
				tile.Height = 0;
			return true;
		}
		
		public override string GetName()
		{
			return "InitTerrain";
		}
	}
}
