using System;
using System.Collections.Generic;

using Jalromex.Core;
using Jalromex.Maths;


namespace Tianxia.Model.Builder
{
	/// <summary>
	/// Holds a grid of region ownership per tile and grows seeded regions over it, with an optional
	/// mask that marks tiles to keep out.
	/// </summary>
	public class SpreadingRegionSystem
	{
		#region Access

		internal WwRandom RNG {
			get { return mRNG; }
		}

		public List<SpreadingRegion> Regions {
			get { return mRegions; }
		}

		/// <summary>
		/// grab the stalest and pick it.
		/// </summary>
		public bool PickStaleRegions {
			get { return mPickStaleRegions; }
			set { mPickStaleRegions = value; }
		}

		public bool AllowRegionsToTouch {
			get { return mAllowRegionsToTouch; }
			set { mAllowRegionsToTouch = value; }
		}

		public bool GrowthFinished {
			get { return mGrowthFinished; }
			set { mGrowthFinished = value; }
		}

		#endregion


		#region Initialisation

		public SpreadingRegionSystem(int width, int height, WwRandom rng)
		{
			mRNG = rng;
			mWidth = width;
			mHeight = height;

			InitGrid();
		}

		public SpreadingRegionSystem(World world)
		{
			mRNG = world.RNG;
			mWidth = world.Width;
			mHeight = world.Height;

			InitGrid();
		}

		private void InitGrid()
		{
			mRegionGrid = new SrsTile[mWidth, mHeight];
			mRegions = new List<SpreadingRegion>();
			mNextId = 0;
		}

		#endregion


		#region Members

		private WwRandom mRNG;
		private SrsTile[,] mRegionGrid;
		private List<SpreadingRegion> mRegions;

		/// <summary>
		/// Picks the next valid Id for a region.
		/// </summary>
		private int mNextId;

		private bool mAllowRegionsToTouch = true;

		/// <summary>
		/// If true, picks the region with the fewest amount of tiles.
		/// Use this if you want healthy going on.  Disable for a more aggressive approach
		/// (A few big areas).
		/// </summary>
		private bool mPickStaleRegions = false;

		/// <summary>
		/// The range of growth weights given to newly seeded regions.
		/// </summary>
		private float mMinWeight = 5;
		private float mMaxWeight = 5;

		private bool mGrowthFinished;

		private int mWidth;
		private int mHeight;

		private bool[,] mMask;

		private bool mGrowEachRegionEachIteration;

		private Vector2i mBreakAtTile = new Vector2i(-1, -1);

		#endregion


		#region Masking

		// Indicates the tiles which are NOT to be taken when propogating.
		public bool[,] Mask {
			get { return mMask; }
			set {
				mMask = value;
			}
		}

		#endregion

		#region IGrower Accessors

		public float MinWeight {
			get { return mMinWeight; }
			set { mMinWeight = value; }
		}

		public float MaxWeight {
			get { return mMaxWeight; }
			set { mMaxWeight = value; }
		}

		#endregion
		#region Helpers

		private int CountUnmaskedPositions()
		{
			int count = 0;

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					if (!PosIsMasked(x, y)) {
						++count;
					}
				}
			}

