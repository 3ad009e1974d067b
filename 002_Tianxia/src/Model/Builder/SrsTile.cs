/*
 * Records which spreading region owns a tile and that region's growth count when it claimed the
 * tile; the stamp is -1 while unowned.
 */
#region using


using Tianxia.Model;
using Jalromex.Maths;

#endregion

namespace Tianxia.Model.Builder
{
    internal class SrsTile
    {
        private SpreadingRegion mRegion;
        internal SpreadingRegion Region
        {
            get { return mRegion; }
            set
            {
                mRegion = value;
                // The stamp is read from the region, so the assigned value must not be null.
                mIterationStamp = mRegion.IterationCount;
            }
        }

        private int mIterationStamp;
        public int IterationStamp { get { return mIterationStamp; } }

        internal SrsTile()
        {
            mRegion = null;
            mIterationStamp = -1;
        }

        internal SrsTile(SpreadingRegion region)
        {
            this.Region = region;
        }
    }
}
