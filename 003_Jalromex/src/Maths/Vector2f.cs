namespace Jalromex.Maths
{
	/// <summary>
	/// Two-component float vector.
	/// </summary>
	public struct Vector2f
	{
		public Vector2f(float x, float y)
		{
			mX = x;
			mY = y;
		}

		/// <summary>
		/// Builds a unit vector pointing at the given angle.
		/// </summary>
		public Vector2f(double directionRadians)
		{
			mX = (float)System.Math.Cos(directionRadians);
			mY = (float)System.Math.Sin(directionRadians);
		}

		public float X { get { return mX; } set { mX = value; } }
		public float Y { get { return mY; } set { mY = value; } }

		public Vector3f XYZ { get { return new Vector3f(mX, mY, 0); } }

		public static Vector2f Zero { get { return new Vector2f(0, 0); } }
		public static Vector2f Unit { get { return new Vector2f(1, 1); } }

		public static Vector2f operator +(Vector2f lhs, Vector2f rhs)
		{
			return new Vector2f(lhs.mX + rhs.mX, lhs.mY + rhs.mY);
		}

		public static Vector2f operator -(Vector2f lhs, Vector2f rhs)
		{
			return new Vector2f(lhs.mX - rhs.mX, lhs.mY - rhs.mY);
		}

		public static Vector2f operator -(Vector2f v)
		{
			return new Vector2f(-v.mX, -v.mY);
		}

		public static Vector2f operator *(Vector2f lhs, float rhs)
		{
			return new Vector2f(lhs.mX * rhs, lhs.mY * rhs);
		}

		public static Vector2f operator *(float lhs, Vector2f rhs)
		{
			return new Vector2f(lhs * rhs.mX, lhs * rhs.mY);
		}

		public static Vector2f operator /(Vector2f lhs, float rhs)
		{
			return new Vector2f(lhs.mX / rhs, lhs.mY / rhs);
		}

		/// <summary>
		/// Truncates each component towards zero.
		/// </summary>
		public static explicit operator Vector2i(Vector2f v)
		{
			return new Vector2i((int)v.mX, (int)v.mY);
		}

		public float LengthSquared { get { return mX * mX + mY * mY; } }

		/// <summary>
		/// Setting keeps the direction and rescales; a zero vector stays zero.
		/// </summary>
		public float Length
		{
			get { return (float)System.Math.Sqrt(LengthSquared); }
			set
			{
				Normalize();
				mX *= value;
				mY *= value;
			}
		}

		/// <summary>
		/// Angle in radians from the X axis.
		/// </summary>
		public float Direction
		{
			get { return (float)System.Math.Atan2(mY, mX); }
		}

		/// <summary>
		/// Scales to unit length and returns the length it had. A zero vector is left as it is.
		/// </summary>
		public float Normalize()
		{
			float len = Length;
			if (len > 0)
			{
				mX /= len;
				mY /= len;
			}
			return len;
		}

		public Vector2f NormalizedVersion()
		{
			Vector2f v = this;
			v.Normalize();
			return v;
		}

		public float DotProduct(Vector2f rhs)
		{
			return mX * rhs.mX + mY * rhs.mY;
		}

		public bool IsZero()
		{
			return mX == 0 && mY == 0;
		}

		public float DistanceTo(Vector2f other)
		{
			return (other - this).Length;
		}

		/// <summary>
		/// The nearest of the eight grid steps to this direction, each component -1, 0 or 1.
		/// </summary>
		public Vector2i GetEightWayGridDir()
		{
			double octant = System.Math.Round(System.Math.Atan2(mY, mX) / (System.Math.PI * 0.25));
			double angle = octant * System.Math.PI * 0.25;
			return new Vector2i((int)System.Math.Round(System.Math.Cos(angle)), (int)System.Math.Round(System.Math.Sin(angle)));
		}

		/// <summary>
		/// Turns in place by the cross product with +Z: (x, y) becomes (y, -x).
		/// </summary>
		public void CrossWithZ()
		{
			float x = mX;
			mX = mY;
			mY = -x;
		}

		/// <summary>
		/// True when both components lie within range of zero.
		/// </summary>
		public bool InSquareRange(float range)
		{
			return System.Math.Abs(mX) <= range && System.Math.Abs(mY) <= range;
		}

		public static Vector2f Lerp(Vector2f a, Vector2f b, float t)
		{
			return a + (b - a) * t;
		}

		public static void UnitTests()
		{
			Vector2f v = new Vector2f(3, 4);
			Jalromex.Core.Utils.Assert(v.Normalize() == 5);
			Jalromex.Core.Utils.Assert(new Vector2f(1, 0.1f).GetEightWayGridDir() == new Vector2i(1, 0));
		}

		public override string ToString()
		{
			return "(" + mX + ", " + mY + ")";
		}

		private float mX;
		private float mY;
	}
}
