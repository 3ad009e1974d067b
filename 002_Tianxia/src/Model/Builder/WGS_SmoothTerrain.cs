/*
 * Box-blurs terrain heights in one pass, only for tiles whose height lies strictly between the two
 * limits.
 */
using System.Collections.Generic;

namespace Tianxia.Model.Builder
{
	public class WGS_SmoothTerrain : WorldGenStep
	{
		#region Data

		private float mMinZ;
		private float mMaxZ;

		#endregion
		#region Initialisation

		public WGS_SmoothTerrain(float minHeight, float maxHeight)
		{
			mMinZ = minHeight;
			mMaxZ = maxHeight;
		}

		#endregion
		#region WorldGenStep main methods

		public override bool DoStep(World world)
		{
			// The snapshot keeps tiles that have already been smoothed from feeding into later
			// ones.
			float [,] origHeights = world.Terrain.ExportHeights();

			foreach (TerrainTile tile in world.Terrain) 
			{
				List<Tile> neighbours = world.Terrain.GetNeighbours8Way(tile, null);
				float height = origHeights[tile.X, tile.Y];
			
				// Tiles at or outside either limit keep their height. Their neighbours' heights
				// are still averaged in without any range check.
				if (height > mMinZ && height < mMaxZ)
				{
					foreach (Tile neigh in neighbours) {
						height += origHeights[neigh.X, neigh.Y];
					}
					height /= neighbours.Count + 1;
					tile.Height = height;
				}
			}

			return true;
		}

		public override string GetName()
		{
			return "SmoothTerrain";
		}

		#endregion
	}
}
