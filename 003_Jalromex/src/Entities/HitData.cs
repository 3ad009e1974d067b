/*
 * Holds a hit's damage (default 1), a guard-break flag and an impact direction.
 */
using Jalromex.Core;
using Jalromex.Maths;

namespace Jalromex.Entities
{
    public class HitData
    {
        public bool mGuardBreaker;
        public int mDamage = 1;

        public Direction mImpactDir = Direction.NONE;
    }
}
