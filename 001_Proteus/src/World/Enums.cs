/*
 * Classifies vegetation, terrain additions and terrain kinds; only TerrainType pins explicit
 * values, so the other two follow declaration order.
 */
namespace Proteus.World
{
    internal enum VegetationType
    {
        None,
        Swamp,
        Scrub,
        Forest
    }

    internal enum TerrainAdditionType
    {
        None,
        RoadChanneller,
        Road,
        Plaza,
        Unroadable
    }
    internal enum TerrainType
    {
        Sea = 0,
        Land = 1,
        Highland = 2,
        Cliff = 3,
        Snow = 4,
        Beach = 5,
        Swamp = 6
    }
}
