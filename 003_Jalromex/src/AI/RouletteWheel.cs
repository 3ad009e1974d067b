using System.Collections.Generic;
using Jalromex.Core;

namespace Jalromex.AI
{
	/// <summary>
	/// Picks a value with chance in proportion to its slice's weight.
	/// </summary>
	public class RouletteWheel<T>
	{
		private WwRandom mRandom;
		private List<T> mValues;
		private List<float> mWeights;

		public RouletteWheel()
			: this(new WwRandom())
		{
		}

		public RouletteWheel(WwRandom rng)
		{
			mRandom = rng;
			Init();
		}

		public RouletteWheel(WwRandom rng, Dictionary<T, float> slices)
			: this(rng)
		{
			foreach (KeyValuePair<T, float> slice in slices)
				AddSlice(slice.Key, slice.Value);
		}

		/// <summary>
		/// Empties the wheel.
		/// </summary>
		public void Init()
		{
			mValues = new List<T>();
			mWeights = new List<float>();
		}

		/// <summary>
		/// Adding a value already on the wheel adds to its weight.
		/// </summary>
		public void AddSlice(T value, float weight)
		{
			int i = mValues.IndexOf(value);
			if (i >= 0)
			{
				mWeights[i] += weight;
			}
			else
			{
				mValues.Add(value);
				mWeights.Add(weight);
			}
		}

		public void RemoveSlice(T value)
		{
			int i = mValues.IndexOf(value);
			if (i >= 0)
			{
				mValues.RemoveAt(i);
				mWeights.RemoveAt(i);
			}
		}

		public void ScaleSlice(T value, float scale)
		{
			int i = mValues.IndexOf(value);
			if (i >= 0)
				mWeights[i] *= scale;
		}

		public int NumSlices()
		{
			return mValues.Count;
		}

		/// <summary>
		/// Default when the wheel is empty.
		/// </summary>
		public T Spin()
		{
			float total = 0;
			foreach (float w in mWeights)
				total += w;

			float spin = mRandom.RandomFloat() * total;
			for (int i = 0; i < mValues.Count; i++)
			{
				if (spin < mWeights[i] || i == mValues.Count - 1)
					return mValues[i];
				spin -= mWeights[i];
			}
			return default(T);
		}
	}
}
