using System;

namespace MonoSource
{
	/// <summary>
	/// The framework's random generator (Knuth's subtractive method, seeded as System.Random(int)
	/// seeds it) written out here, so that a seed gives the same numbers on every runtime.
	/// The first LogLength samples are kept in log for checking one machine against another.
	/// </summary>
	public class MonoRandom
	{
		private const int MBIG = int.MaxValue;
		private const int MSEED = 161803398;
		private const int LogLength = 256;

		private int inext;
		private int inextp;
		private int[] SeedArray = new int[56];
		private int mSamples;

		public int originalSeed;
		public string[] log = new string[LogLength];

		public MonoRandom()
			: this(Environment.TickCount)
		{
		}

		public MonoRandom(int seed)
		{
			originalSeed = seed;
			int subtraction = (seed == int.MinValue) ? int.MaxValue : Math.Abs(seed);
			int mj = MSEED - subtraction;
			SeedArray[55] = mj;
			int mk = 1;
			for (int i = 1; i < 55; i++)
			{
				int ii = (21 * i) % 55;
				SeedArray[ii] = mk;
				mk = mj - mk;
				if (mk < 0)
					mk += MBIG;
				mj = SeedArray[ii];
			}
			for (int k = 1; k < 5; k++)
			{
				for (int i = 1; i < 56; i++)
				{
					SeedArray[i] -= SeedArray[1 + (i + 30) % 55];
					if (SeedArray[i] < 0)
						SeedArray[i] += MBIG;
				}
			}
			inext = 0;
			inextp = 21;
		}

		private int InternalSample()
		{
			if (++inext >= 56)
				inext = 1;
			if (++inextp >= 56)
				inextp = 1;
			int retVal = SeedArray[inext] - SeedArray[inextp];
			if (retVal == MBIG)
				retVal--;
			if (retVal < 0)
				retVal += MBIG;
			SeedArray[inext] = retVal;

			if (mSamples < LogLength)
				log[mSamples] = mSamples + ": " + retVal;
			mSamples++;
			return retVal;
		}

		private double Sample()
		{
			return InternalSample() * (1.0 / MBIG);
		}

		public int Next()
		{
			return InternalSample();
		}

		/// <summary>
		/// 0 &lt;= result &lt; maxValue.
		/// </summary>
		public int Next(int maxValue)
		{
			return (int)(Sample() * maxValue);
		}

		/// <summary>
		/// minValue &lt;= result &lt; maxValue.
		/// </summary>
		public int Next(int minValue, int maxValue)
		{
			long range = (long)maxValue - minValue;
			return (int)((long)(Sample() * range) + minValue);
		}

		public double NextDouble()
		{
			return Sample();
		}
	}
}
