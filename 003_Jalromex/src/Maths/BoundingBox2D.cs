namespace Jalromex.Maths
{
	/// <summary>
	/// Axis-aligned box from (minX, minY) to (maxX, maxY).
	/// </summary>
	public class BoundingBox2D
	{
		private Vector2f mMin;
		private Vector2f mMax;

		public BoundingBox2D(float minX, float minY, float maxX, float maxY)
		{
			mMin = new Vector2f(minX, minY);
			mMax = new Vector2f(maxX, maxY);
		}

		/// <summary>
		/// Corners 0 to 3 walk round the box anticlockwise from the minimum corner.
		/// </summary>
		public Vector2f GetVertex(int i)
		{
			return new Vector2f((i == 1 || i == 2) ? mMax.X : mMin.X, (i >= 2) ? mMax.Y : mMin.Y);
		}
	}
}
