using System;
using Jalromex.Maths;
using Jalromex.Core;


namespace Tianxia.Model.Builder
{
	/// <summary>
	/// One grid point of the diamond-square heightmap; a null slot in the grid means the point has
	/// not been placed yet.
	/// </summary>
	class DiamondSquareGridTile
	{
		#region Access

		private float mHeight;
		public float Height {
			get { return mHeight; }
			set	{ mHeight = value; }
		}

		#endregion
		#region Initialisation

		public DiamondSquareGridTile(float height)
		{
			Height = height;
		}

		#endregion
	}


	/// <summary>
	/// Builds a (2^exp + 1) square heightmap as soon as it is constructed: the corners and centre
	/// are seeded, then diamond and square passes fill the rest.
	/// </summary>
	class DiamondSquareGrid
	{
		#region Data

		private DiamondSquareGridTile[,] mGrid;

		private int mSize;

		private int mSizeExponent;

		/// <summary>
		/// Controls how 'wiggly' the heightmap is.
		/// </summary>
		private float mError;

		/// <summary>
		/// Controls how quickly each pass diminishes.
		/// </summary>
		private float mErrorReduction;

		private WwRandom mRNG;

		#endregion



		#region Initialisation

		// sizeExponent controls the size of each array.  The array will end up being  ( 2^exp + 1 )  in each dimension.
		public DiamondSquareGrid(int sizeExponent, float error, float errorReduction, WwRandom rng)
		{
			mRNG = rng;
			mSizeExponent = sizeExponent;
			// The extra 1 gives a shared centre at every level: exponent 3 gives size 9, and
			// strides 8, 4, 2 each split evenly.
			mSize = (int)Math.Pow(2, mSizeExponent) + 1;

			mGrid = new DiamondSquareGridTile[mSize, mSize];

			mError = error;

			mErrorReduction = errorReduction;

			// Seeding must come first, because the diamond step averages the four corners and
			// would read null tiles otherwise.
			SeedValues();

			Run();
		}

		#endregion
		#region Main algorithm

		/// <summary>
		/// Applies a rudamentary shaping algorithm.  Defines a random 'bullseye' point,
		/// and then shapes terrain so the further away we get from that point, the 
		/// lower the results will be.
		/// </summary>
		/// <param name="amount">Strength of shape.</param>
		public void ApplyShape(double amount)
		{
			// Calculate the hotspot value
			int halfSize = (mSize / 4);
			// The hotspot is drawn from the middle half of the grid. For size 17, halfSize is 4
			// and the x and y range from 4 up to 12.
			int hotspotX = mRNG.Next(halfSize, (halfSize * 3));
			int hotspotY = mRNG.Next(halfSize, (halfSize * 3));
			
			// Apply the offset to the heightmap
			for (int y = 0; y < mSize; ++y) {
				for (int x = 0; x < mSize; ++x) {
					double delta = Math.Pow(x - hotspotX, 2) + Math.Pow(y - hotspotY, 2);
					delta = Math.Sqrt(delta);
					delta *= amount;

					GetTile(x, y).Height -= (float)delta;
				}
			}
		}


		/// <summary>
		/// Rescales all heights linearly so that the lowest becomes 0 and the highest becomes 1.
		/// </summary>
		private void Normalise()
		{
			float min = float.MaxValue;
			float max = float.MinValue;

			for (int y = 0; y < mSize; ++y) {
				for (int x = 0; x < mSize; ++x) {
					if (GetTile(x, y).Height < min) {
						min = GetTile(x, y).Height;
					}
					if (GetTile(x, y).Height > max) {
						max = GetTile(x, y).Height;
					}
				}
			}

			for (int y = 0; y < mSize; ++y) {
				for (int x = 0; x < mSize; ++x) {
					GetTile(x, y).Height = Jalromex.Core.Utils.Lerp(GetTile(x, y).Height, 
																 min, max, 
																 0.0f, 1.0f, true);
				}
			}
		}

		/// <summary>
		/// The stride halves on each pass (8, 4, 2 for size 9) and the loop stops after stride 2.
		/// By then every point has been placed.
		/// </summary>
		public void Run()
		{
			// Runs the two step algorithm repeatedly

			// mStride reduces by half for each iteraction, until it reaches 2.
			for (int stride = mSize - 1; stride > 1; stride = stride / 2) {
				DiamondStep(stride);
				// The square step reads the centres that the diamond step just placed, so these
				// two calls must stay in this order.
				SquareStep(stride);

				// every iteraction results in a heightmap that is closer to the final one,
				// so we collectively reduce the error.
				mError = mError * mErrorReduction;
			}
		}

