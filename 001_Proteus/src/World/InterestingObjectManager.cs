using System.Collections.Generic;
using System.Drawing;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;
using Tao.OpenGl;

namespace Proteus.World
{
	/// <summary>
	/// Special objects by kind (towers, homes, memorials, giant trees...), for teleporting between
	/// towers, vignettes, and the looming city: during the towers vignette every tower rises as a
	/// giant on the horizon in its own direction.
	/// </summary>
	public class InterestingObjectManager
	{
		const float LoomingCityRate = 0.2f;
		const float LoomingDistance = 40f;
		const float LoomingHeight = 24f;

		GameWorld mWorld;
		Dictionary<SpecialObjectType, List<WorldObject>> mObjects = new Dictionary<SpecialObjectType, List<WorldObject>>();
		Animation mTowerAnim;
		float mLoomingCity;

		public Dictionary<SpecialObjectType, List<WorldObject>> Objects
		{
			get { return mObjects; }
		}

		/// <summary>
		/// 0 to 1; the drawn level follows it at LoomingCityRate per second.
		/// </summary>
		public float LoomingCityTarget { get; set; }

		public InterestingObjectManager(GameWorld world)
		{
			mWorld = world;
		}

		/// <summary>
		/// For buildings: the kind is the database item's Special.
		/// </summary>
		public void AddObject(WorldObject obj)
		{
			AddObject(((Building)obj).InitData.Special, obj);
		}

		public void AddObject(SpecialObjectType type, WorldObject obj)
		{
			List<WorldObject> bucket;
			if (!mObjects.TryGetValue(type, out bucket))
			{
				bucket = new List<WorldObject>();
				mObjects[type] = bucket;
			}
			bucket.Add(obj);
		}

		/// <summary>
		/// A random tower other than the sender, or null when it is the only one.
		/// </summary>
		public WorldObject FindOtherTower(WorldObject sender)
		{
			List<WorldObject> towers;
			if (!mObjects.TryGetValue(SpecialObjectType.TownBlock, out towers))
			{
				return null;
			}
			List<WorldObject> others = towers.FindAll(t => t != sender);
			if (others.Count == 0)
			{
				return null;
			}
			return mWorld.RNG.PickFromList(others, false);
		}

		public void RenderLoomingCity()
		{
			List<WorldObject> towers;
			if (mLoomingCity <= 0 || !mObjects.TryGetValue(SpecialObjectType.TownBlock, out towers))
			{
				return;
			}

			if (mTowerAnim == null)
			{
				mTowerAnim = Animation.FromInitData(new AnimInitData("tower", new Size(64, 64), 0, 1, 1, true));
			}

			Gl.glDisable(Gl.GL_FOG);
			Vector3f camPos = mWorld.TxRenderer.Camera.Position;
			ColorF colour = mWorld.ClutManager.GetColor("built_Tower");
			Rectangle srcRect = new Rectangle(0, 0, 64, 64);
			float height = LoomingHeight * mLoomingCity;
			foreach (WorldObject tower in towers)
			{
				Vector3f dir = tower.Position - camPos;
				dir.Z = 0;
				if (dir.IsZero())
				{
					continue;
				}
				dir.Normalize();
				Vector3f right = dir.CrossProduct(Vector3f.UnitZ);
				Vector3f basePos = camPos + dir * LoomingDistance;
				basePos.Z = 0;
				SimpleBB.DrawBottomAnchor(colour, srcRect, mTowerAnim.TextureHandle, basePos, height * 0.5f, height, Vector3f.UnitZ, right);
			}
			Batcher.Instance.Flush();
			Gl.glEnable(Gl.GL_FOG);
		}

		/// <summary>
		/// Called every frame by the player's audio update: moves the looming city towards its
		/// target and cues its sound at that level.
		/// </summary>
		public void UpdateAudio(float time)
		{
			Utils.StepTowards(ref mLoomingCity, LoomingCityTarget, LoomingCityRate, time);
			mWorld.AudioManager.Cue("looming city", mLoomingCity);
		}
	}
}
