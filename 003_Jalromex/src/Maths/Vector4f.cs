/*
 * A mutable four-component float vector with arithmetic, length and normalising, a heading helper
 * that uses only X and Y, and a matrix transform. Components are reached by name or by index 0 to
 * 3. The direction-angle and Vector3f conversions set W to 0, and the shared constant vectors are
 * handed out by value through static getters.
 */
namespace Jalromex.Maths
{
	public struct Vector4f
	{
		public Vector4f(float x, float y, float z, float w)
		{
			mX = x;
			mY = y;
			mZ = z;
			mW = w;
		}

		/// <summary>
		/// Unit vector in the XY plane: 0 radians gives (1, 0, 0, 0), and pi/2 gives roughly (0, 1,
		/// 0, 0).
		/// </summary>
		public Vector4f(double directionRadians)
		{
			mX = (float)System.Math.Cos(directionRadians);
			mY = (float)System.Math.Sin(directionRadians);
			mZ = 0;
			mW = 0;
		}

		public Vector4f(Vector4f rhs)
		{
			mX = rhs.mX;
			mY = rhs.mY;
			mZ = rhs.mZ;
			mW = rhs.mW;
		}

		public Vector4f(Vector3f rhs)
		{
			mX = rhs.X;
			mY = rhs.Y;
			mZ = rhs.Z;
			mW = 0;
		}

		public float X { get { return mX; } set { mX = value; } }
		public float Y { get { return mY; } set { mY = value; } }
		public float Z { get { return mZ; } set { mZ = value; } }
		public float W { get { return mW; } set { mW = value; } }

		public Vector3f XYZ { get { return new Vector3f(X, Y, Z); } }

		/// <summary>
		/// Indices 0 to 3 map to X, Y, Z and W; anything else throws IndexOutOfRangeException.
		/// </summary>
		public float this[int i]
		{
			get
			{
				switch (i)
				{
					case 0:
						return mX;
					case 1:
						return mY;
					case 2:
						return mZ;
					case 3:
						return mW;
					default:
						throw new System.IndexOutOfRangeException("Trying to access out of range in Vector class");
				}
			}
			set
			{
				switch (i)
				{
					case 0:
						mX = value;
						break;
					case 1:
						mY = value;
						break;
					case 2:
						mZ = value;
						break;
					case 3:
						mW = value;
						break;
					default:
						throw new System.IndexOutOfRangeException("Trying to access out of range in Vector class");
				}
			}
		}

		#region Pre-defined values
		/// <summary>
		/// Up and UnitY hold the same value, as do Right and UnitX, Forward and UnitZ, and
		/// HyperForward and UnitW.
		/// </summary>
		public static Vector4f Zero { get { return mZero; } }
		public static Vector4f Up { get { return mUp; } }
		public static Vector4f Down { get { return mDown; } }
		public static Vector4f Left { get { return mLeft; } }
		public static Vector4f Right { get { return mRight; } }
		public static Vector4f Forward { get { return mForward; } }
		public static Vector4f Backward { get { return mBackward; } }
		public static Vector4f HyperForward { get { return mHyperForward; } }
		public static Vector4f HyperBackward { get { return mHyperBackward; } }
		public static Vector4f UnitX { get { return mUnitX; } }
		public static Vector4f UnitY { get { return mUnitY; } }
		public static Vector4f UnitZ { get { return mUnitZ; } }
		public static Vector4f UnitW { get { return mUnitW; } }
		#endregion

		#region Operators

		public static Vector4f operator +(Vector4f lhs, Vector4f rhs)
		{
			return new Vector4f(lhs.X + rhs.X, lhs.Y + rhs.Y, lhs.Z + rhs.Z, lhs.W + rhs.W);
		}

		public static Vector4f operator -(Vector4f lhs, Vector4f rhs)
		{
			return new Vector4f(lhs.X - rhs.X, lhs.Y - rhs.Y, lhs.Z - rhs.Z, lhs.W - rhs.W);
		}

		public static Vector4f operator *(Vector4f lhs, float rhs)
		{
			return new Vector4f(lhs.X * rhs, lhs.Y * rhs, lhs.Z * rhs, lhs.W * rhs);
		}

		/// <summary>
		/// Float division, so a zero divisor yields infinities or NaN rather than an exception.
		/// </summary>
		public static Vector4f operator /(Vector4f lhs, float rhs)
		{
			return new Vector4f(lhs.X / rhs, lhs.Y / rhs, lhs.Z / rhs, lhs.W / rhs);
		}

		public static Vector4f operator *(float lhs, Vector4f rhs)
		{
			return new Vector4f(lhs * rhs.X, lhs * rhs.Y, lhs * rhs.Z, lhs * rhs.W);
		}
		#endregion

		public float Length
		{
			get
			{
				return (float)System.Math.Sqrt(LengthSquared);
			}
		}