			return count;
		}


		public List<Vector2i> GetFreeTiles() 
		{
			List<Vector2i> result = new List<Vector2i>();

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					Vector2i testPos = new Vector2i(x, y);
					if (!PosIsMasked(x, y) && 
						GetRegionAtTile(testPos) == null) {
						result.Add(testPos);
					}
				}
			}
			return result;
		}

		public List<Vector2i> CreateNeighbourPositions(Vector2i pos, bool eightway, bool useMask)
		{
			List<Vector2i> result = new List<Vector2i>();

			AddIfPosValid(pos.X - 1, pos.Y, result, useMask);
			AddIfPosValid(pos.X + 1, pos.Y, result, useMask);
			AddIfPosValid(pos.X, pos.Y - 1, result, useMask);
			AddIfPosValid(pos.X, pos.Y + 1, result, useMask);
			
			// Add the diagonals
			if (eightway) {
				AddIfPosValid(pos.X - 1, pos.Y + 1, result, useMask);
				AddIfPosValid(pos.X + 1, pos.Y - 1, result, useMask);
				
				AddIfPosValid(pos.X - 1, pos.Y - 1, result, useMask);
				AddIfPosValid(pos.X + 1, pos.Y + 1, result, useMask);
			}

			return result;
		}

		public void AddIfPosValid(int x, int y, List<Vector2i> result, bool useMask)
		{
			if (x >= 0 && x < mWidth && y >= 0 && y < mHeight) {
				bool isMasked = PosIsMasked(x, y); 

				if (!useMask || !isMasked) {
					result.Add(new Vector2i(x, y));
				}
			}
		}

		public bool PosIsMasked(int x, int y)
		{
			// A null mask means nothing is masked.
			return (mMask != null && mMask[x, y] == true);
		}

		private bool AnyPosIsMasked(List<Vector2i> posList)
		{
			foreach (Vector2i i in posList) {
				if (PosIsMasked(i.X, i.Y)) {
					return true;
				}
			}
			return false;
		}

		#endregion
		#region Seeding

		/// <summary>
		/// This method takes a list of all free positions in the grid, and selects a random one
		/// of these to start a region growth from.  We avoid starting a region where another region
		/// has already dropped a pin, using the mask.
		/// </summary>
		public void SeedRegions(int numSeedsToPlace)
		{
			List<Vector2i> freePositions = GetAllUnmaskedPositions();
			
			// Pick up to the number specified.  If less, then just pick the whole lot.
			for (int i = 0; i < numSeedsToPlace && freePositions.Count > 0; ++i) {
				// Passing true appears to take the picked position out of the list, so seeds do
				// not repeat. The loop stops early when no positions are left.
				Vector2i seedPos = RNG.PickFromList<Vector2i>(freePositions, true);
				SeedSingleRegion(seedPos);
			}
		}


		public void SeedSingleRegion(Vector2i seedPos)
		{
			float pGrowth = RNG.RandomInRange(MinWeight, MaxWeight);
			int id = TakeNextId();
			ColorF col = RNG.RandomColorF();
			col.Saturate();

			List<Vector2i> posList = new List<Vector2i>();
			posList.Add(seedPos);

			AddRegion(posList, pGrowth, id, col);
		}

		public void SeedSingleRegion(List<Vector2i> seedPosList)
		{
			float pGrowth = RNG.RandomInRange(MinWeight, MaxWeight);
			int id = TakeNextId();
			ColorF col = RNG.RandomColorF();
			col.Saturate();

			AddRegion(seedPosList, pGrowth, id, col);
		}

		public int TakeNextId()
		{
			int nextId = mNextId;
			mNextId++;
			return nextId;
		}

		private List<Vector2i> GetAllUnmaskedPositions()
		{
			List<Vector2i> list = new List<Vector2i>();

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					if (!PosIsMasked(x, y)) {
						list.Add(new Vector2i(x, y));
					}
				}
			}

			return list;
		}


		private void AddRegion(List<Vector2i> seedPosList, float weight, int id, ColorF colour)
		{
			SpreadingRegion reg = new SpreadingRegion(this, seedPosList, weight, id, colour);
			mRegions.Add(reg);
		}

		public bool GrowEachRegionEachIteration {
			get { return mGrowEachRegionEachIteration; }
			set { mGrowEachRegionEachIteration = value; }
		}

		/// <summary>
		/// Grow the region for this number of iterations (or steps),
		/// or until no more room.
		/// </summary>
		/// <param name="iterationsToDo"></param>
		public bool Grow(int iterationsToDo)
		{
			// Stops early once growth is marked finished. The flag stays set on later calls until
			// it is cleared through the setter.
			for (int i = 0; i < iterationsToDo && !GrowthFinished; ++i) {
				// Are we updating each region each iteration, or a single region?
				bool isGrowthFinished = true;

				// Update each region
				if (GrowEachRegionEachIteration) {
					List<SpreadingRegion> regions = GetUnfinishedRegions();

					// When no region is still growing, growth counts as finished for the whole
					// system.
					isGrowthFinished = (regions.Count == 0);

					if (!isGrowthFinished) {
						foreach (SpreadingRegion reg in regions) {
							reg.Grow(true);
						}
					}
				}
				// Update a SINGLE region
				else {
					isGrowthFinished = PickAndGrowSingleRegion();
				}

				if (isGrowthFinished) {
					GrowthFinished = true;
				}
			}

			return GrowthFinished;
		}


		private bool PickAndGrowSingleRegion()
		{
			// Pick a region, weighted by it's growth probability
			SpreadingRegion reg;

			if (mPickStaleRegions) {
				reg = PickSmallestRegion();
			}
			else {
				List<SpreadingRegion> regs = GetUnfinishedRegions();
				reg = RNG.RoulettePickFromList<SpreadingRegion>(regs, false);
			}
			
			// A null pick means no unfinished region was found, so growth is reported as finished.
			if (reg == null) {
				return true;
			}

			bool safe = RNG.RandomBool();
			reg.Grow(safe);

			return false;
		}




		/// <summary>
		/// Returns a list of all regions that have not finished growing.
		/// </summary>
		/// <returns></returns>
		private List<SpreadingRegion> GetUnfinishedRegions()
		{
			List<SpreadingRegion> list = new List<SpreadingRegion>();

			foreach (SpreadingRegion reg in mRegions) {
				if (!reg.FinishedGrowing) {
					list.Add(reg);
				}
			}

			return list;
		}

		private SpreadingRegion PickSmallestRegion()
		{
			// Starting at the total tile count means a region counts as smaller only when it holds
			// fewer tiles than the whole grid. On a tie, the first region in the list is kept.
			int maxSoFar = mWidth * mHeight;
			SpreadingRegion smallRegion = null;
			for (int i = 0; i < mRegions.Count; ++i) {
				SpreadingRegion reg = mRegions[i];
				if ( (!reg.FinishedGrowing) && 
					 (reg.InternalTiles.Count < maxSoFar) ) {
					smallRegion = reg;
					maxSoFar = reg.InternalTiles.Count;
				}
			}

			return smallRegion;
		}

		#endregion

		#region Region accessing

		internal ColorF GetTileColour(int x, int y)
		{
			if (mRegionGrid[x, y] != null &&
				mRegionGrid[x, y].Region != null) {
				return mRegionGrid[x, y].Region.Colour;
			}
			return new ColorF(0.0f, 0.0f, 0.0f, 0.0f);
		}

		public SpreadingRegion GetRegionAtTile(Vector2i pos)
		{
			SrsTile t = mRegionGrid[pos.X, pos.Y];
			if (t != null) {
				return mRegionGrid[pos.X, pos.Y].Region; 
			}
			return null;
		}

		internal void SetRegionAtTile(Vector2i pos, SpreadingRegion spreadingRegion)
		{
			mRegionGrid[pos.X, pos.Y] = new SrsTile(spreadingRegion);
		}

		/// <summary>
		/// Returns -1 for a tile that no region has claimed. Callers that take a maximum treat such
		/// tiles as below any stamp.
		/// </summary>
		internal int GetIterCountAtTile(Vector2i pos)
		{
			SrsTile t = mRegionGrid[pos.X, pos.Y];
			if (t != null) {
				return mRegionGrid[pos.X, pos.Y].IterationStamp;
			}
			return -1;
		}

		#endregion


		internal void CalculateNeighbouringRegions()
		{
			foreach (SpreadingRegion reg in mRegions) {
				reg.CalculateNeighbouringRegions();
			}
		}


		internal void CalculateEdgeRegions()
		{
			// Loop all tiles and only test the first and last colomn, and first and last row.
			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					if (x == 0 || y == 0 || x == mWidth - 1 || y == mHeight - 1) {
						SrsTile srsTile = mRegionGrid[x, y];
						if (srsTile != null) {
							// This assumes every stored tile has a region. SetRegionAtTile is the
							// only place shown that fills the grid.
							srsTile.Region.OnEdge = true;
						}
					}
				}
			}
		}

		internal void RemoveRegion(SpreadingRegion neigh)
		{
			int id = neigh.Id;

			// Find this id in our region list
			for (int i = 0; i < mRegions.Count; ++i) {
				if (mRegions[i].Id == id) {
					// Ids are unique because TakeNextId only ever counts up, so the first match is
					// the only one.
					mRegions.RemoveAt(i);
					return;
				}
			}
			// Fail - tell user this a bad error
			Utils.Assert(false);
		}

		public void FinaliseGrowth()
		{
			foreach (SpreadingRegion reg in Regions) {
				reg.Finalise();
			}

			CalculateNeighbouringRegions();

			CalculateEdgeRegions();
		}

		private bool[,] NewMask()
		{
			return new bool[mWidth, mHeight];
		}

		internal bool[,] BuildMaskFromRegion(int regionId, bool inverse)
		{
			List<int> regionIdList = new List<int>();
			regionIdList.Add(regionId);

			return BuildMaskFromRegions(regionIdList, inverse);
		}

		internal bool[,] BuildMaskFromRegions(List<int> regionIdList, bool inverse)
		{
			// Build a mask which marks the tiles of the listed regions (or everything else, if inverse)
			bool[,] mask = NewMask();

			if (inverse) {
				// Fill the array
				for (int x = 0; x < mWidth; ++x) {
					for (int y = 0; y < mHeight; ++y) {
						// In inverse mode everything starts masked and the listed regions are then
						// cleared. Otherwise only those regions are marked.
						mask[x, y] = true;
					}
				}
			}

			// Mark the tiles of each region in our id list
			foreach (int regId in regionIdList) {
				// An unknown id gives null here, and reading InternalTiles would then throw.
				SpreadingRegion region = GetRegionFromId(regId);
				foreach (Vector2i pos in region.InternalTiles) {
					mask[pos.X, pos.Y] = !inverse;
				}
			}

			return mask;
		}

		public SpreadingRegion GetRegionFromId(int regId)
		{
			foreach (SpreadingRegion reg in mRegions) {
				if (reg.Id == regId) {
					return reg;
				}
			}
			return null;
		}

		public void SeedRegionsNextToMask(int numSeeds, bool fillAll)
		{
			// Only the combination of one seed and fillAll is accepted, so the checks below always
			// pass.
			if (numSeeds != 1 || fillAll != true) {
				throw new NotSupportedException("Only a single seed filling all positions is supported.");
			}

			List<Vector2i> freePositions = GetAllPositionsNextToMask();

			if (numSeeds == 1) {
				if (fillAll) {
					SeedSingleRegion(freePositions);
				}
			}
		}

		private List<Vector2i> GetAllPositionsNextToMask()
		{
			List<Vector2i> list = new List<Vector2i>();

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					if (!PosIsMasked(x, y)) {
						Vector2i pos = new Vector2i(x, y);
						// The neighbours are found without the mask so that masked tiles can be
						// detected. An unmasked tile with a masked 4-way neighbour is on the
						// border.
						List<Vector2i> neighbours = CreateNeighbourPositions(pos, false, false);
						if (AnyPosIsMasked(neighbours)) {
							list.Add(pos);
						}
					}
				}
			}

			return list;
		}

		internal void BreakAtTile(int x, int y)
		{
			mBreakAtTile = new Vector2i(x, y);
		}


		internal void SeedRegionsAsRegularPackedCircles(float radius)
		{
			int xStride = (int)(radius * 2);
			// Rows are spaced radius·cos30·2, about 1.73·radius, as in hexagonal packing. Odd rows
			// are shifted by half a radius.
			int yStride = (int)(radius * (float)Math.Cos(30.0f * (Math.PI/180.0f)) * 2.0f);

			int halfStride = (int)(radius * 0.5);
			bool shouldOffset = false;
			for (int y = 0; y < mHeight; y += yStride) {
				shouldOffset = !shouldOffset;
				int start = shouldOffset ? halfStride : 0;
				for (int x = start; x < mWidth; x += xStride) {
					Vector2i pos = new Vector2i(x, y);
					SeedSingleRegion(pos);
				}
			}
		}


		internal void SeedRegionsAsPackedCircles(int numRegions, float radius)
		{
			CirclePacker cp = new CirclePacker(RNG, mWidth, mHeight, numRegions, radius);

			cp.Pack();

			Utils.Assert(cp.Circles.Count > 0);

			for (int i = 0; i < cp.Circles.Count; ++i) {
				CirclePackItem circle = cp.Circles[i];
				List<Vector2i> posList = BuildListOfPointsInCircle(circle);
				SeedSingleRegion(posList);
			}
		}


		private List<Vector2i> BuildListOfPointsInCircle(CirclePackItem circle)
		{
			List<Vector2i> posList = new List<Vector2i>();

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					if (circle.ContainsPoint(x, y, CirclePackItem.mTolerance)) {
						posList.Add(new Vector2i(x,y));
					}
				}
			}

			return posList;
		}

		internal bool IsTileTouchingAnotherRegion(Vector2i testPos, SpreadingRegion thisRegion)
		{
			// Get all regions found around this position.  Skip the mask, as we want this tile to touch another one.
			List<Vector2i> posArray = CreateNeighbourPositions(testPos, false, true);

			foreach (Vector2i neighPos in posArray) {
				SrsTile tile = mRegionGrid[neighPos.X, neighPos.Y];
				if (tile != null && tile.Region != null && tile.Region != thisRegion) {
					return true;
				}
			}

			return false;
		}

		public bool[,] MakeBlankMask(bool initialVal)
		{
			bool[,] mask = new bool[mWidth, mHeight];

			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					mask[x, y] = initialVal;
				}
			}
			return mask;
		}

		internal List<Vector2i> GetUntouchedTiles()
		{
			List<Vector2i> untouchedTiles = new List<Vector2i>();
			for (int x = 0; x < mWidth; ++x) {
				for (int y = 0; y < mHeight; ++y) {
					
					if (!PosIsMasked(x, y)) {
						Vector2i pos = new Vector2i(x, y);
						if (GetRegionAtTile(pos) == null) {
							untouchedTiles.Add(pos);
						}
					}

				}
			}

			return untouchedTiles;
		}
	}
}
