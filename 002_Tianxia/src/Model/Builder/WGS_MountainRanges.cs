/*
 * A world-generation step that does no work and reports itself finished on its first call.
 */
using Jalromex.Core;
using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
    class WGS_MountainRanges : WorldGenStep
    {
        public override bool DoStep(World world)
        {
            return true;
        }

        public override string GetName()
        {
            return "MountainRanges";
        }
    }
}
