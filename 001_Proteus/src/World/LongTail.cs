/*
 * Builds a chain of TailSegment links that share one animation and moves them each frame. Update
 * walks the array in order, so every link follows a parent that has already moved this frame. Draw
 * then billboards every link toward the camera.
 */
using Jalromex.Maths;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.AI;

namespace Proteus.World
{
	/// <summary>
	/// A key-driven tail that is refreshed by re-initialisation
	/// </summary>
	public class LongTail
	{
		#region fields

		private Animation mTailAnim;

		private float mTailOffset;
		private Critter mOwner;
		private float mCurrentTailLengthScale = 1f;

		public TailSegment[] mTail = null;

		#endregion

		public LongTail(Critter owner, AnimInitData tailAid, int segments, float tailOffset)
		{
			mTailOffset = tailOffset;
			mOwner = owner;
			Init(tailAid, segments);
		}

		private void Init(AnimInitData tailAid, int segments)
		{
			mTailAnim = Animation.FromInitData(tailAid);
			mTail = new TailSegment[segments];
			for (int i = 0; i < mTail.Length; i++)
			{
				// Link 0 is tethered to the owner, and each later link to the one before it.
				mTail[i] = new TailSegment(mOwner, i == 0 ? null : mTail[i - 1], mTailOffset);
			}
			for (int ti = 0; ti < mTail.Length; ti++)
			{
				// A zero offset puts each link exactly on its parent, so the whole chain starts at
				// the owner's position.
				mTail[ti].Init(Vector3f.Zero);
			}
		}

		public void Update()
		{
			for (int i = 0; i < mTail.Length; i++)
			{
				mTail[i].Update(mCurrentTailLengthScale);
			}
		}

		public void Draw(Vector3f toCamera, ColorF col)
		{
			float toCameraDist = toCamera.Length;
			// Normalising only when the length is positive avoids a divide by zero when the camera
			// sits on the tail.
			if (toCameraDist > 0f)
			{
				toCamera /= toCameraDist;
			}

			// A near-zero length scale hides the tail completely.
			if (mCurrentTailLengthScale > 0.0001f)
			{
				for (int i = 0; i < mTail.Length; i++)
				{
					mTail[i].Draw(mTailAnim, toCamera, toCameraDist, col);
				}
			}
		}
	}
}
