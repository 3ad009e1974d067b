/*
 * Builds and draws a world tree. The constructor reads the tree's database entry and scales its
 * height by how many neighbouring tiles hold trees. It then builds a procedural trunk if one is
 * defined, scatters foliage clumps around a centre height, and derives canopy radius, shelter
 * height, perch and hidden positions from those clumps. Draw culls distant or behind-camera trees,
 * draws the canopy as camera-facing billboards (or fixed-orientation bare sprites in winter), then
 * draws the trunk up to a top taken from the lowest foliage point. ShuffleGraphics rotates the
 * clump list between calls so that clumps change frames.
 */
using System;
using Jalromex.Maths;
using Tao.Sdl;
using Jalromex;
using System.Collections.Generic;
using Jalromex.Animationery;
using Jalromex.Core;
using System.Drawing;

namespace Proteus.World
{
	public class Tree : WorldObject
	{
		//Position of foliage relative to tree...
		List<FoliageClump> mFoliagePositions;
		//Tree foliage anim
		Animation mFoliageAnim;
		//Tree wintry anim
		Animation mBareCanopyAnim;
		WDBI_Tree mInitData;
		//Determiend by game world season. Green when not winter...
		string mFoliageColourName;
		/// <summary>
		/// Foliage sprite side length in tiles; it sizes every canopy billboard and feeds canopy
		/// radius, shelter height and perch height.
		/// </summary>
		float mFoliageSize;
		PgTrunkData mPgTrunkData;
		//Does this tree provide shelter?
		bool mProvidesShelter;
		float mCanopyShelterHeight;
		float mCanopyRadius;
		
		public string FoliageColourName {
			get {
				return mFoliageColourName;
			}
		}
		
		public string TrunkColourName {
			get {
				return mPgTrunkData.ColorName;
			}
		}
		
		public bool ProvidesShelter {
			get {
				return mProvidesShelter;
			}
		}
		
		public float CanopyShelterHeight {
			get {
				return mCanopyShelterHeight;
			}
		}
		
		public float CanopyRadius {
			get {
				return mCanopyRadius;
			}
		}
		
		public bool ShedsBlossom {
			get {
				return mInitData.ShedsBlossom;
			}
		}
		
		public bool ShedsLeaves {
			get {
				return mInitData.ShedsLeaves;
			}
		}
		
		public bool IsGiant {
			get {
				return mInitData.IsGiant;
			}
		}
		
		/// <summary>
		/// The trunk is built before the foliage positions because AddFoliageBits lowers the first
		/// ring of clumps to the trunk height when a trunk exists.
		/// </summary>
		public Tree(string typename, Vector3f pos, GameWorld world) : base(typename, pos, world)
		{		
			mInitData = (WDBI_Tree)world.WorldDatabase.GetItem(typename);
			InitCommon(mInitData);
			float heightScale = DetermineHeightScale();
			//Build a procedural trunk if one is defined...
			if (mInitData.PgTrunkInitData != null) {
				mPgTrunkData = new PgTrunkData(mInitData.PgTrunkInitData, world, heightScale, pos);
			}
			
			if (mInitData.FoliageSprites != null) {
				// LoadBillboard leaves the foliage animation in mCurrentAnimation; it is captured
				// into mFoliageAnim and then cleared below.
				InitFoliagePositions(heightScale);
				LoadBillboard (mInitData.FoliageSprites);
				mFoliageAnim = mCurrentAnimation;
				if (mInitData.BareCanopySprites != null) {
					mBareCanopyAnim = Animation.FromInitData(mInitData.BareCanopySprites);
				}
				
				mCurrentAnimation = null;
				mFoliageColourName = World.RNG.PickFromList(mInitData.FoliageColourOptions);
				
				//Draw foliage sprites at twice their resolution, for a smoother blending with adjacent
				//sprites...
				BillboardResFactor = 2;
				
				//get foliage sprite width/height
				mFoliageSize = GetFoliageSpriteSize();
				
				// GetFoliageSpriteSize divides by BillboardResFactor, so the factor must be set
				// first. For example, FoliageMinRad 1 and a sprite size of 2 tiles give a canopy
				// radius of 1 + 2 × 0.5 = 2.
				mCanopyRadius = mInitData.FoliageMinRad + mFoliageSize * 0.5f;
				
				mProvidesShelter = true;
				
				mCanopyShelterHeight = mInitData.FoliageCentreHeight + mFoliageSize;
				
				//Go through the foliage positions, and pick a perch position high up on the plane...
				float lowest = -1f;
				// Names aside, the loop keeps the clump with the greatest Z, starting from a
				// threshold of -1.
				int lowestId = -1;
				for (int i = 0; i < mFoliagePositions.Count; ++i) {
					float zValue;
					FoliageClump position = mFoliagePositions[i];
					zValue = position.Pos.Z;
					if (zValue > lowest) {
						lowest = zValue;
						lowestId = i;
					}
				}
				
				// The perch sits 0.7 sprite sizes above that highest clump, in world space; the
				// hidden position is at the unscaled foliage centre height above the base.
				mPerchPosition = mFoliagePositions[lowestId].Pos
					+ new Vector3f(0f, 0f, mFoliageSize * 0.7f) + Position;
				mHiddenPosition = new Vector3f(0, 0, mInitData.FoliageCentreHeight) + Position;
			} else {
				mProvidesShelter = false;
			}
			
			if (IsGiant) {
				// Giant trees open a hole in the cloud layer half a unit wider than the canopy
				// radius.
				World.CloudLayer.AddHolePos(Position.XY, mCanopyRadius + 0.5f);
			}
		}
		
