using System.Collections.Generic;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// Walks from tile centre to tile centre along a tile path in fixed steps. Each centre is
	/// moved by up to 'wander' on both axes (world RNG), so the line does not run dead straight.
	/// </summary>
	public class PathFollower
	{
		List<Vector2f> mPoints = new List<Vector2f>();
		int mNext = 1;
		float mStep;
		Vector2f mPos;

		/// <summary>
		/// In tiles.
		/// </summary>
		public Vector2f Pos
		{
			get { return mPos; }
		}

		public PathFollower(List<MapTile> tiles, GameWorld world, float step, float wander)
		{
			mStep = step;
			foreach (MapTile tile in tiles)
			{
				Vector2f offset = new Vector2f(world.RNG.RandomInRange(-wander, wander), world.RNG.RandomInRange(-wander, wander));
				mPoints.Add(tile.GetCentrePosXY() + offset);
			}
			mPos = mPoints[0];
		}

		/// <summary>
		/// Returns true once the last point is reached.
		/// </summary>
		public bool TakeStep()
		{
			if (mNext >= mPoints.Count)
			{
				return true;
			}

			Vector2f toNext = mPoints[mNext] - mPos;
			float dist = toNext.Length;
			if (dist <= mStep)
			{
				mPos = mPoints[mNext];
				mNext++;
				return mNext >= mPoints.Count;
			}

			mPos += toNext * (mStep / dist);
			return false;
		}
	}
}
