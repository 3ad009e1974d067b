/*
 * A value-type RGBA colour with float channels, nominally 0 to 1, that converts to and from
 * System.Drawing.Color and vector types. Operators work channel by channel, alpha included, and
 * Lerp is built on them. The in-place methods change only the copy they are called on, and
 * GetColor clamps the stored channels before producing bytes.
 */
using System;
using System.Linq;
using Jalromex.Maths;

namespace Jalromex.Core
{
	//wrapper around colors
	public struct ColorF
	{
		public ColorF(float r, float g, float b, float a)
		{
			mA = a;
			mR = r;
			mG = g;
			mB = b;
		}

		/// <summary>
		/// Each byte channel is divided by 255, so 255 maps to 1.0 and 128 to about 0.502.
		/// </summary>
		public ColorF(System.Drawing.Color color)
		{
			mA = color.A / 255.0f;
			mR = color.R / 255.0f;
			mG = color.G / 255.0f;
			mB = color.B / 255.0f;
		}

		public ColorF(Vector3f color)
		{
			mA = 1.0f;
			mR = color.X;
			mG = color.Y;
			mB = color.Z;
		}

		public ColorF(Vector4f color)
		{
			mA = color.W;
			mR = color.X;
			mG = color.Y;
			mB = color.Z;
		}

		public float A { get { return mA; } set { mA = value; } }
		public float R { get { return mR; } set { mR = value; } }
		public float G { get { return mG; } set { mG = value; } }
		public float B { get { return mB; } set { mB = value; } }

		public static ColorF White = new ColorF(1.0f, 1.0f, 1.0f, 1.0f);

		public static ColorF operator *(ColorF color, float value) { return new ColorF(color.R * value, color.G * value, color.B * value, color.A * value); }
		public static ColorF operator *(ColorF lhs, ColorF rhs) { return new ColorF(lhs.R * rhs.R, lhs.G * rhs.G, lhs.B * rhs.B, lhs.A * rhs.A); }
		public static ColorF operator /(ColorF lhs, ColorF rhs) { return new ColorF(lhs.R / rhs.R, lhs.G / rhs.G, lhs.B / rhs.B, lhs.A / rhs.A); }
		public static ColorF operator -(ColorF lhs, ColorF rhs) { return new ColorF(lhs.R - rhs.R, lhs.G - rhs.G, lhs.B - rhs.B, lhs.A - rhs.A); }
		public static ColorF operator +(ColorF lhs, ColorF rhs) { return new ColorF(lhs.R + rhs.R, lhs.G + rhs.G, lhs.B + rhs.B, lhs.A + rhs.A); }

		/// <summary>
		/// Clamps the stored fields in place, then scales by 255 and truncates, so 0.5 becomes 127,
		/// not 128.
		/// </summary>
		public System.Drawing.Color GetColor()
		{
			//clamp
			Utils.Clamp(ref mA, 0.0f, 1.0f);
			Utils.Clamp(ref mR, 0.0f, 1.0f);
			Utils.Clamp(ref mG, 0.0f, 1.0f);
			Utils.Clamp(ref mB, 0.0f, 1.0f);

			return System.Drawing.Color.FromArgb((int)(mA * 255), (int)(mR * 255), (int)(mG * 255), (int)(mB * 255));
		}

		public void MultiplyExceptAlpha(float scalar)
		{
			 mR *= scalar;
			 mG *= scalar;
			 mB *= scalar;
		}

		/// <summary>
		/// Stretches RGB so the smallest channel becomes 0 and the largest 1, because scale works
		/// out to 1/(max - min): (0.2, 0.5, 0.4) gives scale 3.33 and (0, 1, 0.667). Alpha is
		/// untouched.
		/// </summary>
		public void Saturate()
		{
			float minCol = Math.Min(mR, Math.Min(mG, mB));
			float maxCol = Math.Max(mR, Math.Max(mG, mB));
			float colourRange = maxCol - minCol;
			float maxDistToRange = minCol + (1.0f - maxCol);
			float scale = (maxDistToRange + colourRange)/colourRange;
			mR = ((mR - minCol) * scale);
			mG = ((mG - minCol) * scale);
			mB = ((mB - minCol) * scale);
		}

		public ColorF Transparency(float a)
		{
			return new ColorF(mR, mG, mB, a);
		}

		/// <summary>
		/// s = 0 gives a and s = 1 gives b; alpha is blended too, and s outside 0..1 extrapolates.
		/// </summary>
		public static ColorF Lerp(ColorF a, ColorF b, float s)
		{
			return a + ((b - a) * s);
		}

		public static ColorF ColorToColorF(System.Drawing.Color col)
		{
			return new ColorF(col);
		}

		public void Clamp()
		{
			Utils.Clamp(ref mR, 0.0f, 1.0f);
			Utils.Clamp(ref mB, 0.0f, 1.0f);
			Utils.Clamp(ref mG, 0.0f, 1.0f);
			Utils.Clamp(ref mA, 0.0f, 1.0f);
		}

		public float[] ToArrayRGBA()
		{
			float[] array = new float[4];
			array[0] = mR; 
			array[1] = mG;
			array[2] = mB;
			array[3] = mA;
			return array;
		}

		/// <summary>
		/// Shifts RGB by one shared amount so the largest channel lands on 1: (0.2, 0.5, 0.4)
		/// becomes (0.7, 1.0, 0.9).
		/// </summary>
		public void Maximise()
		{
		    float maxCol = Math.Max(mR, Math.Max(mG,mB));
			float overflow = 1.0f - maxCol;
			mR += overflow;
			mG += overflow;
			mB += overflow;
		}

		public bool IsBlack()
		{
			return (mR == 0 && mG == 0 && mB == 0);
		}

		private float mA;
		private float mR;
		private float mG;
		private float mB;
	}
}
