/*
 * Places equal-radius circles in a width by height area and keeps them in one shared list that
 * every placement test reads. Pack puts one circle at the centre of the area and a second touching
 * it at a random angle. The private helpers look for tangent spots beside live circles, drop any
 * spot that overlaps a stored circle, and hand the result to AddCircle. AddCircle is the only
 * method that appends to the list, and it refuses a circle that overlaps an existing one within
 * CirclePackItem.mTolerance.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;

namespace Tianxia.Model.Builder
{
	public class CirclePacker
	{
		float mWidth;
		float mHeight;
		int mMaxCircles;
		float mCircleRadius;
		WwRandom mRNG;
		List<CirclePackItem> mCircles;

		public List<CirclePackItem> Circles
		{
			get { return mCircles; }
		}

		public CirclePacker(WwRandom rng, int width, int height, int numCircles, float radius)
		{
			mWidth = width;
			mHeight = height;
			mMaxCircles = numCircles;
			mCircleRadius = radius;
			mRNG = rng;

			mCircles = new List<CirclePackItem>();
		}

		public bool Pack()
		{
			// The list is still empty here, so AddCircle cannot reject this first circle and first
			// is never null.
			CirclePackItem first = AddCircle(new Vector2f(mWidth * 0.5f, mHeight * 0.5f), mCircleRadius);
			Vector2f pos;
			// With mustTouchAnother false the angle is drawn from 0 to pi, so the second centre
			// lies two radii away on the positive-Y half of the first circle's rim.
			FindPlaceForNewCircle(out pos, first, mCircleRadius, false);
			AddCircle(pos, mCircleRadius);

			Utils.Assert(mCircles.Count == 2);
			return true;
		}



		private bool HasCircleFreeSpaceOnBorder(CirclePackItem liveCircle, float newCircleRadius)
		{
			// Samples 13 angles, 0 to 6.0 in steps of 0.5 radians, and returns true at the first
			// spot where a circle of the new radius fits against liveCircle.
			for (double angle = 0; angle < Math.PI * 2; angle += 0.5)
			{
				Vector2f pos = GeneratePositionOnCircumference(liveCircle, newCircleRadius, angle);
				if (PlaceIsClear(pos, newCircleRadius))
					return true;
			}

			return false;
		}

		private bool AddCircleNextTo(CirclePackItem liveCircle, float newRadius)
		{
			Vector2f pos;
			bool ok = FindPlaceForNewCircle(out pos, liveCircle, newRadius, true);

			if (!ok)
				return false;

			// The position was found for the full newRadius, but the stored circle is smaller by
			// mTolerance, which leaves a margin when AddCircle tests it against the circles it
			// touches.
			AddCircle(pos, newRadius - CirclePackItem.mTolerance);
			return true;
		}



		private List<CirclePackItem> FindLiveCirclesTouching(CirclePackItem targetCircle)
		{
			List<CirclePackItem> returnCircles = new List<CirclePackItem>();

			for (int i = 0; i < mCircles.Count; i++)
			{
				CirclePackItem circle = mCircles[i];

				// Leaves out the target itself and circles that are no longer live, so the result
				// holds only other live neighbours.
				if (circle == targetCircle || !circle.Live)
					continue;

				if (circle.IntersectsOrTouches(targetCircle.Pos, targetCircle.Radius, -CirclePackItem.mTolerance * 2))
					returnCircles.Add(circle);
			}

			return returnCircles;
		}

		private CirclePackItem FindLiveCircle()
		{
			CirclePackItem liveCircle = null;
			// Starts at width plus height, so a live circle is chosen only if its centre is nearer
			// the area centre than that; null comes back when no circle is live.
			float distFromWorldCentreSq = mWidth + mHeight;
			Vector2f centre = new Vector2f(mWidth * 0.5f, mHeight * 0.5f);

			for (int i = 0; i < mCircles.Count; i++)
			{
				CirclePackItem circle = mCircles[i];
				if (!circle.Live)
					continue;

				float dist = circle.Pos.DistanceTo(centre);

				if (dist < distFromWorldCentreSq)
				{
					liveCircle = circle;
					distFromWorldCentreSq = dist;
				}
			}

			return liveCircle;
		}

		private bool FindPlaceForNewCircle(out Vector2f newPos, CirclePackItem existingCircle, float newCircleRadius, bool mustTouchAnother)
		{
			if (mustTouchAnother)
			{
				// Placement tangent to two circles needs existingCircle to have live touching
				// neighbours; with none it fails and newPos is the zero vector.
				return FindPlaceTouchingTwoCircles_Analytical(existingCircle, newCircleRadius, out newPos);
			}
			else
			{
				double angle = mRNG.NextDouble() * Math.PI;
				newPos = GeneratePositionOnCircumference(existingCircle, newCircleRadius, angle);
				return true;
			}
		}

		private bool FindPlaceTouchingTwoCircles_Analytical(CirclePackItem existingCircle, float newCircleRadius, out Vector2f newPos)
		{
			List<CirclePackItem> others = FindLiveCirclesTouching(existingCircle);

			List<Vector2f> possiblePoses = new List<Vector2f>();
			foreach (CirclePackItem other in others)
			{
				// For each touching neighbour the candidates are centres where a circle of the new
				// radius would touch both circles, and each is kept only if it overlaps nothing
				// stored.
				List<Vector2f> points = existingCircle.FindTouchingCirclePoints(other, newCircleRadius);
				foreach (Vector2f point in points)
				{
					if (PlaceIsClear(point, newCircleRadius))
						possiblePoses.Add(point);
				}
			}

			if (possiblePoses.Count > 0)
			{
				// One clear candidate is chosen at random.
				newPos = mRNG.PickFromList(possiblePoses, false);
				return true;
			}
			else
			{
				newPos = new Vector2f();
				return false;
			}
		}

		private Vector2f GeneratePositionOnCircumference(CirclePackItem existingCircle, float newCircleRadius, double angle)
		{
			Vector2f pos;
			// Example: an existing circle at (50, 50) with radius 10, a new radius of 10 and angle
			// 0 give (70, 50), so the two circles just touch.
			float radiusSum = existingCircle.Radius + newCircleRadius;

			pos = existingCircle.Pos;
			pos.X += radiusSum * (float)Math.Cos(angle);
			pos.Y += radiusSum * (float)Math.Sin(angle);

			return pos;
		}



		private bool PlaceIsClear(Vector2f pos, float radius)
		{
			// Checks every stored circle, live or not, with zero tolerance.
			for (int i = 0; i < mCircles.Count; i++)
			{
				if (mCircles[i].Intersects(pos, radius, 0))
					return false;
			}

			return true;
		}

		private CirclePackItem AddCircle(Vector2f pos, float radius)
		{
			CirclePackItem c = new CirclePackItem(pos, radius);

			// Returns null without adding when the new circle overlaps any stored one, so callers
			// must check the result.
			foreach (CirclePackItem other in mCircles)
			{
				if (other.Intersects(c.Pos, c.Radius, CirclePackItem.mTolerance))
					return null;
			}

			mCircles.Add(c);
			return c;
		}
	}
}