		//Foliage size is taken from the height of the current foliage sprite frame...
		private float GetFoliageSpriteSize() {
			// This uses the frame that is current at construction. For example, a 64-pixel frame
			// with PixelsPerTile 16 and BillboardResFactor 2 is 64 / 16 / 2 = 2 tiles tall before
			// FoliageScale is applied.
			float heightPix = mFoliageAnim.GetCurrentFrame().frame.Height;
				
			float tileHeight = heightPix / GameWorld.PixelsPerTile / BillboardResFactor;
			return tileHeight * mInitData.FoliageScale;
		}
		
		/// <summary>
		/// Counts neighbouring tiles that name a tree and maps 0 to 6 onto 0 to 1, clamped. For
		/// example, 3 neighbours and a HeightCompetitionScalar of 0.4 give 1 + 0.5 × 0.4 = 1.2.
		/// </summary>
		private float DetermineHeightScale() {
			MapTile mt = World.GetTile(Position);
			List<MapTile> neighbs = mt.GetNeighbours(true);
			int numneighb = 0;
			foreach (MapTile neighb in neighbs) {
				if (neighb.TreeName != null) {
					++numneighb;
				}
			}
			
			float nMul = Utils.Lerp(numneighb, 0f, 6f, 0f, 1f, true);
			return 1f + nMul * mInitData.HeightCompetitionScalar;
		}
		
		/// <summary>
		/// The first ring uses FoliageCount clumps at the scaled centre height. Giant trees add a
		/// second ring of nine clumps, 0.75 higher and just outside FoliageMaxRad, which is not
		/// lowered to the trunk.
		/// </summary>
		private void InitFoliagePositions(float heightScale) {
			mFoliagePositions = new List<FoliageClump>();
			//Based on the heightscale, figure out what the max height of the centre should be...
			
			//------------ clump 1, appears near trunk down to below (hence lowerToTopTop)
			
			//No need to scale by FoliageCentreHeightPosScale as height already 
			//reflects generated height...
			float centreHeight = mInitData.FoliageCentreHeight * heightScale;
			//Foliage clusters
			AddFoliageBits(centreHeight, mInitData.FoliageCount, mInitData.FoliageMinRad, mInitData.FoliageMaxRad, true);
			
			//------------ clump 2, above all and occasionally visible
			
			if (IsGiant) {
				AddFoliageBits(centreHeight + 0.75f, 9, mInitData.FoliageMaxRad, mInitData.FoliageMaxRad + 0.7f, false);
			}
		}
		