		/// <summary>
		/// Skips the square root, so it is cheaper for comparing lengths: (1, 2, 2, 0) gives 9
		/// where Length gives 3.
		/// </summary>
		public float LengthSquared
		{
			get
			{
				return X * X + Y * Y + Z * Z + W * W;
			}
		}

		/// <summary>
		/// Throws MathsException on a zero-length vector instead of dividing by zero; otherwise all
		/// four components are divided, so (0, 3, 4, 0) becomes (0, 0.6, 0.8, 0).
		/// </summary>
		public void Normalize()
		{
			float len = Length;
			if (Length == 0)
			{
				throw new MathsException("Trying to normalise a zero-length Vector4f");
			}
			X /= len;
			Y /= len;
			Z /= len;
			W /= len;
		}

		public float DotProduct(Vector4f rhs)
		{
			return this.X * rhs.X + this.Y * rhs.Y + this.Z * rhs.Z + this.W * rhs.W;
		}

		public void SetZero()
		{
			X = 0;
			Y = 0;
			Z = 0;
			W = 0;
		}

		/// <summary>
		/// The getter works on a normalised copy, so it throws for a zero vector and ignores Z and
		/// W in the angle; the setter overwrites all four components with a unit heading.
		/// </summary>
		public float Direction
		{
			get
			{
				Vector4f v = new Vector4f(this);
				v.Normalize();
				return (float)System.Math.Atan2(v.Y, v.X);
			}
			set
			{
				mX = (float)System.Math.Cos(value);
				mY = (float)System.Math.Sin(value);
				mZ = 0;
				mW = 0;
			}
		}

		// Explicit converters
		public static explicit operator Vector2f(Vector4f vec3)
		{
			// Z and W are dropped.
			return new Vector2f(vec3.X, vec3.Y);
		}

		public static explicit operator Vector4f(Vector2f vec2)
		{
			return new Vector4f(vec2.X, vec2.Y, 0, 0);
		}

		/// <summary>
		/// W is 0, as in the Vector3f constructor.
		/// </summary>
		public static explicit operator Vector4f(Vector3f vec3)
		{
			return new Vector4f(vec3.X, vec3.Y, vec3.Z, 0);
		}

		/// <summary>
		/// Reads xform[row, column] as multiplying a column vector, so each result component is one
		/// matrix row dotted with (X, Y, Z, W); for UnitX the result is the matrix's column 0.
		/// </summary>
		internal Vector4f Transform(Matrix xform)
		{
			return new Vector4f(
				(xform[0, 0] * X) + (xform[0, 1] * Y) + (xform[0, 2] * Z) + (xform[0, 3] * W),
				(xform[1, 0] * X) + (xform[1, 1] * Y) + (xform[1, 2] * Z) + (xform[1, 3] * W),
				(xform[2, 0] * X) + (xform[2, 1] * Y) + (xform[2, 2] * Z) + (xform[2, 3] * W),
				(xform[3, 0] * X) + (xform[3, 1] * Y) + (xform[3, 2] * Z) + (xform[3, 3] * W));
		}

		internal static void UnitTests()
		{
			Vector4f vec = UnitX.Transform(Matrix.MakeRotation(Vector3f.UnitY, (float)System.Math.PI * 0.5f));
		}

		/// <summary>
		/// Every component must differ by strictly less than tolerance: with tolerance 0.01, a
		/// difference of exactly 0.01 fails.
		/// </summary>
		private bool Equals(Vector4f rhs, float tolerance)
		{
			return System.Math.Abs(X - rhs.X) < tolerance
				&& System.Math.Abs(Y - rhs.Y) < tolerance
				&& System.Math.Abs(Z - rhs.Z) < tolerance
				&& System.Math.Abs(W - rhs.W) < tolerance;
		}

		private static Vector4f mZero = new Vector4f(0, 0, 0, 0);
		private static Vector4f mUp = new Vector4f(0, 1, 0, 0);
		private static Vector4f mDown = new Vector4f(0, -1, 0, 0);
		private static Vector4f mLeft = new Vector4f(-1, 0, 0, 0);
		private static Vector4f mRight = new Vector4f(1, 0, 0, 0);
		private static Vector4f mForward = new Vector4f(0, 0, 1, 0);
		private static Vector4f mBackward = new Vector4f(0, 0, -1, 0);
		private static Vector4f mHyperForward = new Vector4f(0, 0, 0, 1);
		private static Vector4f mHyperBackward = new Vector4f(0, 0, 0, -1);
		private static Vector4f mUnitX = new Vector4f(1, 0, 0, 0);
		private static Vector4f mUnitY = new Vector4f(0, 1, 0, 0);
		private static Vector4f mUnitZ = new Vector4f(0, 0, 1, 0);
		private static Vector4f mUnitW = new Vector4f(0, 0, 0, 1);
		private float mX;
		private float mY;
		private float mZ;
		private float mW;
	}
}
