/*
 * Simulates and draws a weather layer made of cloud and falling rain or snow sprites that live in
 * a square around a centre that follows the camera, plus a cirrus layer, either a distant plane or
 * three drifting cloud groups, and stencilled holes. The constructor sets the height, loads
 * textures, places the groups and creates the first hole, but Init (or SetFromSeason) must run
 * before Update or Render, because InitObjects is what creates the sprite lists. Each frame Update
 * applies weather overrides, drives the intro reveal, drifts the groups and sprites, and wraps
 * sprites around the square; Render then draws clouds, rain and finally the distant layer with its
 * holes. SetFromSeason sets the layer flags for a season and rebuilds every sprite. Several static
 * fields (sprite camera vectors, shrink distance, hole colour, quad scratch arrays) are shared by
 * all instances and overwritten while drawing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Filing;
using Jalromex.Maths;

namespace Proteus.World
{
	public class CloudLayer
	{
		/// <summary>
		/// The constructor, Update, CloudCoverAtPos and DrawDistantCloudlayer each loop over
		/// exactly this many groups, and postcard writing stores this count as a single byte.
		/// </summary>
		private const int NUM_CLOUD_GROUPS = 3;
		private CloudGroup [] mCloudGroups = new CloudGroup[NUM_CLOUD_GROUPS];

		/// <summary>
		/// Half-width of the square around mCurrentBillboardCloudAreaCentre in which sprites live;
		/// CheckAndReposition wraps sprites at this distance on each axis, and Render fades clouds
		/// between 0.9 and 1.0 of it.
		/// </summary>
		private float mBillboardCloudAreaRadius = 10;

		private CirrusLayer mCirrusLayer;
		
		private TextureHandle mCircleTexture;
		
		private GameWorld mWorld;
		private TextureHandle mTextureHandle;
		/// <summary>
		/// Set to the camera position on every Update before clouds move, so wrapping always uses
		/// this frame's centre.
		/// </summary>
		private Vector3f mCurrentBillboardCloudAreaCentre;
		private Vector3f mLastBillboardCloudAreaCentre;
		/// <summary>
		/// Vertical centre of the layer; SetFromSeason resets it to the world's CloudLayerHeight
		/// (0.4 for the intro), and the reveal raises it each frame.
		/// </summary>
		private float mAvgHeight;
		private int mNumClouds = 1000;
		private int mNumRaindrops = 1000;

		/// <summary>
		/// Vertical spread used by GenerateCloudPos, the distant plane heights and the layer top.
		/// </summary>
		private float mHeightRange = 0.5f;

		private string mCloudColorFromAbove = "cloud_above";
		private string mCloudColorFromBelow = "cloud_below";

		/// <summary>
		/// Last override code seen by UpdateModifications, where -1 means no override; comparing
		/// against it makes sure sprites are rebuilt only when the override changes.
		/// </summary>
		private int mPrevWeatherMod = -1;
		
		private bool mFullLayer = true;
		public bool Stratus { get; set; }
		public bool Cirrus { get; set; }
		public bool FullLayer { get { return mFullLayer; } set { mFullLayer = value; } }
		
		/// <summary>
		/// Radius of the hole kept at the player while the administrator is inactive; SetFromSeason
		/// sets it back to 0.
		/// </summary>
		private float mPlayerHoleSize;
		
		/// <summary>
		/// Entry 0 is created by the constructor and moved onto the player every Update; entries
		/// added later by AddHolePos keep their position and radius.
		/// </summary>
		private List<CloudHole> mHoles = new List<CloudHole>();
		
		private Precipitation mPrecipitation;
		public Precipitation Precipitation { get { return mPrecipitation; } set { mPrecipitation = value; } }
		
		private SurroundingPlane mDistantPlane;
		
		/// <summary>
		/// A diagonal of length about 1, so clouds drift at mWindSpeed world units per second along
		/// it.
		/// </summary>
		private Vector2f mWindDir = new Vector2f(.707f, .707f);
		private float mWindSpeed = 0.2f;
		public Vector2f WindDir { get { return mWindDir; } set { mWindDir = value; } }
		public float WindSpeed { get { return mWindSpeed; } set { mWindSpeed = value; } }

		private List<Sprite> mClouds;
		private List<Sprite> mRaindrops;
		
		//drawing helpers
		static ColorF invis = new ColorF(0, 0, 0, .005f);
		/// <summary>
		/// Hole stencil offsets: below the distant plane the offset is fixed at the minimum, while
		/// above it the offset moves from min to max over heightForMaxOffset of camera height and
		/// keeps growing past that, because that Lerp is not clamped.
		/// </summary>
		private static float minHoleZOffset = 0.015f;
		private static float maxHoleZOffset = 0.08f;
		private static float heightForMaxOffset = 1;
		
		/// <summary>
		/// The hole created at the end gives mHoles an entry 0, which Update assumes exists.
		/// </summary>
		public CloudLayer(GameWorld world)
		{
			mWorld = world;
			
			mAvgHeight = world.WorldInitData.CloudLayerHeight;
			
			mCirrusLayer = new CirrusLayer(mWindDir.XYZ, mWorld);

			mTextureHandle = TextureLoader.Instance.Load("resources/bitmaps/cloud.png");
			
			mCircleTexture = TextureLoader.Instance.Load("resources/bitmaps/cloudcircle.png");

			//create our circles of clouds
			for(int i=0; i<NUM_CLOUD_GROUPS; i++)
			{
				// Each axis is a random fraction in 0.25..1 of WorldSize, so with a WorldSize of
				// 100 a group starts between 25 and 100 on X and Y.
				Vector2f pos = new Vector2f(mWorld.RNG.RandomInRange(0.25f, 1f) * mWorld.WorldSize, mWorld.RNG.RandomInRange(0.25f, 1f) * mWorld.WorldSize);
				mCloudGroups[i] = new CloudGroup(mWorld.RNG, pos, new Vector2f(1f, -1f));
			}
			
			// A radius of 0 makes GetNearness return 1, so this hole has no effect until Update
			// gives it a radius.
			AddHolePos(new Vector2f(), 0);
		}
		
		public void SetHoleAtPlayerPos(float rad)
		{
			// Takes effect on the next Update, and only while the divine administrator is
			// inactive.
			mPlayerHoleSize = rad;
		}
		
		public void Init(Vector3f camPos)
		{
			// The centre must be set before InitObjects, because GenerateCloudPos scatters clouds
			// around it.
			mLastBillboardCloudAreaCentre = mCurrentBillboardCloudAreaCentre = camPos;
			
			InitObjects();
			
			// With the default radius of 10, this gives a pole distance of 5.
			float distantPlanePoleDist = mBillboardCloudAreaRadius * 0.5f;
			
			mDistantPlane = new SurroundingPlane(distantPlanePoleDist, true);
		}
		
		/// <summary>
		/// Clouds must be created before raindrops, because each raindrop starts at a random cloud
		/// position; both lists are replaced rather than cleared.
		/// </summary>
		public void InitObjects()
		{
			InitClouds();
			InitRaindrops();
		}
		
		public void BeginReveal()
		{
			mIntroState = IntroState.Revealing;
			mElapsedRevealTime = 0;
		}
		
		/// <summary>
		/// Weather overrides come first because they can call SetFromSeason, which rebuilds the
		/// sprites. Time is then scaled by TimeFreeze, and cirrus still updates while Stratus is
		/// off.
		/// </summary>
		public void Update(Vector3f camPos, float time)
		{
			UpdateModifications();
			time *= mWorld.CelestialSphere.TimeFreeze;
			
			if(Cirrus)
			{
				mCirrusLayer.Update(time);
			}
			
			if(!Stratus)
			{
				return;
		    }
			
			UpdateIntroReveal(time);
		

			float alpha = 1;
			
			// In spring, clouds fade in from 30 to 45 units of time into the season, clamped, then
			// shaped by Sigmoid; at 37.5 the linear value is 0.5. In autumn, alpha falls as the
			// nighttime factor rises; in other seasons it stays 1.
			if(mWorld.CurrentSeason == Seasons.Spring)
			{
				int npt = 30;
				
				float seasonTime = mWorld.SeasonTransitionGate.UserTimeInCurrentSeason;
				
				alpha = Utils.Lerp(seasonTime, npt, npt + 15f, 0, 1f, true);
				
				alpha = Utils.Sigmoid(alpha);
			}
			else if(mWorld.CurrentSeason == Seasons.Autumn)
			{
				alpha = 1 - mWorld.VignetteManager.EffectiveNighttimeFactor;
			}
			
			for(int i=0; i<NUM_CLOUD_GROUPS; i++)
			{
		    	mCloudGroups[i].Update(time, mWindDir * mWindSpeed, mWorld.WorldSize, alpha);
			}
			
			// The centre moves before UpdateClouds and UpdateRain so that wrapping follows the
			// camera in the same frame.
			mLastBillboardCloudAreaCentre = mCurrentBillboardCloudAreaCentre;
			mCurrentBillboardCloudAreaCentre = camPos;
			
			UpdateClouds(time);
			UpdateRain(time);
			
			// The administrator's CloudHole effect replaces the player radius; hole 0 is placed
			// under the player's XY position.
			float rad = mWorld.DivineAdministrator.Active ? mWorld.DivineAdministrator.GetEffect(DivEff.CloudHole) : mPlayerHoleSize;

			mHoles[0].Set(mWorld.Player.Position.XY, rad);
		}

		/// <summary>
		/// Override priority is rain, then snow, then clear. SetFromSeason runs only when the
		/// override code changes, and once more with the current season when all overrides end,
		/// since each call rebuilds every sprite.
		/// </summary>
		private void UpdateModifications()
		{
			int weatherMod = -1;
			
			if(mWorld.DivineAdministrator.GetEffect(DivEff.WeatherModRain) > 0)
			{
				weatherMod = 0;
			}
			else if(mWorld.DivineAdministrator.GetEffect(DivEff.WeatherModSnow) > 0)
			{
				weatherMod = 3;
			}
			else if(mWorld.DivineAdministrator.GetEffect(DivEff.WeatherModClear) > 0)
			{
				weatherMod = 1;
			}
			
			if(weatherMod > -1)
			{
				if(weatherMod != mPrevWeatherMod)
				{
					SetFromSeason(weatherMod, false);	
				}
			}
			else if(mPrevWeatherMod > -1)
			{
				SetFromSeason(mWorld.CurrentSeason, false);	
			}
			
			mPrevWeatherMod = weatherMod;
		}
		
		/// <summary>
		/// Plays nothing without cover at the player. Volume is 1 within 0.5 of the layer height
		/// and fades to 0 at 1.25 above or 1.0 below; with a height of 3, z = 3.875 is halfway from
		/// 3.5 to 4.25 and gives 0.5.
		/// </summary>
		public void UpdateInCloudAudio()
		{
			if(CloudCoverAtPos(mWorld.Player.Position))
			{
				float z = mWorld.Player.Position.Z;
				
				if(z > mAvgHeight)
				{
					mWorld.AudioManager.Cue("in clouds", Utils.Lerp(z, mAvgHeight + 0.5f, mAvgHeight + 1.25f, 1, 0, true));
				}
				else
				{
					mWorld.AudioManager.Cue("in clouds", Utils.Lerp(z, mAvgHeight - 0.5f, mAvgHeight - 1.0f, 1, 0, true));
				}
			}
		}
		
		/// <summary>
		/// SetFromSeason(-1) gives Intro, BeginReveal gives Revealing, and any other SetFromSeason
		/// call or the end of the reveal gives Normal; the distant layer is drawn only in Normal.
		/// </summary>
		private enum IntroState
		{
			Intro,
			Revealing,
			Normal
		}
		
		IntroState mIntroState;
		
		/// <summary>
		/// Only the Revealing state does work here. Rise speed grows from 0 at height 0 to
		/// CloudLayerHeight/5 per second at half that height and stays there; with a height of 4
		/// the top speed is 0.8, and at an average height of 1 the speed is 0.4.
		/// </summary>
		private void UpdateIntroReveal(float time)
		{
			float tobeat = 5; //seconds to slow down enough
			
			switch(mIntroState)
			{
				case IntroState.Revealing:
					
					float maxMovementZ = mWorld.WorldInitData.CloudLayerHeight / tobeat;
					float moveZ = Utils.Lerp(mAvgHeight, 0, mWorld.WorldInitData.CloudLayerHeight * 0.5f, 0, maxMovementZ, true);
					
					float z = moveZ * time;
					
					mAvgHeight += z;
					
					// Each frame every cloud is also pushed against the player's ahead vector by
					// 0.1 plus twice the rise.
					Vector3f camminus = -mWorld.Player.AheadVec;
					camminus.Normalize();
					camminus *= (0.1f + 2 * z);
					
					for(int i=0; i<mClouds.Count; i++)
					{
						Sprite c = mClouds[i];
						
						// With cdist at zero, the first Move only adds the vertical rise.
						float cdist = 0;
						
						c.Move(z * cdist, -z * cdist, z);
						c.Move(camminus);
					}
					
					mElapsedRevealTime += time;
					
					//are we finished?
					if(mAvgHeight > mWorld.WorldInitData.CloudLayerHeight * 1.5f)
					{
						mIntroState = IntroState.Normal;
						SetFromSeason(mWorld.CurrentSeason, mWorld.CurrentSeason == Seasons.Winter);
					}
					
					break;
			}
		}
		
		private float mElapsedRevealTime = 0;
		
		/// <summary>
		/// Returns the fraction of raindrops that are visible, capped at 1; an empty list skips the
		/// loop and returns 0.
		/// </summary>
		public float GetPreciptationSoundLevel()
		{
			float level = 0;
			
			float islandValue = 1f / mRaindrops.Count;
			
			for(int i=0; i<mRaindrops.Count; i++)
			{
				if(mRaindrops[i].TempVisFlag)
				{
					level += islandValue;
				}
			}
			
			return Math.Min(1f, level);
		}
		
		/// <summary>
		/// The comparison is negated, so sorting puts the object farthest from the game camera
		/// first.
		/// </summary>
		private static int CompareObjectsByDistance(WorldObject o1, WorldObject o2)
		{
			float d1 = (o1.Position - GameWorld.Instance.RtGameCamera.Position).LengthSquared;
			float d2 = (o2.Position - GameWorld.Instance.RtGameCamera.Position).LengthSquared;

			return -d1.CompareTo(d2);
		}
		

		public void RenderCirrus()
		{
			if(Cirrus)
			{
				ColorF belowColor = mWorld.ClutManager.GetColor(mCloudColorFromAbove);
				ColorF aboveColor = mWorld.ClutManager.GetColor("atmos_sky");
				// Passes the cloud-from-above colour and the sky colour to the cirrus layer.
				mCirrusLayer.Draw(mWorld.TxRenderer.Camera.Position, belowColor, aboveColor);
			}
		}
		
		public void Render()
		{
		    if(!Stratus)
			{
		    	return;
			}
		    
		    // The shrink distance goes from 1.5 when the player's FloatUpwardsMinZ is 0 to 2 when
		    // it is 2, and is clamped. It is stored statically for Sprite.Draw.
		    float minDist = Utils.Lerp(mWorld.Player.FloatUpwardsMinZ, 0, 2, 1.5f, 2, true);
		    Sprite.MaxShrinkDist = minDist;
			
		    ColorF belowColor = mWorld.ClutManager.GetColor(mCloudColorFromBelow);
			ColorF aboveColor = mWorld.ClutManager.GetColor(mCloudColorFromAbove);

	    	Vector3f camPos = mWorld.RtGameCamera.Position;
			
			// The colour changes from the below colour to the above colour as the camera rises
			// from 0.25 under the layer top to the top itself.
			ColorF baseColor = Utils.Lerp(camPos.Z - GetHeightFromAbove(), -0.25f, 0, belowColor, aboveColor, true);
						
			ColorF tintColor = mWorld.CurrentGeneralTintColor;
			
			Sprite.CAM_RIGHT = mWorld.Player.RightVec;
			Sprite.CAM_UP = Vector3f.UnitZ;
			
		    for(int i=0; i<mClouds.Count; i++)
			{

			    Vector3f pos = mClouds[i].Position;
			    
				if(WithinDrawRadius(pos))
				{
					Vector3f vecToCam = camPos - pos;
					
					float dista = vecToCam.XY.Length;
					
					// Alpha is 1 out to 0.9 of the radius and 0.2 at the edge; with a radius of
					// 10, a distance of 9.5 gives 0.6. It is then reduced near holes.
					float playerSqSizeAlpha = Utils.Lerp(dista, mBillboardCloudAreaRadius * 0.9f, mBillboardCloudAreaRadius, 1, 0.2f, true);
					
					playerSqSizeAlpha *= GetNearnessToHole(pos);
					mClouds[i].Draw(baseColor, vecToCam, mTextureHandle, playerSqSizeAlpha, mWorld);
				}
			}
			
			// Cloud sprites are flushed before rain is drawn with the same texture.
			Batcher.Instance.Flush();
			
			// Rain is tinted with the general tint at the lower of the camera height and 0.5 under
			// the layer, blending to the below colour at layer height.
			float minrainZ = Math.Min(camPos.Z, mAvgHeight - 0.5f);
			
			for(int i=0; i<mRaindrops.Count; i++)
			{
				Sprite rainDrop = mRaindrops[i];
				
				if(rainDrop.TempVisFlag)
				{
					Vector3f pos = rainDrop.Position;
					ColorF rainColor = Utils.Lerp(pos.Z, minrainZ, mAvgHeight, tintColor, belowColor, true);
					
					if(CloudCoverAtPos(pos))
					{
						if(WithinDrawRadius(pos))
						{
							Vector3f vecToCam = camPos - pos;
							rainDrop.Draw(rainColor, vecToCam, mTextureHandle, 1, mWorld);
						}
					}
				}
			}
			
			// The distant layer and its hole stencils are drawn last, after the sprites, and then
			// flushed.
			DrawDistantCloudlayer(camPos, baseColor);
			
			Batcher.Instance.Flush();
		}
		
		/// <summary>
		/// Takes the smallest nearness over all holes; 1 means the cloud is not inside any hole.
		/// </summary>
		private float GetNearnessToHole(Vector3f cloudPos)
		{
			float nearestDist = 1;
			
			for(int i=0; i<mHoles.Count; i++)
			{
				nearestDist = Math.Min(mHoles[i].GetNearness(cloudPos), nearestDist);
			}
			
			return nearestDist;
		}
		
		/// <summary>
		/// Measures horizontal distance from the player, not from the camera, using a strict
		/// inequality.
		/// </summary>
		private bool WithinDrawRadius(Vector3f pos)
		{
			if((pos - mWorld.Player.Position).XY.LengthSquared < mBillboardCloudAreaRadius * mBillboardCloudAreaRadius)
			{
				return true;
			}
			
			return false;
		}
		
		/// <summary>
		/// Returns false when Stratus is off, true everywhere when the layer is full, and otherwise
		/// true if any group is cloudy at the XY position.
		/// </summary>
		public bool CloudCoverAtPos(Vector3f pos)
		{
			if(!Stratus)
			{
				return false;
			}
			
			if(mFullLayer)
			{
				return true;
			}
			
			for(int i=0; i<NUM_CLOUD_GROUPS; i++)
			{
				if(mCloudGroups[i].IsCloudy(pos.XY))
				{
					return true;
				}
			}
			
			return false;
		}
		
		public bool CloudCoverAtPosInFuture(Vector3f pos, float time)
		{
			// Tests the point displaced upwind by WindDir times WindSpeed times time.
			pos -= WindDir.XYZ * time * WindSpeed;
			
			return CloudCoverAtPos(pos);
		}

		public bool IsRaining()
		{
			return mWorld.WorldInitData.EnableRain && Stratus;
		}

		/// <summary>
		/// Does nothing until the intro has finished.
		/// </summary>
		private void DrawDistantCloudlayer(Vector3f camPos, ColorF color)
		{
			if(mIntroState != IntroState.Normal)
			{
				return;
			}
			
			float distantPlaneHeight = mAvgHeight - mHeightRange * 0.5f;
			float distantPlanePoleZ = mAvgHeight + mHeightRange * 0.5f;
			
			// Places the plane on the far side of the layer from the camera: at the top when the
			// camera is 0.25 below the average height, and at the bottom when it is 0.25 above.
			float distantPCloudZ = Utils.Lerp(camPos.Z, mAvgHeight - 0.25f, mAvgHeight + 0.25f, distantPlanePoleZ, distantPlaneHeight, true);
			
			DrawStenciledHoles(distantPCloudZ);
			
			// This factor is 0 when the camera is 1.5 or more from the average height and 1 within
			// 0.5 of it.
			float distToCloudsForZTest = Utils.Lerp(Math.Abs(camPos.Z - mAvgHeight), 1.5f, 0.5f, 0, 1, true);
			
			if(mFullLayer)
			{
				mDistantPlane.Render(mWorld.TxRenderer.Camera, distToCloudsForZTest, distantPCloudZ, color);
			}
			else
			{
				for(int i=0; i<NUM_CLOUD_GROUPS; i++)
				{
					mCloudGroups[i].Draw(camPos, distantPCloudZ, color);
				}
			}
		}
		
		/// <summary>
		/// Draws low-alpha sky-coloured circles just on the camera side of the distant plane, one
		/// for the camera area and one per hole, then flushes them before the plane is drawn.
		/// </summary>
		private void DrawStenciledHoles(float distantPlaneHeight)
		{
			invis = mWorld.ClutManager.GetColor("atmos_sky");
			invis.A = 0.015f;
			
			Vector3f camPos = mWorld.RtGameCamera.Position;
			
			float holeZ = camPos.Z;
			
			if(holeZ < distantPlaneHeight)
			{
				float holeZOffset = minHoleZOffset;
				
				holeZ = distantPlaneHeight - holeZOffset;
			}
			else
			{
				float holeZOffset = Utils.Lerp(holeZ, distantPlaneHeight, distantPlaneHeight + heightForMaxOffset, minHoleZOffset, maxHoleZOffset, false);
				holeZ = distantPlaneHeight + holeZOffset;
			}
			
			//the +1 here avoids flickering while the player is in the clouds and no stencil is drawn
			
			if(mWorld.RtGameCamera.Position.Z < mAvgHeight + 1)
			{
				DrawSingleHole(holeZ, mWorld.RtGameCamera.Position, mBillboardCloudAreaRadius);
			}
			
			for(int i=0; i<mHoles.Count; i++)
			{
				DrawSingleHole(holeZ, mHoles[i].Pos.XYZ, mHoles[i].Rad);
			}
			
			Batcher.Instance.Flush();
		}
		
		/// <summary>
		/// The stencil is a 64-pixel circle region drawn flat in the XY plane, with a diameter of
		/// twice the radius.
		/// </summary>
		private void DrawSingleHole(float stencilZ, Vector3f pos, float rad)
		{
			pos.Z = stencilZ;
			
			SimpleBB.Draw(invis, new Rectangle(0, 0, 64, 64), mCircleTexture, pos, rad * 2, Vector3f.UnitX, Vector3f.UnitY);
		}
		
		/// <summary>
		/// Static scratch buffers shared by every DrawCloudQuad call; each call overwrites all four
		/// entries before handing them to the batcher.
		/// </summary>
		static Vector3f [] verts = new Vector3f[4];
		static Vector2f [] texcoords = new Vector2f[4];
		static ColorF [] colors = new ColorF[4];
		
		/// <summary>
		/// Builds an axis-aligned quad at height z using the full 64-pixel texture region and one
		/// flat colour.
		/// </summary>
		public static void DrawCloudQuad(float minX, float minY, float maxX, float maxY, float z, ColorF color, TextureHandle texture)
		{
			verts[0] = new Vector3f(minX, minY, z);
			verts[1] = new Vector3f(maxX, minY, z);
			verts[2] = new Vector3f(maxX, maxY, z);
			verts[3] = new Vector3f(minX, maxY, z);
			
			float minTx = 0;
			float minTy = 0;
			float maxTx = 64;
			float maxTy = 64;
			
			texcoords[0].X = minTx;
			texcoords[0].Y = minTy;
			texcoords[1].X = maxTx;
			texcoords[1].Y = minTy;
			texcoords[2].X = maxTx;
			texcoords[2].Y = maxTy;
			texcoords[3].X = minTx;
			texcoords[3].Y = maxTy;
			
			colors[0] = color;
			colors[1] = color;
			colors[2] = color;
			colors[3] = color;
			
			Batcher.Instance.Draw(texture.crc, verts, texcoords, colors);
		}
		
		/// <summary>
		/// The top of the layer, used for blending the base colour.
		/// </summary>
		private float GetHeightFromAbove()
		{
			float poleHeight = mAvgHeight + mHeightRange;
			
			return poleHeight;
		}
		
		private void InitClouds()
		{
			mClouds = new List<Sprite>();
			
			for(int i=0; i<mNumClouds; i++)
			{
				NewCloud(GenerateCloudPos(false));
			}
		}

		private void InitRaindrops()
		{
			mRaindrops = new List<Sprite>();
			
			if(mPrecipitation != Precipitation.None)
			{
				for(int i=0; i<mNumRaindrops; i++)
				{
					NewRaindrop(PickRandomCloudPos(true));
				}
			}
		}
		
		/// <summary>
		/// Reads from mClouds, so clouds must exist first; with midfall the height is chosen
		/// between 0 and the cloud's height.
		/// </summary>
		private Vector3f PickRandomCloudPos(bool midfall)
		{
			int cIndex = mWorld.RNG.Next(mClouds.Count);
			Vector3f pos = mClouds[cIndex].Position;
			
			if(midfall)
			{
				pos.Z = mWorld.RNG.RandomInRange(0, pos.Z);
			}
			
			return pos;
		}

		/// <summary>
		/// Picks X and Y within the square around the centre. The height offset falls in -1.5..-0.5
		/// times the range, so with a range of 0.5 and an average height of 3, clouds sit between
		/// 2.25 and 2.75.
		/// </summary>
		private Vector3f GenerateCloudPos(bool midfall)
		{
			float cloudX = mCurrentBillboardCloudAreaCentre.X + mWorld.RNG.RandomInRange(-mBillboardCloudAreaRadius, mBillboardCloudAreaRadius);
			float cloudY = mCurrentBillboardCloudAreaCentre.Y + mWorld.RNG.RandomInRange(-mBillboardCloudAreaRadius, mBillboardCloudAreaRadius);
			
			float rand = mWorld.RNG.RandomInRange(-0.5f, 0.5f) - 1;
			float cloudZ = mAvgHeight + rand * mHeightRange;
			
			if(midfall)
			{
				cloudZ = mWorld.RNG.RandomInRange(0, cloudZ);
			}
			
			return new Vector3f(cloudX, cloudY, cloudZ);
		}
		
		private void NewCloud(Vector3f pos)
		{
			// Cloud frames are 32-pixel cells along the top row of the texture, chosen at random.
			Sprite c = new Sprite(true, pos, mWorld.RNG.Next(4));
			mClouds.Add(c);
		}
		
		private void NewRaindrop(Vector3f pos)
		{
			Sprite c = new Sprite(false, pos, 0);
			mRaindrops.Add(c);
		}

		/// <summary>
		/// Rain time is divided by the sky acceleration when it is above 1, and negative time
		/// becomes 0 so drops never rise. Rain falls at 2.5 units per second and snow at 0.5 with
		/// animation; a drop below ground respawns at a cloud.
		/// </summary>
		private void UpdateRain(float time)
		{
			float rainTime = time;
			
			if(mWorld.SkyAndWeatherAcceleration > 1)
			{
				rainTime /= mWorld.SkyAndWeatherAcceleration;
			}
			
			if(rainTime < 0)
			{
				rainTime = 0;
			}
			
			for(int i=0; i<mRaindrops.Count; i++)
			{
				Sprite thisSprite = mRaindrops[i];
				
				if(mWorld.IsUnderGroundCheap(thisSprite.Position))
				{
					HitGround(thisSprite);
				}
				else
				{
					if(mPrecipitation == Precipitation.Rain)
				    {
						thisSprite.Move(0, 0, -2.5f * rainTime);
				    }
				    else
				    {
						thisSprite.UpdateAnim(rainTime, Precipitation.Snow, mWorld.RNG);
						thisSprite.Move(0, 0, -0.5f * rainTime);
				    }

					CheckAndReposition(thisSprite);					
				}
			}
		}
		
		/// <summary>
		/// Restarts the animation, moves the drop to a random cloud's position, and makes it
		/// visible only if precipitation is on.
		/// </summary>
		private void HitGround(Sprite raindrop)
		{
			raindrop.StartAnim(this.Precipitation, mWorld.RNG);
			raindrop.Position = PickRandomCloudPos(false);
			UpdateDropVisibility(raindrop);
		}

		private void UpdateDropVisibility(Sprite raindrop)
		{
			raindrop.TempVisFlag = this.Precipitation != Precipitation.None;
		}
		
		/// <summary>
		/// Clouds under cover get full ease size, and others shrink by the elapsed time. During the
		/// reveal, one random cloud is thrown far away to show the boundary, and wrapping is
		/// skipped so it is not brought back.
		/// </summary>
		private void UpdateClouds(float time)
		{
			bool lastFrame = mIntroState == IntroState.Revealing;
			
			int outIndex = mWorld.RNG.Next(mClouds.Count);
			
			for(int i=0; i<mClouds.Count; i++)
			{
				Sprite c = mClouds[i];

				c.UpdateSpriteEaseSize(time, CloudCoverAtPos(c.Position));
				
				c.Move(new Vector3f(mWindDir.X, mWindDir.Y, 0) * mWindSpeed * time);
				
				if(lastFrame) //take out 1 cloud to see the boundary
				{
					if(i == outIndex)
					{
						c.Move(1000, 1000, 1000);
					}
				}
				else //don't reposition just because we took out the cloud
				{
					CheckAndReposition(c);
				}
			}
		}
		
		/// <summary>
		/// Wraps each axis by twice the radius; with a radius of 10 and the centre at X 0, a sprite
		/// at 10.5 moves to -9.5. The large time value then sets the ease size to 1 or 0 at once
		/// for the new spot.
		/// </summary>
		private void CheckAndReposition(Sprite obj)
		{
			Vector3f diff = obj.Position - mCurrentBillboardCloudAreaCentre;
			
			bool changed = false;
			float dd = mBillboardCloudAreaRadius * 2;
			
			if(diff.X > mBillboardCloudAreaRadius)
			{
				obj.Move(-dd, 0, 0);
				changed = true;
			}
			else if(diff.X < -mBillboardCloudAreaRadius)
			{
				obj.Move(dd, 0, 0);
				changed = true;
			}
			
			if(diff.Y > mBillboardCloudAreaRadius)
			{
				obj.Move(0, -dd, 0);
				changed = true;
			}
			else if(diff.Y < -mBillboardCloudAreaRadius)
			{
				obj.Move(0, dd, 0);
				changed = true;
			}

			if(changed)
			{
				obj.UpdateSpriteEaseSize(100, CloudCoverAtPos(obj.Position));
			}
		}
		
		internal bool IsAboveClouds(float z)
		{
			return z > mAvgHeight;
		}

		internal float GetCloudLayerTop()
		{
			// Returns the layer top plus a margin of 1.5.
			return mAvgHeight + mHeightRange + 1.5f;
		}
		
		/// <summary>
		/// Season -1 sets up the intro layer just above the ground and starts the Intro state. The
		/// switch sets flags, and InitObjects then rebuilds all sprites from them.
		/// </summary>
		internal void SetFromSeason(int season, bool noPrecipitationAtFirst)
		{
			mPlayerHoleSize = 0;
			
			mAvgHeight = mWorld.WorldInitData.CloudLayerHeight;
			
			mIntroState = season == -1 ? IntroState.Intro : IntroState.Normal;

			WindSpeed = 0.2f;
			
			switch(season)
			{
				case Seasons.Summer:
					
					Stratus = false;
					Cirrus = true;
					Precipitation = Precipitation.None;
					
					break;
					
				case Seasons.Autumn:
					
					Stratus = true;
					Cirrus = false;
					FullLayer = false;
					
					Precipitation = Precipitation.Rain;
					
					break;
					
				case Seasons.Spring:
					
					Stratus = true;
					Cirrus = false;
					FullLayer = false;
					
					Precipitation = Precipitation.Rain;

					break;
					
				case Seasons.Winter:
					
					Stratus = true;
					Cirrus = false;
					WindSpeed = 0.1f;
					
					FullLayer = true;
					Precipitation = Precipitation.Snow;
					
					break;
					
				case -1: //intro animation!
					
					Stratus = true;
					Cirrus = true;
					FullLayer = true;
					Precipitation = Precipitation.None;
					mAvgHeight = 0.4f;//just above below clouds
					
					break;
			}
			
			InitObjects();
			
			// Precipitation is cleared after InitObjects, so snow drops exist but become visible
			// only after they respawn while precipitation is on.
			if(season == Seasons.Winter)
			{
				if(noPrecipitationAtFirst)
				{
					Precipitation = Precipitation.None;
				}
			}
		}
		
		/// <summary>
		/// Writes the group count as a byte, then each group, then the cirrus layer; reading uses
		/// the stored count to index mCloudGroups.
		/// </summary>
		internal void ReadWritePostCardData(WwBuffer postcardBuffer, bool write)
		{
			if(write)
			{
				postcardBuffer.WriteByte((byte)mCloudGroups.Length);
				
				foreach(CloudGroup cg in mCloudGroups)
				{
					cg.ReadWritePostCardData(postcardBuffer, true);
				}
			}
			else
			{
				byte numCloudGroups = postcardBuffer.ReadByte();
				
				for(int i=0; i<numCloudGroups; i++)
				{
					mCloudGroups[i].ReadWritePostCardData(postcardBuffer, false);
				}
			}
			
			mCirrusLayer.ReadWritePostCardData(postcardBuffer, write);
		}
		
		internal void AddHolePos(Vector2f pos, float rad)
		{
			mHoles.Add(new CloudHole(pos, rad));
		}
		
		private class CloudHole
		{
			private Vector2f mPos;
			private float mRad;

			public Vector2f Pos
			{
				get
				{
					return mPos;
				}
			}
			
			public float Rad
			{
				get
				{
					return mRad;
				}
			}
			
			public CloudHole(Vector2f pos, float rad)
			{
				mPos = pos;
				mRad = rad;
			}
			
			/// <summary>
			/// Returns 0 inside the radius minus 0.25, 1 outside, and a blend by squared distance
			/// in between; with a radius of 2, squared distances from 3.0625 to 4 map from 0 to 1.
			/// A radius of 0 always returns 1.
			/// </summary>
			internal float GetNearness(Vector3f cloudPos)
			{
				if(mRad > 0)
				{
					Vector2f cloudTo = cloudPos.XY - mPos;
					float innerRad = mRad - 0.25f;
					float rad = mRad;
					if(cloudTo.InSquareRange(rad))
					{
						float l = cloudTo.LengthSquared;
						return Utils.Lerp(l, innerRad * innerRad, rad * rad, 0, 1, true);
					}
				}
				
				return 1;
			}

			internal void Set(Vector2f pos, float rad)
			{
				mPos = pos;
				mRad = rad;
			}
		}
		
		internal bool IsInNormalState()
		{
			return mIntroState == IntroState.Normal;
		}

		/// <summary>
		/// Rebuilds the sprites around the current centre.
		/// </summary>
		internal void OnPlayerTeleport()
		{
			InitObjects();
		}

		/// <summary>
		/// Camera vectors and shrink distance are static, and Render sets them before drawing any
		/// sprite.
		/// </summary>
		private class Sprite
		{
			private const float snowflakeFrameInterval = 0.016f;
			public bool TempVisFlag;
			
			private bool mIsCloud;
			public static Vector3f CAM_UP = Vector3f.UnitZ;
			public static Vector3f CAM_RIGHT = Vector3f.UnitX;
			
			public static float MaxShrinkDist = 0.001f;
			
			public Vector3f Position 
			{
				get
				{
					return mPos;
				}
				set
				{
					mPos = value;
				}
			}
			
			public int Frame
			{
				set
				{
					mFrame = value;
					UpdateSrcRect();
				}
			}
			
			private Vector3f mPos;
			private int mFrame;
			
			private float mTimeUntilNextFrame;
			
			private Rectangle mSrcRect;
			
			private void UpdateSrcRect()
			{
				if(mIsCloud)
				{
					// Raindrop cells are 16 pixels wide at y 32, so snow frames 4 to 7 start at x
					// 64 to 112.
					mSrcRect.X = mFrame * 32;
					mSrcRect.Y = 0;
					mSrcRect.Width = 32;
					mSrcRect.Height = 32;
				}
				else
				{
					mSrcRect.X = mFrame * 16;
					mSrcRect.Y = 32;
					mSrcRect.Width = 16;
					mSrcRect.Height = 16;
				}
			}
			
			public float Size = 1f;
			
			private float mSpriteEaseSize;
			
			public Sprite(bool isCloud, Vector3f pos, int frame)
			{
				mIsCloud = isCloud;
				
				// Clouds are 2 units wide; rain and snow are 1/6 of a unit.
				Size = mIsCloud ? 2 : 1/6f;
				
				mPos = pos;
				Frame = frame;
			}
			
			/// <summary>
			/// Clouds shrink when closer than MaxShrinkDist and face the camera around CAM_RIGHT,
			/// and their height is scaled by the fade and ease size. Drops stay upright. Sprites
			/// nearer than 0.001 are skipped, and so is any sprite whose final height is 0.1 or
			/// less.
			/// </summary>
			public void Draw(ColorF col, Vector3f toCamVec, TextureHandle th, float rangeSmoothOut, GameWorld world)
			{
				float distToCam = toCamVec.Length;
				
				Vector3f drawPos = mPos;

				Vector3f u;
				Vector3f f;
				float w;
				float h;
				
				if(mIsCloud)
				{
					w = Size;
					h = Size;
					
					if(distToCam < 0.001f)
					{
						return;
					}
					
					if(distToCam < MaxShrinkDist)
					{
						w *= distToCam / MaxShrinkDist;
						h *= distToCam / MaxShrinkDist;
					}
					
					f = Sprite.CAM_RIGHT;
					
					Vector3f toCamDir = toCamVec / distToCam;
					
					u = f.CrossProduct(toCamDir);
					u.Normalize();
					
					h *= rangeSmoothOut * mSpriteEaseSize;
				}
				else
				{
					w = h = Size;
					
					// distToCam was already measured, so zeroing Z here does not change the skip
					// test.
					toCamVec.Z = 0;
					
					if(distToCam < 0.001f)
					{
						return;
					}
					
					f = Sprite.CAM_RIGHT;
					
					u = Vector3f.UnitZ;
				}
				
				

				if(h > 0.1f)
				{
					SimpleBB.Draw(col, mSrcRect, th, drawPos, w, h, u, f);
				}
			}
			
			public void Move(Vector3f delta)
			{
				mPos += delta;
			}
			
			public void Move(float x, float y, float z)
			{
				mPos.X += x;
				mPos.Y += y;
				mPos.Z += z;
			}

			/// <summary>
			/// Ease size jumps to 1 under cover; otherwise it drops by the absolute elapsed time
			/// and stops at 0.
			/// </summary>
			internal void UpdateSpriteEaseSize(float time, bool inCloudPos)
			{
				if(inCloudPos)
				{
					mSpriteEaseSize = 1f;
				}
				else
				{
					mSpriteEaseSize -= Math.Abs(time);
					
					if(mSpriteEaseSize < 0)
					{
						mSpriteEaseSize = 0;
					}
				}
			}

			internal void StartAnim(Precipitation precipitation, WwRandom rng)
			{
				
			    if(precipitation == Precipitation.Snow)
			    {
					Frame = rng.Next(4, 8);
			    }
			    else
			    {
					Frame = 0;
			    }
			}

			/// <summary>
			/// A snowflake picks a new frame from 4 onward every 0.016 seconds of rain time.
			/// </summary>
			internal void UpdateAnim(float deltaTime, Precipitation precipitation, WwRandom rng)
			{
				if(precipitation == Precipitation.Snow)
				{
					mTimeUntilNextFrame -= deltaTime;
					
					if(mTimeUntilNextFrame < 0)
					{
						int val = rng.Next(4);
						Frame = 4 + val;
						
						mTimeUntilNextFrame = snowflakeFrameInterval;
					}
				}
			}
		}
	}
}
