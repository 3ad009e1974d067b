/*
 * Integer 2D vector with component-wise add and subtract, value equality, explicit conversions to
 * Vector2f and System.Drawing.Point, and an implicit conversion from Point.
 */
using System.Drawing;

namespace Jalromex.Maths
{
	/// <summary>
	/// Two-component integer vector, for grid positions and pixels.
	/// </summary>
	public struct Vector2i
	{
		public Vector2i(int x, int y)
		{
			mX = x;
			mY = y;
		}

		public int X { get { return mX; } set { mX = value; } }
		public int Y { get { return mY; } set { mY = value; } }

		public static Vector2i Zero { get { return new Vector2i(0, 0); } }

		public int LengthSquared { get { return mX * mX + mY * mY; } }
		public float Length { get { return (float)System.Math.Sqrt(LengthSquared); } }

		public static Vector2i operator +(Vector2i lhs, Vector2i rhs)
		{
			return new Vector2i(lhs.mX + rhs.mX, lhs.mY + rhs.mY);
		}

		public static Vector2i operator -(Vector2i lhs, Vector2i rhs)
		{
			return new Vector2i(lhs.mX - rhs.mX, lhs.mY - rhs.mY);
		}

		public static bool operator ==(Vector2i lhs, Vector2i rhs)
		{
			return lhs.mX == rhs.mX && lhs.mY == rhs.mY;
		}

		public static bool operator !=(Vector2i lhs, Vector2i rhs)
		{
			return !(lhs == rhs);
		}

		public override bool Equals(object obj)
		{
			// Only a boxed Vector2i can match, so a boxed Point with the same X and Y is not
			// equal, despite the implicit conversion.
			return obj is Vector2i && this == (Vector2i)obj;
		}

		public override int GetHashCode()
		{
			// Scales X by 65599 before adding Y, so (1, 2) hashes to 65601 and (2, 1) to 131199.
			return mX * 65599 + mY;
		}

		public static explicit operator Vector2f(Vector2i v)
		{
			return new Vector2f(v.mX, v.mY);
		}

		public static explicit operator Point(Vector2i v)
		{
			return new Point(v.mX, v.mY);
		}

		public static implicit operator Vector2i(Point p)
		{
			return new Vector2i(p.X, p.Y);
		}

		public override string ToString()
		{
			return "(" + mX + ", " + mY + ")";
		}

		private int mX;
		private int mY;
	}
}
