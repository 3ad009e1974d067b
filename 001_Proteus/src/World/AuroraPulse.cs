/*
 * A single bump that travels along the curtain's 0..120 degree span. Set seeds it. Update moves it
 * at mSpeed, ages it and shapes its height across its life, then returns false once it has expired
 * or run past the end, so the caller can reseed it. GetValue samples its current shape at a given
 * position.
 */
using System;
using Jalromex.Maths;
using Jalromex.Core;

namespace Proteus.World
{
	internal class AuroraPulse
	{
		private float mCurrentPos;
		private float mCurrentHeight;
		
		
		/// <summary>
		/// Starting above 1 means the pulse begins expired: the first Update returns false and the
		/// caller calls Set on it.
		/// </summary>
		private float mProgress = 1.1f;
		
		private float mMaxHeight;
		private float mHalfWidth;
		private float mSpeed;
		
		private float		mLifeDuration;
		private float		mLifeLeft;
		
		private static Utils.PulseFn	mHeightOverTimeFn = new Utils.PulseFn (1.5f, 1f);
		private static Utils.PulseFn	mPulseShapeFn = new Utils.PulseFn (1.5f, 2f);

		public void Set (float startPos, float height, float halfWidth, float speed, float lifetime)
		{
			mCurrentPos = startPos;// currently giving the middle, but is assumed to give the left-most point of the pulse (0 height) - not a problem yet.
			mMaxHeight = height;
			mHalfWidth = halfWidth;
			mSpeed = speed;
			
			mLifeDuration = mLifeLeft = lifetime;
			
			mProgress = 0f;
			mCurrentHeight = 0f;
		}

		
		public bool Update (float time)
		{
			if (mProgress < 1f)
			{
				mCurrentPos += mSpeed * time;
				
				mLifeLeft -= time;
				// Progress runs from 0 to 1 over the lifetime. With a life of 4 and 1 left it is
				// 0.75, and the height curve is centred on mid-life.
				mProgress = 1f - mLifeLeft / mLifeDuration;
				mCurrentHeight = mHeightOverTimeFn.Rbf (mProgress - 0.5f, 0.5f, mMaxHeight);

				
				// The pulse stops once its whole half-width has passed 120, the end of the
				// curtain.
				if (mCurrentPos > 120f + mHalfWidth)
				{
					mProgress = 1f;	// Stop
					return false;
				}
				
				return true;
			}

			return false;
		}
		
		public float GetValue(float angleDeg)
		{
			float	dist = angleDeg - mCurrentPos;
				return mPulseShapeFn.Rbf (dist, mHalfWidth, mCurrentHeight);
		}
		
		private static float DiffBetweenAnglesDeg(float angleDeg0, float angleDeg1)
		{
			return Math.Abs(((angleDeg0 + 180f - angleDeg1) % 360f) - 180f);
		}
	}
}
