using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World
{
	/// <summary>
	/// Shooting stars in the dark hours, more of them in summer. Meteors move in the sky's fixed
	/// frame (azimuth, elevation in degrees), not with the turning stars.
	/// </summary>
	public class MeteorDispenser
	{
		class Meteor
		{
			public Vector2f Pos;
			public Vector2f Motion;
			public float Life;
			public float MaxLife;
		}

		const float NormalInterval = 40f;
		const float ShowerInterval = 6f;
		const float NightHours = 4f;
		const float Size = 0.015f;
		const int TailLength = 8;
		const float TailStep = 0.03f;
		const float SkyRadius = 1.2f;

		CelestialSphere mSphere;
		List<Meteor> mMeteors = new List<Meteor>();
		float mMeanInterval = NormalInterval;
		float mTimeUntilNextMeteor = NormalInterval;

		public MeteorDispenser(CelestialSphere sphere)
		{
			mSphere = sphere;
		}

		public void Update(float time)
		{
			for (int i = mMeteors.Count - 1; i >= 0; i--)
			{
				Meteor m = mMeteors[i];
				m.Life -= time;
				if (m.Life <= 0)
				{
					mMeteors.RemoveAt(i);
				}
				else
				{
					m.Pos += m.Motion * time;
				}
			}

			if (mSphere.GetHoursAwayFromMidnight() > NightHours)
			{
				return;
			}

			mTimeUntilNextMeteor -= time;
			if (mTimeUntilNextMeteor <= 0)
			{
				WwRandom rng = mSphere.World.RNG;
				Meteor m = new Meteor();
				m.Pos = new Vector2f(rng.RandomInRange(0f, 360f), rng.RandomInRange(8f, 50f));
				m.Motion = new Vector2f(rng.RandomInRange(10f, 30f) * rng.RandomSign(), -rng.RandomInRange(8f, 20f));
				m.MaxLife = m.Life = rng.RandomInRange(0.4f, 1.2f);
				mMeteors.Add(m);
				mTimeUntilNextMeteor = mMeanInterval * rng.RandomInRange(0.5f, 1.5f);
			}
		}

		/// <summary>
		/// A head and a shrinking tail of star billboards round the camera; brightest half way
		/// through its life.
		/// </summary>
		public void Render(Vector3f camPos)
		{
			foreach (Meteor m in mMeteors)
			{
				float brightness = (float)Math.Sin(Math.PI * m.Life / m.MaxLife);
				for (int k = 0; k < TailLength; k++)
				{
					float fade = 1f - (float)k / TailLength;
					Vector3f dir = CelestialSphere.ConvertSphericalToCartesian(m.Pos - m.Motion * (k * TailStep));
					Vector3f right = dir.CrossProduct(Vector3f.UnitZ);
					right.Normalize();
					Vector3f up = right.CrossProduct(dir);

					ColorF colour = mSphere.World.ClutManager.GetColor("cel_star1");
					colour.A *= brightness * fade;
					CelestialBody.DrawBillboard(camPos + dir * SkyRadius, up, right, colour, Size * brightness * fade, CelestialBody.anim);
				}
			}
		}

		public void OnSeasonChange()
		{
			mMeanInterval = (mSphere.World.CurrentSeason == Seasons.Summer) ? ShowerInterval : NormalInterval;
			mTimeUntilNextMeteor = mMeanInterval;
		}

		/// <summary>
		/// Meteors in flight when the card was taken fall on in the world made from it.
		/// </summary>
		internal void ReadWritePostCardData(WwBuffer buffer, bool write)
		{
			if (write)
			{
				buffer.WriteByte((byte)mMeteors.Count);
				foreach (Meteor m in mMeteors)
				{
					buffer.WriteVec2f(m.Pos);
					buffer.WriteVec2f(m.Motion);
					buffer.WriteFloat(m.Life);
					buffer.WriteFloat(m.MaxLife);
				}
			}
			else
			{
				mMeteors.Clear();
				int count = buffer.ReadByte();
				for (int i = 0; i < count; i++)
				{
					Meteor m = new Meteor();
					m.Pos = buffer.ReadVec2f();
					m.Motion = buffer.ReadVec2f();
					m.Life = buffer.ReadFloat();
					m.MaxLife = buffer.ReadFloat();
					mMeteors.Add(m);
				}
			}
		}
	}
}
