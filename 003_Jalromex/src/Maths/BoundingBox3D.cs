namespace Jalromex.Maths
{
	/// <summary>
	/// Axis-aligned box from (minX, minY, minZ) to (maxX, maxY, maxZ).
	/// </summary>
	public class BoundingBox3D
	{
		private BoundingBox2D mXY;
		private float mMinZ;
		private float mMaxZ;

		public BoundingBox3D(float minX, float minY, float minZ, float maxX, float maxY, float maxZ)
		{
			mXY = new BoundingBox2D(minX, minY, maxX, maxY);
			mMinZ = minZ;
			mMaxZ = maxZ;
		}

		/// <summary>
		/// Corners 0 to 3 walk round the bottom face as BoundingBox2D does; 4 to 7 are the same
		/// corners on the top face.
		/// </summary>
		public Vector3f GetVertex(int i)
		{
			return new Vector3f(mXY.GetVertex(i % 4), i < 4 ? mMinZ : mMaxZ);
		}
	}
}
