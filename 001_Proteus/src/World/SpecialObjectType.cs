/*
 * Kinds of special world object, with None first at zero and the rest following in declaration
 * order.
 */
using Jalromex.Maths;
using Jalromex.Core;

namespace Proteus.World
{
    public enum SpecialObjectType
    {
        None,
        SeasonGateClue,
        SeasonGate,
        Home,
        TownBlock,
        Signpost,
        Memorial,
        SpiritStatue,
        Bonfire,
        GiantTree
    }
}
