namespace Jalromex.Maths
{
	/// <summary>
	/// Three-component float vector; Z is up.
	/// </summary>
	public struct Vector3f
	{
		public Vector3f(float x, float y, float z)
		{
			mX = x;
			mY = y;
			mZ = z;
		}

		public Vector3f(float x, float y)
			: this(x, y, 0)
		{
		}

		public Vector3f(Vector3f rhs)
			: this(rhs.mX, rhs.mY, rhs.mZ)
		{
		}

		/// <summary>
		/// Builds a unit vector in the XY plane pointing at the given angle, with Z zeroed.
		/// </summary>
		public Vector3f(double directionRadians)
		{
			mX = (float)System.Math.Cos(directionRadians);
			mY = (float)System.Math.Sin(directionRadians);
			mZ = 0;
		}

		public Vector3f(Vector2f xy, float z)
		{
			mX = xy.X;
			mY = xy.Y;
			mZ = z;
		}

		public Vector3f(Vector2f xy)
			: this(xy, 0)
		{
		}

		public Vector3f(Vector2i xy)
			: this(xy.X, xy.Y, 0)
		{
		}

		public float X { get { return mX; } set { mX = value; } }
		public float Y { get { return mY; } set { mY = value; } }
		public float Z { get { return mZ; } set { mZ = value; } }

		public Vector2f XY { get { return new Vector2f(mX, mY); } }
		public Vector2f XZ { get { return new Vector2f(mX, mZ); } }

		public static Vector3f Zero { get { return new Vector3f(0, 0, 0); } }
		public static Vector3f UnitX { get { return new Vector3f(1, 0, 0); } }
		public static Vector3f UnitY { get { return new Vector3f(0, 1, 0); } }
		public static Vector3f UnitZ { get { return new Vector3f(0, 0, 1); } }

		public static Vector3f operator +(Vector3f lhs, Vector3f rhs)
		{
			return new Vector3f(lhs.mX + rhs.mX, lhs.mY + rhs.mY, lhs.mZ + rhs.mZ);
		}

		public static Vector3f operator -(Vector3f lhs, Vector3f rhs)
		{
			return new Vector3f(lhs.mX - rhs.mX, lhs.mY - rhs.mY, lhs.mZ - rhs.mZ);
		}

		public static Vector3f operator -(Vector3f v)
		{
			return new Vector3f(-v.mX, -v.mY, -v.mZ);
		}

		public static Vector3f operator *(Vector3f lhs, float rhs)
		{
			return new Vector3f(lhs.mX * rhs, lhs.mY * rhs, lhs.mZ * rhs);
		}

		public static Vector3f operator *(float lhs, Vector3f rhs)
		{
			return new Vector3f(lhs * rhs.mX, lhs * rhs.mY, lhs * rhs.mZ);
		}

		public static Vector3f operator /(Vector3f lhs, float rhs)
		{
			return new Vector3f(lhs.mX / rhs, lhs.mY / rhs, lhs.mZ / rhs);
		}

		public static explicit operator Vector2f(Vector3f v)
		{
			return new Vector2f(v.mX, v.mY);
		}

		public float LengthSquared { get { return mX * mX + mY * mY + mZ * mZ; } }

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
				mZ *= value;
			}
		}

		/// <summary>
		/// Angle of the XY part in radians; setting gives a unit XY vector at that angle.
		/// </summary>
		public float Direction
		{
			get { return (float)System.Math.Atan2(mY, mX); }
			set
			{
				mX = (float)System.Math.Cos(value);
				mY = (float)System.Math.Sin(value);
				mZ = 0;
			}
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
				mZ /= len;
			}
			return len;
		}

		public float DotProduct(Vector3f rhs)
		{
			return mX * rhs.mX + mY * rhs.mY + mZ * rhs.mZ;
		}

		/// <summary>
		/// Right-handed: UnitX cross UnitY is UnitZ.
		/// </summary>
		public Vector3f CrossProduct(Vector3f rhs)
		{
			return new Vector3f(
				mY * rhs.mZ - mZ * rhs.mY,
				mZ * rhs.mX - mX * rhs.mZ,
				mX * rhs.mY - mY * rhs.mX);
		}

		public bool IsZero()
		{
			return mX == 0 && mY == 0 && mZ == 0;
		}

		public void Add(float x, float y, float z)
		{
			mX += x;
			mY += y;
			mZ += z;
		}

		/// <summary>
		/// Transforms as a point (W = 1), so a translation column applies.
		/// </summary>
		public Vector3f Transform(Matrix xform)
		{
			return new Vector4f(mX, mY, mZ, 1).Transform(xform).XYZ;
		}

		public float GetManhattanDistanceTo(Vector3f other)
		{
			return System.Math.Abs(other.mX - mX) + System.Math.Abs(other.mY - mY) + System.Math.Abs(other.mZ - mZ);
		}

		/// <summary>
		/// True when every component lies within range of zero.
		/// </summary>
		public bool InSquareRange(float range)
		{
			return System.Math.Abs(mX) <= range && System.Math.Abs(mY) <= range && System.Math.Abs(mZ) <= range;
		}

		public static Vector3f Lerp(Vector3f a, Vector3f b, float t)
		{
			return a + (b - a) * t;
		}

		public override string ToString()
		{
			return "(" + mX + ", " + mY + ", " + mZ + ")";
		}

		private float mX;
		private float mY;
		private float mZ;
	}
}
