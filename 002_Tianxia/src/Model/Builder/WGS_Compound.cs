/*
 * Runs an ordered list of world-generation steps as one step. Each DoStep call forwards to the
 * current sub-step, and the index moves on only when that sub-step reports it has finished. True
 * comes back on the call that finishes the last sub-step. Name and build-info colour both come
 * from whichever sub-step is current, so nested compounds report a dash-joined path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalromex.Core;

namespace Tianxia.Model.Builder
{
    public class WGS_Compound : WorldGenStep
    {
        /// <summary>
        /// Index of the sub-step the next DoStep call runs; it only increases, so a finished
        /// sub-step is not called again.
        /// </summary>
        int mCurrentStepIndex = 0;
        List<WorldGenStep> mSubSteps = new List<WorldGenStep>();
        string mName;

        public WGS_Compound(string name)
        {
            mName = name;
        }

        public override bool DoStep(World world)
        {
            if (mCurrentStepIndex < mSubSteps.Count)
            {
                bool finished = mSubSteps[mCurrentStepIndex].DoStep(world);
                if (finished)
                {
                    mCurrentStepIndex++;
                    if (mCurrentStepIndex >= mSubSteps.Count)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Reached when there are no sub-steps, or when DoStep is called again after true
                // was returned; the assert fires and true is returned again.
                Utils.Assert(false);
                return true;
            }
        }

        public override string GetName()
        {
            // A compound named "*" whose current sub-step reports "NodeLand:Rivers" gives
            // "*-NodeLand:Rivers"; past the last sub-step it gives "*-DONE".
            return mName + "-" + (mCurrentStepIndex < mSubSteps.Count ? mSubSteps[mCurrentStepIndex].GetName() : "DONE");
        }

        /// <summary>
        /// A step added after the compound has finished makes the index valid again, so the next
        /// DoStep runs it.
        /// </summary>
        internal void AddStep(WorldGenStep wgs)
        {            
            mSubSteps.Add(wgs);
        }

        public override ColorF GetBuildInfoColour(int x, int y)
        {
            if (mCurrentStepIndex >= mSubSteps.Count)
            {
                return new ColorF(0, 0, 0, 0);
            }
            else
            {
                return mSubSteps[mCurrentStepIndex].GetBuildInfoColour(x, y);
            }
        }
    }
}
