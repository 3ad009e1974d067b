using Proteus.World.Objects;
using Jalromex.Clock;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Environment;

namespace Proteus.World
{
    /// <summary>
    /// Kinds of special object; None means the object is not special.
    /// </summary>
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
