using System;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// A class for tiny particles used as sparkles, fireflies, leaves falling off trees.
	/// </summary>
	public class Particle
	{
		public Vector3f mPos;

		// Keep track of time using floats because we want to apply fractions, and we're okay with some wibbles here and there
		private float mTime;
		private float mLifetime;
		public Boolean Spawned { get; private set; }
		public string colour;
		public Boolean landed;
		internal Tree tree;

		public float FallSpeed;

		public float mSizeScale = 1f; //used for fireflies sometimes

		public Particle()
		{
			
		}

		public Particle(float lifetime, Vector3f pos)
		{
			Respawn(lifetime, pos);
		}

		internal void Respawn(float lifetime, Vector3f pos)
		{
			Spawned = true;
			mPos = pos;
			mSizeScale = 1f;
			ResetLifetime(lifetime);
		}

		public void ResetLifetime(float lifetime)
		{
			// mTime counts down from the lifetime, so progress runs from 1 at spawn to 0 at
			// expiry.
			mLifetime = mTime = lifetime;
		}

		internal void Despawn()
		{
			Spawned = false;
		}

		internal void ChangePosition(Vector3f vec)
		{
			mPos += vec;
		}

		internal void ChangePosition(Vector2f vec)
		{
			mPos.X += vec.X;
			mPos.Y += vec.Y;
		}

		internal void ChangePosition(float x, float y, float z)
		{
			mPos.X += x;
			mPos.Y += y;
			mPos.Z += z;
		}

		public float GetLifeTimeProgress()
		{
			// A lifetime of zero divides by zero here.
			return mTime / mLifetime;
		}

		/// <summary>
		/// Begin and end at zero, with a 1 in the middle.
		/// </summary>
		public float GetInOut()
		{
			// Example: at half life tick is 0 and the result 1; at spawn or expiry tick is 1 and
			// the result 0.
			var tick = Math.Abs((mTime / mLifetime) - 0.5f) * 2; //0=middle, 1=edge
			return Math.Max(0.0f, 1f - tick);
		}

		/// <summary>
		/// A version of GetInOut that gives a shallower sine dist.
		/// </summary>
		internal float GetInOutSq()
		{
			var tick = Math.Abs((mTime / mLifetime) - 0.5f) * 2f; //0=middle, 1=edge
			// Squaring keeps values nearer 1 for longer; at a quarter life the result is 0.75
			// instead of 0.5.
			tick *= tick;
			return Math.Max(0.0f, 1f - tick);
		}

		internal void Tick(float time)
		{
			if (Spawned)
			{
				mTime -= time;
				// Despawns once the time goes below zero, not at exactly zero.
				if (mTime < 0)
				{
					Despawn();
				}
			}
		}

		internal void IncTime(float extraTime)
		{
			mTime += extraTime;
		}

		internal void ShortenLife(float factor)
		{
			mTime *= factor;
		}
	}
}
