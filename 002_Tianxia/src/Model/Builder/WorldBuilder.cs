/*
 * Drives world generation. Steps are queued into one compound step named "*", and each DoStep call
 * advances the current step, returning true once the last queued step is done. The static
 * mIterationsPerFrame sets how much region growth happens per call.
 */
using Jalromex.Core;

namespace Tianxia.Model.Builder
{
    public class WorldBuilder
    {
        World mWorld;
        WGS_Compound mTopLevelStep;
        public static int mIterationsPerFrame = 1000;

        public WorldBuilder(World blankWorld)
        {
            mWorld = blankWorld;
            mTopLevelStep = new WGS_Compound("*");
        }

        public void AddStep(WorldGenStep step)
        {
            mTopLevelStep.AddStep(step);
        }

        public bool DoStep()
        {
            return mTopLevelStep.DoStep(mWorld);
        }

        public string GetCurrentStepName()
        {
            return mTopLevelStep.GetName();
        }

        internal ColorF GetInfoColour(int x, int y)
        {
            return mTopLevelStep.GetBuildInfoColour( x, y );
        }

        public void RenderBuilderInfo()
        {
        }
    }
}
