/*
 * Lets callers treat road and plaza terrain additions alike as roads.
 */
namespace Proteus.World
{
	internal static class TerrainAdditionTypeExtensions
	{
		public static bool IsRoad (this TerrainAdditionType type) {
			return type == TerrainAdditionType.Road || type == TerrainAdditionType.Plaza;
		}
	}
}
