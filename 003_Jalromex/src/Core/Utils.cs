using System;
using System.Collections.Generic;

namespace Jalromex.Core
{
	/// <summary>
	/// Small maths and debugging helpers shared across the engine and the game.
	/// </summary>
	public static class Utils
	{
		public const float Pi = (float)Math.PI;
		public const float Pif = Pi;
		public const float CPiF = Pi;
		public const float TWOPI = (float)(Math.PI * 2);
		public const float CDeg2Rad = (float)(Math.PI / 180);

		/// <summary>
		/// A bump of height peak at dx = 0 falling smoothly to zero at dx = ±halfWidth, built from
		/// a Gaussian whose value at the edges is taken off and the rest rescaled.
		/// </summary>
		public class PulseFn
		{
			private float mSharpness;
			private float mPower;
			private float mEdge;

			/// <param name="sharpness">how many standard deviations fit in a half width</param>
			/// <param name="power">exponent applied to the shaped bump</param>
			public PulseFn(float sharpness, float power)
			{
				mSharpness = sharpness;
				mPower = power;
				mEdge = (float)Math.Exp(-0.5 * sharpness * sharpness);
			}

			public float Rbf(float dx, float halfWidth, float peak)
			{
				float u = dx / halfWidth;
				if (u <= -1 || u >= 1)
					return 0;
				float g = (float)Math.Exp(-0.5 * (u * mSharpness) * (u * mSharpness));
				float shape = (g - mEdge) / (1 - mEdge);
				return peak * (float)Math.Pow(shape, mPower);
			}
		}

		public static float Lerp(float a, float b, float t)
		{
			return a + (b - a) * t;
		}

		/// <summary>
		/// Maps x from the range x0..x1 onto y0..y1; with clamp the result stays between y0 and y1.
		/// </summary>
		public static float Lerp(float x, float x0, float x1, float y0, float y1, bool clamp = true)
		{
			float t = (x - x0) / (x1 - x0);
			if (clamp)
				t = Clamp(t, 0f, 1f);
			return y0 + (y1 - y0) * t;
		}

		public static ColorF Lerp(float x, float x0, float x1, ColorF y0, ColorF y1, bool clamp = true)
		{
			return ColorF.Lerp(y0, y1, Lerp(x, x0, x1, 0f, 1f, clamp));
		}

		/// <summary>
		/// Below min gives min, otherwise above max gives max.
		/// </summary>
		public static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
		{
			if (value.CompareTo(min) < 0)
				return min;
			if (value.CompareTo(max) > 0)
				return max;
			return value;
		}

		public static void Clamp<T>(ref T value, T min, T max) where T : IComparable<T>
		{
			value = Clamp(value, min, max);
		}

		/// <summary>
		/// Moves value towards target by at most rate per second, without overshooting.
		/// </summary>
		public static void StepTowards(ref float value, float target, float rate, float time)
		{
			StepTowards(ref value, target, rate, rate, time);
		}

		/// <summary>
		/// As StepTowards, rising at rateUp and falling at rateDown per second.
		/// </summary>
		public static void StepTowards(ref float value, float target, float rateUp, float rateDown, float time)
		{
			if (value < target)
				value = Math.Min(value + rateUp * time, target);
			else
				value = Math.Max(value - rateDown * time, target);
		}

		/// <summary>
		/// Exponential decay: value shrinks by the fraction rate per second.
		/// </summary>
		public static void DecayToZero(ref float value, float time, float rate)
		{
			value *= (float)Math.Exp(-rate * time);
		}

		/// <summary>
		/// S-shaped ease from 0 at t = 0 to 1 at t = 1 (smoothstep); t is clamped to 0..1.
		/// </summary>
		public static float Sigmoid(float t)
		{
			t = Clamp(t, 0f, 1f);
			return t * t * (3 - 2 * t);
		}

		/// <summary>
		/// Rises steeply from 0 and flattens towards 1: 1 - (1 - t)².
		/// </summary>
		public static float HighCurve(float t)
		{
			float inv = 1 - t;
			return 1 - inv * inv;
		}

		public static float DegToRad(float degrees)
		{
			return degrees * CDeg2Rad;
		}

		public static float RadToDeg(float radians)
		{
			return radians / CDeg2Rad;
		}

		public static void Assert(bool condition)
		{
			System.Diagnostics.Debug.Assert(condition);
		}

		/// <summary>
		/// The smallest power of two that is at least n.
		/// </summary>
		public static uint NextLargestPowerOfTwo(uint n)
		{
			uint p = 1;
			while (p < n)
				p <<= 1;
			return p;
		}

		public static int NextLargestPowerOfTwo(int n)
		{
			return (int)NextLargestPowerOfTwo((uint)n);
		}

		public static IEnumerable<T> GetEnumValues<T>()
		{
			return (T[])Enum.GetValues(typeof(T));
		}

		public static void ShowException(string title, Exception ex)
		{
			System.Windows.Forms.MessageBox.Show(ex.GetType().ToString() + "\n---\n" + ex.Message + "\n---\n" + ex.StackTrace, title);
		}
	}
}
