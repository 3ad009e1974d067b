using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// What a map tile holds before the scene objects exist: a database name, where on the tile
	/// it stands (0..1 on each axis) and which way it faces (degrees).
	/// </summary>
	public class ObjData
	{
		public enum Class { Major, Minor }
		public enum Pos { Centre, Random }
		public enum Angle { Random, Zero }

		public Class mClass;
		public string mName;
		public Vector2f mLocalPos;
		public float mAngle;
		public float mAltitude;
		public int mOwningTownId = -1;
		public int mVariant;

		public ObjData(Class objclass, string name, Vector2f localPos, float angle)
		{
			mClass = objclass;
			mName = name;
			mLocalPos = localPos;
			mAngle = angle;
		}

		/// <summary>
		/// Random positions and angles come from the world RNG, so they follow the seed.
		/// </summary>
		public ObjData(Class objclass, string name, Pos pos, Angle angle)
			: this(objclass, name, new Vector2f(0.5f, 0.5f), 0f)
		{
			WwRandom rng = GameWorld.Instance.RNG;
			if (pos == Pos.Random)
			{
				mLocalPos = new Vector2f(rng.RandomInRange(0.25f, 0.75f), rng.RandomInRange(0.25f, 0.75f));
			}
			if (angle == Angle.Random)
			{
				mAngle = rng.RandomInRange(0f, 360f);
			}
		}
	}

	public class SignpostObjData : ObjData
	{
		public SignpostLoc mSignData;

		public SignpostObjData(Class objclass, string name, Vector2f localPos, float angle)
			: base(objclass, name, localPos, angle)
		{
		}
	}
}