		/// <summary>
		/// Appends count clumps around one shared centre whose height is drawn once from zz plus or
		/// minus FoliageCentreHeightVariation. startCount marks where this call's clumps begin, so
		/// only they are lowered.
		/// </summary>
		private void AddFoliageBits(float zz, int count, float minRad, float maxRad, bool lowerToTrunkTop) {
			int startCount = mFoliagePositions.Count;
			float zMin = zz - mInitData.FoliageCentreHeightVariation;
			float zMax = zz + mInitData.FoliageCentreHeightVariation;

			float height = World.RNG.RandomInRange(zMin , zMax);
			Vector3f foliageCentre = new Vector3f(0f, 0f, height);

			// The angular step is 2π divided by FoliageCount, whatever count is passed.
			float angle = (float)(6.283185307179586/(double)mInitData.FoliageCount);

			//Clumps place around centre
			for (int i = 0 ; i < count ; ++i) {
				
				Vector3f clumpPos = new Vector3f(angle*i);
				float dist =World.RNG.RandomInRange(minRad, maxRad);
				// Each clump is pushed out by a random distance in [minRad, maxRad], then given a
				// vertical offset of up to FoliageHeightVariation in either direction.
				clumpPos *= dist;
				//Offset slightly up or down
				float zOff = World.RNG.RandomFloat() * mInitData.FoliageHeightVariation;
				
				if (World.RNG.RandomBool()) {
					zOff *= -1f;
				}
				
				clumpPos.Z = zOff;
				
				// Builds an orientation basis from the clump's outward horizontal direction tilted
				// toward vertical, then adds a small random vector to each axis so clumps differ.
				Vector3f up = clumpPos.XY.XYZ;
				up.Normalize();
				Vector3f right = Vector3f.UnitZ + up * 0.2f;
				Vector3f newRight = up.CrossProduct(right);
				up = newRight.CrossProduct(right);
				
				right.Normalize();
				up.Normalize();
				
				right += World.RNG.RandomVector3(0.2f);
				up += World.RNG.RandomVector3(0.2f);
				mFoliagePositions.Add (new FoliageClump(foliageCentre + clumpPos, right, up, 1f));
			}
			
			if (lowerToTrunkTop && mPgTrunkData != null) {
				// FoliageClump is a struct, so each clump is copied out, lowered to at most the
				// trunk height and written back; changing only the copy would leave the list
				// untouched.
				for (int i = startCount; i < this.mFoliagePositions.Count; ++i) {
					FoliageClump clump = mFoliagePositions[i];
					clump.AdjustToTop(mPgTrunkData.Height);
					mFoliagePositions[i] = clump;
				}
			}
		}
		
		public override void Draw() {
			Vector3f camDir = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
			Vector3f difference = World.TxRenderer.Camera.Position - Position;
			float distFromCameraSqd = difference.Length;
			float maxShortViewDistSqd = 32f;
			//Skip far off trees unless doing a localised update...
			if (!World.ObjectManager.mLimitedAreaUpdate) {
				// Unless a limited-area update is running, trees more than 32 from the camera are
				// skipped. A positive dot product of camera-minus-tree with the view direction
				// means the tree is behind the camera, and such trees are skipped beyond 10.
				if (distFromCameraSqd > maxShortViewDistSqd) {
					return;
				}
				
				//Are we behind the camera?!
				
				if (difference.DotProduct(camDir) > 0 && distFromCameraSqd > 10f) {
					return;
				}
			}
			
			
			// Starts at MaxValue so DrawCanopy can lower it; without foliage it stays MaxValue.
			float lowestFoliagePoint = float.MaxValue;
			
			DrawCanopy(camDir, distFromCameraSqd, ref lowestFoliagePoint);
			
			if (mPgTrunkData != null) {
				float trunkHeightAboveBase = Position.Z + mPgTrunkData.Height;
				float trunkTop;
				//Allow space between tall grass and top of trunk
				if (mFoliageAnim != null) {
					// With foliage, the trunk top is chosen between the trunk's own height and the
					// lowest foliage point according to the camera height; without foliage the
					// full trunk height is used.
					trunkTop = Utils.Lerp(World.TxRenderer.Camera.Position.Z, lowestFoliagePoint - 0.5f,
						trunkHeightAboveBase, trunkHeightAboveBase, lowestFoliagePoint, true);
				} else {
					trunkTop = trunkHeightAboveBase;
				}
				ColorF mTrunkColor = World.ClutManager.GetColor(mPgTrunkData.ColorName);
				mPgTrunkData.Draw(Position, trunkTop, mTrunkColor);
			}
		}

		
		/// <summary>
		/// Leafy clumps are billboards rebuilt each frame to face the camera and scaled by the
		/// vignette sprite scale. Bare clumps keep their stored orientation, use the trunk colour
		/// and sit 0.15 sprite sizes lower. Frames cycle by clump index modulo the frame count.
		/// </summary>
		void DrawCanopy(Vector3f camDir, float toCameraDist, ref float lowestFoliagePoint) {
			//Draw foliage in quads rotated into a position from above . . .
			if (mFoliageAnim != null) {
				if (ShouldDrawBareBranches()) {
					//Draw bare branches
					string trunkColorName = mInitData.PgTrunkInitData.mColorName;
					Animation foliageAnim = mBareCanopyAnim;
					Vector3f heightvar = Vector3f.UnitZ * -0.15f * mFoliageSize;
					ColorF trunkColor = World.ClutManager.GetColor(trunkColorName);
					for (int i = 0; i < mFoliagePositions.Count; ++i) {
						Vector3f randAngle = new Vector3f ((2 * Math.PI / mFoliagePositions.Count) * i);
						randAngle.Z = -0.5f + ((i * 7) % 5) * 0.1f;
						Rectangle frame = foliageAnim.GetFrame(i % foliageAnim.GetNumFrames()).frame;
						Vector3f foliagePos = mFoliagePositions[i].Pos + Position + heightvar;
						Vector3f right = mFoliagePositions[i].Right;
						right.Normalize();
						Vector3f up = mFoliagePositions[i].Up;
						up.Normalize();
						SimpleBB.DrawBottomAnchor(trunkColor, frame, foliageAnim.TextureHandle, foliagePos,
						                mFoliageSize, mFoliageSize,
						                up, right);
						lowestFoliagePoint = Math.Min (lowestFoliagePoint, foliagePos.Z);
					}
				} else {
					string foliageColorName = mFoliageColourName;
					Animation foliageAnim = mFoliageAnim;
					ColorF foliageColor = World.ClutManager.GetColor(foliageColorName);
					for (int i = 0; i < this.mFoliagePositions.Count; ++i) {
						Rectangle frame = foliageAnim.GetFrame(i % foliageAnim.GetNumFrames()).frame;
						Vector3f foliagePos = mFoliagePositions[i].Pos + Position;
						Vector3f right = camDir.CrossProduct(Vector3f.UnitZ);
						right.Normalize();
						Vector3f up = right.CrossProduct(camDir);
						up.Normalize();
						float scale = mFoliageSize * World.VignetteManager.SpriteScale;
						SimpleBB.DrawBottomAnchor(foliageColor, frame, foliageAnim.TextureHandle, foliagePos,
						                scale, scale,
						                up, right);
						lowestFoliagePoint = Math.Min (lowestFoliagePoint, foliagePos.Z);
					}
				}

				// Bare canopies hand back MaxValue rather than their lowest sprite.
				if (ShouldDrawBareBranches()) {
					lowestFoliagePoint = float.MaxValue;
				} else {
					//Allow space between grass tips and treetop...
					lowestFoliagePoint = lowestFoliagePoint + 0.15f;
				}
				
			}
		}
		
