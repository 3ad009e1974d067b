/*
 * One link in a follow-the-leader chain. Each Update pulls the link to within maxOffset × scale of
 * its parent (or of the owner, for the first link) and leaves it alone when already close enough.
 * Draw billboards the link with the shared animation set to this link's frame.
 */
using Jalromex.Maths;
using Jalromex.Animationery;
using Jalromex.Core;

namespace Proteus.World
{
	/// <summary>
	/// One link of a tail, tethered to its parent segment or to the owning critter.
	/// </summary>
	public class TailSegment
	{
		public int CurrentFrame;
		private Critter mOwner;
		private Vector3f mCurrentPos;
		private float mMaxOffset;
		private Vector3f mDrawOffset;
		private TailSegment mParent;

		public Vector3f Pos
		{
			get { return mCurrentPos; }
		}

		public TailSegment(Critter owner, TailSegment parent, float maxOffset)
		{
			mOwner = owner;
			mParent = parent;
			mMaxOffset = maxOffset;
		}

		public void Init(Vector3f offsetDir)
		{
			CurrentFrame = 0;
			mCurrentPos = GetParentPos() + offsetDir * mMaxOffset;
			mDrawOffset = new Vector3f(0f, 0f, 0f);
		}

		public void Update(float scale)
		{
			mCurrentPos = TetherPointTo(mCurrentPos, GetParentPos(), mMaxOffset * scale);
		}

		private Vector3f TetherPointTo(Vector3f currentPos, Vector3f targetPos, float maxDist)
		{
			// Moves the point onto the sphere of radius maxDist around the target, along the
			// current line. Target (0,0,0), current (3,0,0), max 1: dist 3, result (1,0,0). A
			// point already in range keeps its position.
			Vector3f toTarget = targetPos - currentPos;
			float dist = toTarget.Length;
			if (dist > maxDist)
			{
				return targetPos - toTarget * (maxDist / dist);
			}
			return currentPos;
		}

		private Vector3f GetParentPos()
		{
			if (mParent == null)
			{
				return mOwner.Position;
			}
			return mParent.mCurrentPos;
		}

		private void SitOnTerrain()
		{
			// Raises the link to terrain height when it is below the ground at its XY.
			float terrainZ = mOwner.World.GetTerrainHeight(mCurrentPos.X, mCurrentPos.Y);
			if (mCurrentPos.Z < terrainZ)
			{
				mCurrentPos.Z = terrainZ;
			}
		}

		public void Draw(Animation anim, Vector3f camDir, float toCameraDist, ColorF col)
		{
			// The Animation is shared by all links, so its frame must be set before each draw.
			anim.CurrentFrame = CurrentFrame;
			mOwner.DrawBillboard(mCurrentPos + mDrawOffset, col, anim, WorldObject.BillboardZMode.CamUp, false, camDir, toCameraDist);
		}

		internal void SetPosition(Vector3f pos)
		{
			mCurrentPos = pos;
		}
	}
}
