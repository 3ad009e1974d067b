/*
 * Lists four animal kinds, valued 0 to 3 in declaration order.
 */
using Jalromex.Maths;
using Jalromex.Debugging;
using Jalromex.Core;

namespace Proteus.World
{
    public enum AnimalType
    {
        Worms,
        Owl,
        Crabs,
        Fireflies,
    }

}
