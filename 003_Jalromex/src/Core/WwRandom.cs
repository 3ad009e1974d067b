using System.Collections.Generic;
using Jalromex.Maths;
using MonoSource;

namespace Jalromex.Core
{
	/// <summary>
	/// The engine's random number generator, with helpers for the game's common draws.
	/// </summary>
	public class WwRandom : MonoRandom
	{
		public WwRandom()
		{
		}

		public WwRandom(int seed)
			: base(seed)
		{
		}

		/// <summary>
		/// 0 &lt;= result &lt; 1.
		/// </summary>
		public float RandomFloat()
		{
			return (float)NextDouble();
		}

		public float RandomInRange(float min, float max)
		{
			return min + (max - min) * RandomFloat();
		}

		public bool RandomBool()
		{
			return Next(2) == 0;
		}

		public bool RandomBool(float pTrue)
		{
			return RandomFloat() < pTrue;
		}

		public float RandomSign()
		{
			return RandomBool() ? 1f : -1f;
		}

		public Vector2f RandomVec2fDir()
		{
			return new Vector2f(RandomInRange(0, Utils.TWOPI));
		}

		/// <summary>
		/// A unit vector evenly spread over the sphere.
		/// </summary>
		public Vector3f RandomVec3fDir()
		{
			float z = RandomInRange(-1, 1);
			Vector2f xy = RandomVec2fDir() * (float)System.Math.Sqrt(1 - z * z);
			return new Vector3f(xy, z);
		}

		/// <summary>
		/// Each component between -range and range.
		/// </summary>
		public Vector2f RandomVector2(float range)
		{
			return new Vector2f(RandomInRange(-range, range), RandomInRange(-range, range));
		}

		public Vector3f RandomVector3(float range)
		{
			return new Vector3f(RandomVector2(range), RandomInRange(-range, range));
		}

		public ColorF RandomColorF()
		{
			return new ColorF(RandomFloat(), RandomFloat(), RandomFloat(), 1f);
		}

		/// <summary>
		/// An evenly chosen item, taken out of the list when remove is set; default on an empty
		/// list.
		/// </summary>
		public T PickFromList<T>(List<T> list, bool remove = false)
		{
			if (list.Count == 0)
				return default(T);
			int index = Next(list.Count);
			T item = list[index];
			if (remove)
				list.RemoveAt(index);
			return item;
		}

		/// <summary>
		/// An item chosen with chance in proportion to its weight, taken out of the list when
		/// remove is set; default when no item has any weight.
		/// </summary>
		public T RoulettePickFromList<T>(List<T> list, bool remove) where T : IWeightedItem
		{
			float total = 0;
			foreach (T item in list)
				total += item.GetWeight();
			if (total <= 0)
				return default(T);

			float spin = RandomFloat() * total;
			for (int i = 0; i < list.Count; i++)
			{
				float weight = list[i].GetWeight();
				if (weight > 0 && (spin < weight || i == list.Count - 1))
				{
					T item = list[i];
					if (remove)
						list.RemoveAt(i);
					return item;
				}
				spin -= weight;
			}
			return default(T);
		}
	}
}
