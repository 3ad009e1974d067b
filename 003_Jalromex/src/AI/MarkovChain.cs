using System.Collections.Generic;
using Jalromex.Core;

namespace Jalromex.AI
{
	/// <summary>
	/// Learns which item follows each run of 'order' items, and generates new sequences from that.
	/// </summary>
	public class MarkovChain<T>
	{
		private int mOrder;
		private WwRandom mRandom = new WwRandom();
		private Dictionary<string, List<T>> mFollowers = new Dictionary<string, List<T>>();
		private List<T[]> mPrefixes = new List<T[]>();

		public MarkovChain(int order)
		{
			mOrder = order;
		}

		private static string Key(IList<T> items, int start, int count)
		{
			string key = "";
			for (int i = start; i < start + count; i++)
				key += items[i] + "\u0001";
			return key;
		}

		public void Train(T[] sequence)
		{
			for (int i = 0; i + mOrder < sequence.Length; i++)
			{
				string key = Key(sequence, i, mOrder);
				List<T> followers;
				if (!mFollowers.TryGetValue(key, out followers))
				{
					followers = new List<T>();
					mFollowers[key] = followers;
					T[] prefix = new T[mOrder];
					System.Array.Copy(sequence, i, prefix, 0, mOrder);
					mPrefixes.Add(prefix);
				}
				followers.Add(sequence[i + mOrder]);
			}
		}

		/// <summary>
		/// Starts from a random learnt run and adds followers until length items are out or the
		/// chain reaches a run it never saw followed.
		/// </summary>
		public IEnumerable<T> Generate(int length)
		{
			List<T> result = new List<T>(mRandom.PickFromList(mPrefixes) ?? new T[0]);
			while (result.Count < length && result.Count >= mOrder)
			{
				List<T> followers;
				if (!mFollowers.TryGetValue(Key(result, result.Count - mOrder, mOrder), out followers))
					break;
				result.Add(mRandom.PickFromList(followers));
			}
			return result;
		}
	}
}
