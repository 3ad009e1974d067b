namespace Jalromex.Maths
{
	/// <summary>
	/// 4x4 transform indexed [row, column]; a new matrix is the identity. Vectors are columns
	/// multiplied on the right, so in a * b, b is applied first.
	/// </summary>
	public class Matrix
	{
		private float[,] mM = new float[4, 4];

		public Matrix()
		{
			for (int i = 0; i < 4; i++)
				mM[i, i] = 1;
		}

		public float this[int row, int col]
		{
			get { return mM[row, col]; }
			set { mM[row, col] = value; }
		}

		public static Matrix operator *(Matrix lhs, Matrix rhs)
		{
			Matrix result = new Matrix();
			for (int r = 0; r < 4; r++)
			{
				for (int c = 0; c < 4; c++)
				{
					float sum = 0;
					for (int k = 0; k < 4; k++)
						sum += lhs.mM[r, k] * rhs.mM[k, c];
					result.mM[r, c] = sum;
				}
			}
			return result;
		}

		/// <summary>
		/// Rotation by the right-hand rule about the axis through the origin.
		/// </summary>
		public static Matrix MakeRotation(Vector3f axis, float radians)
		{
			axis.Normalize();
			float c = (float)System.Math.Cos(radians);
			float s = (float)System.Math.Sin(radians);
			float t = 1 - c;
			float x = axis.X, y = axis.Y, z = axis.Z;

			Matrix m = new Matrix();
			m[0, 0] = t * x * x + c;		m[0, 1] = t * x * y - s * z;	m[0, 2] = t * x * z + s * y;
			m[1, 0] = t * x * y + s * z;	m[1, 1] = t * y * y + c;		m[1, 2] = t * y * z - s * x;
			m[2, 0] = t * x * z - s * y;	m[2, 1] = t * y * z + s * x;	m[2, 2] = t * z * z + c;
			return m;
		}

		/// <summary>
		/// Follows this transform with a rotation about the axis.
		/// </summary>
		public void Rotate(Vector3f axis, float radians)
		{
			mM = (MakeRotation(axis, radians) * this).mM;
		}
	}
}
