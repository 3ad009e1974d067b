/*
 * Holds a list of Spirit world objects and passes each frame's Update and Render calls on to every
 * one of them, in list order.
 */
using Jalromex.Maths;
using Jalromex.Core;
using System.Collections.Generic;
using Jalromex.AI;
using Jalromex.Animationery;

namespace Proteus.World
{
	public class DepartingSpirits
	{
		/// <summary>
		/// Spirit adds nothing to WorldObject: it hands its animation data, position and world
		/// straight to the base constructor.
		/// </summary>
		public class Spirit : WorldObject
		{
			public Spirit(AnimInitData aid, Vector3f pos, GameWorld world) : base(aid, pos, world)
			{
			}
		}
		GameWorld mWorld;
		private List<Spirit> mSpirits;

		public DepartingSpirits(GameWorld world)
		{
			mWorld = world;
			mSpirits = new List<Spirit>();
		}

		public void Render()
		{
			foreach (Spirit spirit in mSpirits)
			{
				spirit.Draw();
			}
		}

		public void Update(float timeDelta)
		{
			foreach (Spirit spirit in mSpirits)
			{
				spirit.Update(timeDelta);
			}
		}
	}
}
