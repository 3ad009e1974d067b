/*
 * Clouds drift across a square world with the wind and wrap at its edges. A CloudGroup holds six
 * circular CloudMass puffs placed in a line. Its Update moves and rescales every puff. Its Draw
 * leaves out any puff the player stands inside, and IsCloudy reports whether a point lies under
 * any puff. CirrusLayer keeps five high sprites that drift with the world's cloud-layer wind and
 * are drawn with fog turned off, pulled in toward the camera. Both classes write positions to a
 * postcard buffer, and reading fills existing elements in the same order.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.Filing;
using Tao.OpenGl;
using System.Drawing;
using MonoSource;

namespace Proteus.World
{
	public class CloudMass
	{
		Vector2f mPos=Vector2f.Zero;
		public Vector2f Position { get {return mPos;} set {mPos=value;} }
		float mRadius=16f;
		TextureHandle mTexture;
		float mScale;
		public CloudMass(Vector2f pos, float rad)
		{
			mPos=pos;
			mRadius=rad;
			mScale=1f;
			mTexture=TextureLoader.Instance.Load("resources/bitmaps/cloudcircle.png");
			// Depth writes are turned off for this texture's blitter, so translucent quads drawn
			// later are not rejected by the depth of earlier ones.
			Batcher.Instance.Blitter(mTexture.crc).GlWriteToDepthBuffer=false;
		}

		internal void Update(float time, Vector2f wind, float worldSize, float cloudScale)
		{
			mScale=cloudScale;
			UpdatePosition(ref mPos,16f,time,wind, worldSize);
		}

		/// <summary>
		/// The wind move is time*wind. An axis that leaves [-margin, worldSize+margin] wraps by
		/// worldSize+2*margin. For example, with worldSize 256 and margin 16, x=-17 becomes 271. If
		/// repos is false, the whole move is undone on both axes.
		/// </summary>
		internal static void UpdatePosition(ref Vector2f pos, float margin, float time, Vector2f wind, float worldSize, bool repos=true)
		{
			Vector2f windMove=time*wind;
			pos+=windMove;
			float wrapSize=margin*2;
			if(pos.X<-margin) { if(repos) pos.X+=worldSize+wrapSize; else pos-=windMove; }
			else if(pos.X>worldSize+margin) { if(repos) pos.X-=worldSize+wrapSize; else pos-=windMove; }
			if(pos.Y<-margin) { if(repos) pos.Y+=worldSize+wrapSize; else pos-=windMove; }
			else if(pos.Y>worldSize+margin) { if(repos) pos.Y-=worldSize+wrapSize; else pos-=windMove; }
		}
		
		internal void Draw(float z, Vector3f playerPos, ColorF color)
		{
			float dist=0;
			// The drawn quad is 0.5 smaller than the radius CoversPos tests, and a zero or
			// negative size draws nothing.
			float scaledRadius=mRadius*mScale-0.5f;
			if(scaledRadius>0f)
				CloudLayer.DrawCloudQuad(mPos.X-scaledRadius,mPos.Y-scaledRadius,mPos.X+scaledRadius,mPos.Y+scaledRadius,z+dist,color, mTexture);
		}
		
		internal bool CoversPos(Vector2f pos)
		{
			// A zero or negative scale covers nothing. Otherwise the test is a strict
			// squared-distance check, so radius 10 at scale 1 covers points nearer than 10.5.
			float scaledRadius=mRadius*mScale;
			if(scaledRadius>0)
			{
				scaledRadius+=0.5f;
				return (mPos-pos).LengthSquared<scaledRadius*scaledRadius;
			}
			return false;
		}
	}
	
	public class CloudGroup
	{
		CloudMass[] mMasses;
		
		public CloudGroup(WwRandom rng, Vector2f startPos, Vector2f spreadDir)
		{
			// The six puffs get radii 10 to 15 and sit 6*i along spreadDir from startPos.
			int numCloudMasses=6;
			var positions=GeneratePositions(numCloudMasses,startPos,spreadDir);
			mMasses=new CloudMass[numCloudMasses];
			for(int i=0; i<numCloudMasses; i++)
			{
				mMasses[i]=new CloudMass(positions[i],10+i);
			}
		}

		Vector2f[] GeneratePositions(int numCloudMasses, Vector2f startPos, Vector2f spreadDir)
		{
			Vector2f[] ret=new Vector2f[numCloudMasses];
			for(int i=0; i<numCloudMasses; i++)
			{
				ret[i]=startPos+spreadDir*i*6;
			}
			return ret;
		}
		
		public void Update(float time, Vector2f wind, float worldSize, float cloudScale)
		{
			for(int i=0; i<mMasses.Length; i++)
				mMasses[i].Update(time, wind, worldSize, cloudScale);
		}

		public void Draw(Vector3f playerPos, float z, ColorF color)
		{
			for(int i=0; i<mMasses.Length; i++)
			{
				// Avoid drawing individual masses if one of them covers playerPos,
				// this means that presumably the player's in a real cloud.
				if(Math.Abs(playerPos.Z-z)>1f || !mMasses[i].CoversPos(playerPos.XY))
					mMasses[i].Draw(z, playerPos, color);
			}
		}
		
		public bool IsCloudy(Vector2f pos)
		{
			for(int i=0; i<mMasses.Length; i++)
			{
				if(mMasses[i].CoversPos(pos))
					return true;
			}
			return false;
		}

		/// <summary>
		/// Scale is not stored and is reapplied on the next Update. When reading, the count must
		/// not exceed the puff array's length.
		/// </summary>
		internal void ReadWritePostCardData(WwBuffer postcardBuffer, bool write)
		{
			if(write)
			{
				postcardBuffer.WriteByte((byte)mMasses.Length);
				foreach(var c in mMasses)
					postcardBuffer.WriteVec2f(c.Position);
			}
			else
			{
				var numMasses=postcardBuffer.ReadByte();
				for(int i=0; i<numMasses; i++)
					mMasses[i].Position=postcardBuffer.ReadVec2f();
			}
		}
	}

	public class CirrusLayer
	{
		const float cirrusSize=32f;
		const int numElements=5;
		/// <summary>
		/// Elements wrap only after a full sprite width has left the world.
		/// </summary>
		const float margin=cirrusSize;

		TextureHandle mTexture;
		class CirrusElement
		{
			public Vector3f mPos; /// Z == altitude
			public int mSpriteId;
			public CirrusElement(Vector3f pos, int spriteId) { mPos=pos; mSpriteId=spriteId; }
		}
		CirrusElement[] mElements=new CirrusElement[numElements];
		Vector3f mWindDir, mWindRight;
		GameWorld mWorld;

		public CirrusLayer(Vector3f windDir, GameWorld world)
		{
			mWorld=world;
			mWindDir=windDir;
			// Crossing with up gives the horizontal direction at right angles to the wind, which
			// is used to spread the sprites sideways.
			mWindRight=mWindDir.CrossProduct(Vector3f.UnitZ);
			mTexture=TextureLoader.Instance.Load("resources/bitmaps/cirrus.png");
			Batcher.Instance.Blitter(mTexture.crc).GlWriteToDepthBuffer=false;
			var cirrusYs=GenerateCirrusYs();
			float halfWorldSize=mWorld.WorldSize*0.717f;
			float xPos=mWorld.RNG.RandomInRange(-halfWorldSize,halfWorldSize);
			float separationMin=cirrusSize;
			float separationMax=cirrusSize*3;
			for(int i=0; i<numElements; i++)
			{
				// Each step is 32 to 96 units with a random sign, so x positions wander rather
				// than increase.
				xPos+=mWorld.RNG.RandomInRange(separationMin,separationMax)*mWorld.RNG.RandomSign();
				float y=cirrusYs[i];
				var pos=mWindRight*xPos+mWindDir*y;
				pos.Z=20;
				// Next(4) gives a sprite id from 0 to 3.
				mElements[i]=new CirrusElement(pos, ((MonoRandom)mWorld.RNG).Next(4));
			}
		}

		private List<float> GenerateCirrusYs()
		{
			List<float> ys=new List<float>();
			ys.Add(0);
			const int perlinLength=7;
			// With seven slots and WorldSize 256, the spacing is about 36.6, which gives
			// along-wind values from 0 to about 219.4.
			float spacing=(float)mWorld.WorldSize/perlinLength;
			for(int i=1; i<perlinLength; i++)
				ys.Add(ys[i-1]+spacing);

			// Two PickFromList calls, 7 minus 5, run before the first five entries are used.
			for(int i=0; i<perlinLength-numElements; i++)
				mWorld.RNG.PickFromList(ys,true);

			return ys;
		}
		
		public void Draw(Vector3f cameraPos, ColorF cirrusCol, ColorF skyCol)
		{
			// The flush before fog is disabled keeps already-queued geometry fogged.
			Batcher.Instance.Flush();
			Gl.glDisable(Gl.GL_FOG);
			for(int i=0; i<mElements.Length; i++)
			{
				var elemPos=mElements[i].mPos;
				
				Vector3f adjPos=(elemPos-cameraPos)*0.5f+cameraPos;
				// Horizontal distance from 0 to 64 maps to a factor from 1 to 0. Easing with
				// 1-(1-d)^2 turns 0.5 into 0.75, so altitude 20 becomes 15 and the colour leans
				// toward cirrusCol.
				float distFromCam=Utils.Lerp((elemPos-cameraPos).XY.Length,0,64,1,0,true);
				distFromCam=1-(1f-distFromCam)*(1f-distFromCam);
				adjPos.Z=elemPos.Z*distFromCam;
				var actualCol=Utils.Lerp(distFromCam,0,1,skyCol,cirrusCol,true);
				float scale=0.25f;
				adjPos-=cameraPos;
				// Only sprites above the camera are drawn. Their camera offset is shrunk to a
				// quarter, giving a 2 by 8 billboard.
				if(adjPos.Z>0)
				{
					adjPos*=scale;
					adjPos+=cameraPos;

					SimpleBB.Draw(actualCol,new Rectangle(i*64,0,64,256),mTexture,adjPos,cirrusSize*scale*0.25f,cirrusSize*scale,mWindRight,mWindDir);
					// Each sprite is flushed while fog is still off.
					Batcher.Instance.Flush();
				}
			}
			Gl.glEnable(Gl.GL_FOG);
		}

		internal void Update(float time)
		{
			for(int i=0; i<mElements.Length; i++)
			{
				var elemPos=mElements[i].mPos.XY;
				// Only X and Y drift, and the altitude is kept.
				CloudMass.UpdatePosition(ref elemPos, margin, time, mWorld.CloudLayer.WindDir*mWorld.CloudLayer.WindSpeed, mWorld.WorldSize);
				mElements[i].mPos.X=elemPos.X; mElements[i].mPos.Y=elemPos.Y;
			}
		}

		internal void ReadWritePostCardData(WwBuffer postcardBuffer, bool write)
		{
			if(write)
			{
				postcardBuffer.WriteByte((byte)mElements.Length);

				foreach(var c in mElements)
				{
					postcardBuffer.WriteVec3f(c.mPos);
					// The sprite id is written as a byte, and reading overwrites the first num
					// elements in order.
					postcardBuffer.WriteByte((byte)c.mSpriteId);
				}
			}
			else
			{
				var num=postcardBuffer.ReadByte();
				for(int i=0; i<num; i++)
				{
					mElements[i].mPos=postcardBuffer.ReadVec3f();
					mElements[i].mSpriteId=postcardBuffer.ReadByte();
				}
			}
		}
	}
}
