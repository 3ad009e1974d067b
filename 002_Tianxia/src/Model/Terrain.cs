/*
 * Holds the world's height grid and creates every tile as a TerrainTile, which is what makes the
 * casting accessors valid. It offers bulk export and import of heights and a brush that raises a
 * round area. ExportHeights gives erosion code a snapshot in which water tiles read as sea level.
 */
using Tianxia.Model.Builder;

namespace Tianxia.Model
{
	public class Terrain : Grid
	{
		public TerrainTile TerrainTile(int x, int y)
		{
			return (TerrainTile)Tile(x, y);
		}

		public TerrainTile TerrainTile(Jalromex.Maths.Vector2i pos)
		{
			return (TerrainTile)Tile(pos.X, pos.Y);
		}

		public Terrain(World world) : base(world)
		{
		}

		protected override Tile CreateTile(int x, int y)
		{
			return new TerrainTile(x, y);
		}


		internal float[,] ExportHeights()
		{
			float[,] heightmap = new float[Width, Height];
			
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					if (World.TerrainIsLand(x, y))
						heightmap[x, y] = TerrainTile(x, y).Height;
					else
						heightmap[x, y] = World.SeaLevel;
				}
			}
			
			return heightmap;
		}

		internal void ImportHeights(float[,] heightmap)
		{
			for (int x = 0; x < Width; x++)
			{
				for (int y = 0; y < Height; y++)
				{
					// Writes every tile, water included; the array must be at least Width by
					// Height.
					TerrainTile(x, y).Height = heightmap[x, y];
				}
			}
		}

		internal void AddLump(Jalromex.Maths.Vector2f pos, float radius, float height, bool plateau)
		{
			// The rounded centre must lie inside the grid; the plateau brush uses this tile's
			// height as its target.
			float basePointHeight = TerrainTile((int)System.Math.Round(pos.X), (int)System.Math.Round(pos.Y)).Height;
			
			Jalromex.Maths.Vector2i boxStart = new Jalromex.Maths.Vector2i((int)System.Math.Floor(pos.X - radius), (int)System.Math.Floor(pos.Y - radius));
			// The box is clamped to the grid and its end is exclusive, so tiles past a border are
			// skipped rather than indexed out of range.
			boxStart.X = Jalromex.Core.Utils.Clamp(boxStart.X, 0, Width);
			boxStart.Y = Jalromex.Core.Utils.Clamp(boxStart.Y, 0, Height);

			Jalromex.Maths.Vector2i boxEnd = new Jalromex.Maths.Vector2i((int)System.Math.Ceiling(pos.X + radius), (int)System.Math.Ceiling(pos.Y + radius));
			boxEnd.X = Jalromex.Core.Utils.Clamp(boxEnd.X, 0, Width);
			boxEnd.Y = Jalromex.Core.Utils.Clamp(boxEnd.Y, 0, Height);
			
			for (int x = boxStart.X; x < boxEnd.X; x++)
			{
				for (int y = boxStart.Y; y < boxEnd.Y; y++)
				{
					Jalromex.Maths.Vector2f tilePos = new Jalromex.Maths.Vector2f(x, y);
					float dist = pos.DistanceTo(tilePos);
					if (plateau)
					{
						float oldHeight = TerrainTile(x, y).Height;
						float spotNormDist = dist/radius;
						// Squared normalised distance: radius 4 and distance 2 give 0.25, so the
						// blend stays close to the centre height further out than a linear falloff
						// would.
						spotNormDist *= spotNormDist;
						float brushedHeightFactor = Jalromex.Core.Utils.Lerp(spotNormDist, 0, 1, basePointHeight, oldHeight, true);
						
						// The plateau brush only raises tiles, never lowers them, and the height
						// argument plays no part in this branch.
						if (brushedHeightFactor > oldHeight)
							TerrainTile(x, y).Height = brushedHeightFactor;
					}
					else
					{
						// Lerp with clamping maps distances from 0 to radius onto height down to
						// 0, and the result is added to the existing height.
						float brushedHeight = Jalromex.Core.Utils.Lerp(dist, 0, radius, height, 0, true);
						TerrainTile(x, y).Height += brushedHeight;
					}
				}
			}

		}
	}

	public class Weather
	{
		public Weather()
		{
		}
	}
}