		#endregion
		#region Diamond steps

		/// <summary>
		/// Does the diamond step for the specified stride.
		/// Does this by checking each 'square' and picking a point inside for height placement.
		/// </summary>
		/// <param name="stride"></param>
		private void DiamondStep(int stride)
		{
			// And then tile the rect with that box to get the algorithm values for this iteration
			for (int squareY = 0; squareY < (mSize - 1); squareY += stride) {
				for (int squareX = 0; squareX < (mSize - 1); squareX += stride) {
					
					// Now lets get the corner heights for this square
					int cornerLeft = squareX;
					int cornerRight = squareX + stride;
					int cornerTop = squareY;
					int cornerBottom = squareY + stride;

					// Sum them for the average later
					float heightStep = GetTile(cornerLeft, cornerTop).Height;
					heightStep += GetTile(cornerRight, cornerTop).Height;
					heightStep += GetTile(cornerRight, cornerBottom).Height;
					heightStep += GetTile(cornerLeft, cornerBottom).Height;
					heightStep /= 4;

					// Get the center for this square
					int hX = squareX + (stride / 2);
					int hY = squareY + (stride / 2);

					// Place a random height offset here
					PlaceValueIfNotSeeded(hX, hY, heightStep, mError);
				}
			}
		}


		/// <summary>
		/// Only empty slots get a value, so seeds and values from earlier passes are never
		/// overwritten. The offset is uniform in [-error, error].
		/// </summary>
		private void PlaceValueIfNotSeeded(int x, int y, float baseHeight, float error)
		{
			// If this tile has already been seeded, there is no need to insert a new random value.
			DiamondSquareGridTile tile = GetTile(x, y);
			if (tile == null) {
				// Clamp between this gaurantees that the resulting heightmap will tile, while
				// still keeping a continuous surface.
				float randOffset = baseHeight + mRNG.RandomInRange(-error, error);
				mGrid[x, y] = new DiamondSquareGridTile(randOffset);
			}
		}

		private void SquareStep(int stride)
		{
			// First, find the midway point of the grid.  This will be our starting x so we can do the double step
			// inside the algorithm.
			bool stagger = true;
			// Rows are visited every half stride. Alternate rows start at midway or at 0, so that
			// only edge midpoints are visited.
			int midway = stride / 2;

			for (int y = 0; y < mSize; y += midway) {
				// resets x depending on the current pass we're doing
				int x = 0;
				if (stagger == true) {
					x = midway;
				}

				// Now we increment x during the pass
				for (; x < mSize; x += stride) {
					// now we get the ENTIRE four side neighbours
					float sum = 0;
					int cnt = 0;

					// Neighbours outside the grid come back null and are skipped. Edge points
					// therefore average three neighbours instead of four, and cnt is at least 1.
					DiamondSquareGridTile tile = GetTile(x + midway, y);
					if (tile != null) {
						sum += tile.Height;
						cnt++;
					}
					
					tile = GetTile(x - midway, y);
					if (tile != null) {
						sum += tile.Height;
						cnt++;
					}
					
					tile = GetTile(x, y + midway);
					if (tile != null) {
						sum += tile.Height;
						cnt++;
					}
					
					tile = GetTile(x, y - midway);
					if (tile != null) {
						sum += tile.Height;
						cnt++;
					}

					sum /= cnt;

					// NOTE: WE could just set the height HERE, but for consistency just lets run this call.
					PlaceValueIfNotSeeded(x, y, sum, mError);
				}

				// Reverse pass
				stagger = !stagger;
			}
		}

		private void SeedValues()
		{
			int edge = mSize - 1;

			// Place the four corners
			PlaceValueIfNotSeeded(0, 0,				0, 0);
			PlaceValueIfNotSeeded(0, edge,			0, 0);
			PlaceValueIfNotSeeded(edge, edge,		0, 0);
			PlaceValueIfNotSeeded(edge, 0,			0, 0);

			PlaceValueIfNotSeeded(edge/2, edge/2, 0.5f, 0);
		}

		#endregion


		#region Utils

		/// <summary>
		/// Coordinates outside the grid return null rather than throwing, and the square step
		/// relies on this at the borders.
		/// </summary>
		public DiamondSquareGridTile GetTile(int x, int y)
		{
			// Return null if out of range.
			if (x >= 0 && x < mSize && y >= 0 && y < mSize) {
				return mGrid[x, y];
			}

			return null;
		}

		#endregion
	}
}
