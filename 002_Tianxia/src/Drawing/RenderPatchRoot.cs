using Tianxia.Model;

namespace Tianxia.Drawing
{
	/// <summary>
	/// A top-level render patch. It looks up its neighbours in a static grid shared by all root
	/// patches, indexed by the patch position.
	/// </summary>
	class RenderPatchRoot : RenderPatch
	{
		private static RenderPatchRoot[,] mDataArray = null;
		private static int mDataArrayWidth = -1;
		private static int mDataArrayHeight = -1;

		private int mX;
		private int mY;

		public static bool Wrap = false;

		#region Initialisation

		/// <summary>
		/// The neighbour grid is static, so setting it applies to every root patch; the dimensions
		/// are cached from the array.
		/// </summary>
		public static void SetNeighbourArray(RenderPatchRoot[,] array)
		{
			RenderPatchRoot.mDataArray = array;
			RenderPatchRoot.mDataArrayWidth = array.GetLength(0);
			RenderPatchRoot.mDataArrayHeight = array.GetLength(1);
		}

		public RenderPatchRoot(int x, int y) : base(null)
		{
			mX = x;
			mY = y;
		}

		#endregion


		protected override RenderPatch GetNeighbour(int direction)
		{
			if (mDataArray != null) {

				int x = mX;
				int y = mY; 
				switch(direction) {
					case NORTH:   y--;  break;
					case EAST:    x++;  break;
					case SOUTH:   y++;  break;
					case WEST:    x--;  break;
				}

				// if wrap off, then the edge tiles have non continuous terrain (a seam).  We can hide the error
				// by returning null (which is legal at edges) so the lighting isn't correct, but no seam error.
				if (Wrap)
				{
					// Adding the size before the modulo keeps -1 from going negative: with a width
					// of 10, -1 becomes 9.
					x = (x + mDataArrayWidth) % mDataArrayWidth;
					y = (y + mDataArrayHeight) % mDataArrayHeight;
				}
				else {
					if (x < 0 || x >= mDataArrayWidth || y < 0 || y >= mDataArrayHeight) {
						return null;
					}
				}

				return mDataArray[x, y];
			}
			return null;
		}




	}
}