		/// <summary>
		/// True in winter for species that lose leaves, or whenever bare trees are forced, but only
		/// if a bare-canopy animation was loaded.
		/// </summary>
		bool ShouldDrawBareBranches() {
			return (World.CurrentSeason == Seasons.Winter && mInitData.LosesLeavesInWinter || World.ForceTreesToAppearBare) && 
				mBareCanopyAnim != null;
		}

		//Shuffle Anim frame to make tree appear to move...
		public override void ShuffleGraphics() {
			// Moving the first clump to the end shifts which frame each clump draws with. Bare
			// canopies are left unchanged, and trees without foliage shuffle the trunk instead.
			if (mFoliagePositions != null) {
				if (!ShouldDrawBareBranches()) {
					mFoliagePositions.Add(mFoliagePositions[0]);
					mFoliagePositions.RemoveAt(0);
				}
			} else {
				mPgTrunkData.Shuffle(World.RNG);
			}
		}
		
		/// <summary>
		/// Passes straight through to the trunk data, so it needs a tree built with a procedural
		/// trunk.
		/// </summary>
		internal Vector2i GetTrunkGroundPrintData (out int splatVars, out int splatSize) {
			return mPgTrunkData.GetTrunkGroundPrintData(out splatVars, out splatSize);
		}
		

		//This private struct defines the clusters of foliage that we draw
		struct FoliageClump {
			Vector3f mPos;
			Vector3f mUp;
			Vector3f mRight;
			float mScale;

			public Vector3f Pos {
				get {
					return this.mPos;
				}
			}
			
			public Vector3f Up {
				get {
					return this.mUp;
				}
			}
			
			public Vector3f Right {
				get {
					return this.mRight;
				}
			}
			
			public float Scale {
				get {
					return this.mScale;
				}
			}
			
			public FoliageClump (Vector3f pos, Vector3f up, Vector3f right, float scale) {
				mPos = pos;
				mUp = up;
				mRight = right;
				mScale = scale;
			}
			
			/// <summary>
			/// Lowers the clump to trunkTop only when it is above it; clumps already lower stay
			/// where they are.
			/// </summary>
			internal void AdjustToTop (float trunkTop) {
				mPos.Z = Math.Min (mPos.Z, trunkTop);
			}
		}
	}
}
