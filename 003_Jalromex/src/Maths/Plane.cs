namespace Jalromex.Maths
{
	/// <summary>
	/// The plane ax + by + cz + d = 0.
	/// </summary>
	public class Plane
	{
		public float a;
		public float b;
		public float c;
		public float d;

		/// <summary>
		/// Positive on the side the normal (a, b, c) points to; scaled by its length.
		/// </summary>
		public float Side(Vector3f v)
		{
			return a * v.X + b * v.Y + c * v.Z + d;
		}

		public float GetX(float y, float z)
		{
			return -(b * y + c * z + d) / a;
		}

		public float GetY(float x, float z)
		{
			return -(a * x + c * z + d) / b;
		}
	}
}
