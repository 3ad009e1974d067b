/*
 * Models one aurora curtain as a strip of numElements points, whose sideways offset and height are
 * pushed around by a pool of travelling pulses. Update decays each element's values and advances
 * each pulse, reseeding any that have expired from the world RNG. It then adds the pulse's shape
 * into the elements and drifts the texture offset. Draw turns the elements into a chain of
 * textured quads between the static startX and endX, and records each element's position in mPos,
 * which is exposed through Elements. The per-element end fades are fixed once, at construction.
 */
using System;
using Jalromex.Maths;
using Jalromex.Core;

namespace Proteus.World
{
	public class AuroraCurtain
	{
		public const int	numElements = 120;
		private const int	numPulses = 15;
		
		public static float	startX;
		public static float	endX;
		
		private static float	curtainBaseHeight = 1f;
		private static float	maxMag = 10f;
		
		public Aurora		mAurora;
		private float		mStartX;
		private float		mStartY;
		private float		mStepY;
		private float		mHeightOffset;
		private float		mStartTexOffset;
		private string		mColName;
		
		private AuroraElement[]	mElements = new AuroraElement[numElements];
		internal AuroraElement[]	Elements
		{
			get { return mElements; }
		}
		
		private AuroraPulse[]	mPulses = new AuroraPulse[numPulses];
		
		public		AuroraCurtain(Aurora aurora, float x, float z, string colName)
		{
			mColName = colName;
			mAurora = aurora;
			mHeightOffset = z;

			float	overshoot = 64;

			mStartX = mAurora.World.WorldSize * 0.5f + x;
			mStartY = -overshoot;
			mStepY = (mAurora.World.WorldSize + overshoot * 2f) / (float)numElements;

			InitElements ();
			InitPulses ();
		}
		
		/// <summary>
		/// Builds a fade profile. The first 20% of elements get 0, the next 20% ramp from 0 to 1,
		/// the last 20% ramp from 1 to 0, and the rest get 1.
		/// </summary>
		public void InitElements()
		{
			float	endRegion = 0.2f;
			
			for(int i=0;i<numElements;i++)
			{
				float f = (float)i / (float)numElements;
				
				float v = 1f;
				if (f < endRegion)
				{
					v = 0f;
				}
				else if (f < endRegion*2f)
				{
					v = Utils.Lerp (f, endRegion, endRegion*2f, 0f, 1f, true);
				}
				else if (f > 1f - endRegion)
				{
					v = Utils.Lerp (f, 1f - endRegion, 1f, 1f, 0f, true);
				}
				
				// Eases the ramp as 1-(1-v)^2. For example, f=0.3 gives v=0.5 and then 0.75, so
				// the fade rises quickly and then levels off.
				v = 1f - v;
				v = v * v;
				v = 1f - v;
				
				mElements[i].mEndFade = v;
			}
		}
		
		
		private void	PreupdateElement(ref AuroraElement elem, int numFrames, float time)
		{
		}
		
		
		private void InitPulses()
		{
			for (int idx = 0; idx < numPulses; idx++)
			{
				mPulses[idx] = new AuroraPulse();
			}
		}


		public void		Draw()
		{
			Vector3f	lookAt = mAurora.World.Player.Position;
			Vector3f	midPoint = mAurora.World.GetWorldCentre();
			Vector3f	axis = midPoint - lookAt;
			// This works out to 0.75 × (player position − world centre), flattened to the
			// horizontal. The curtain therefore follows three quarters of the player's movement,
			// which keeps it looking distant.
			Vector3f	offset = axis * 0.25f + lookAt - midPoint;
			offset.Z = 0f;
			Vector3f	right = -mAurora.World.Player.RightVec.CrossProduct (mAurora.World.Player.AheadVec);
			
			ColorF	col = mAurora.World.ClutManager.GetColor (mColName);
			// Alpha is 35% of the aurora brightness, so with additive blending the curtain fades
			// out completely at zero brightness.
			col.A = 0.35f * mAurora.AuroraBrightness;
			
			int		texWidth = 128;
			
			System.Drawing.Rectangle	tc = new System.Drawing.Rectangle((int) (mStartTexOffset * texWidth), 0, texWidth, texWidth);
			
			// Brightness from 0.01 to 0.85 maps to 0..1 and is then squared. For example, 0.43
			// gives 0.5 and then 0.25, so the curtains grow taller slowly at first.
			float	brightnessFactor = Utils.Lerp (mAurora.AuroraBrightness, 0.01f, 0.85f, 0f, 1f, true);
			brightnessFactor = brightnessFactor*brightnessFactor;
			
			float	baseHeight = mAurora.World.CloudLayer.GetCloudLayerTop() + curtainBaseHeight;
			
			Vector3f	oldPos = CalcPos (0, baseHeight);
			Vector3f	oldUp = CalcUp(0, right);
			
			for (int i = 0; i < numElements; i++)
			{
				Vector3f	pos = CalcPos (i, baseHeight);
				Vector3f	up = CalcUp(i, right);
				up *= brightnessFactor;
				
				// Element 0 only seeds oldPos and oldUp. Each later element closes one quad back
				// to the element before it.
				if (i > 0)
				{
					// Update rect
					tc.Width = texWidth/2;
					// Each quad steps half a texture width along the texture, wrapping once past a
					// full width. From 0 it goes 64, 128, 192, which wraps to 64.
					tc.X += tc.Width;
					if (tc.X > texWidth)
					{
						tc.X -= texWidth;
					}
						
					// Check if not too small
					if (oldUp.Z > 0.001f && up.Z > 0.001f)
					{
						// Draw quad
						Vector3f	br = offset + oldPos + oldUp;
						// The top corners use the up vectors and the bottom corners the base
						// positions, so each quad spans from the previous element to this one.
						Vector3f	tr = offset + pos + up;
						Vector3f	tl = offset + pos;
						Vector3f	bl = offset + oldPos;
						
						SimpleBB.Draw(col, tc, mAurora.Texture, br, tr, tl, bl);
					}
				}
				
				oldPos = pos;
				oldUp = up;
				
				mElements[i].mPos = pos;
				
			}
		}
		
		/// <summary>
		/// The height is 15 plus 15 times the element's |mHeight|, scaled by its end fade, then
		/// dropped by 0.15 on Y. With mHeight 0 and fade 1 this gives 15 along camUp.
		/// </summary>
		private Vector3f	CalcUp(int i, Vector3f camUp)
		{
			// Could optimise here... :(
			return camUp * ((15f + Math.Abs (mElements[i].mHeight) * 15f) * mElements[i].mEndFade) - Vector3f.UnitY * 0.15f;
		}
		
		private Vector3f	CalcPos(int i, float baseHeight)
		{
			// Dividing by Length−1 lands the last element exactly on endX.
			float	f = (float)i / (float)(mElements.Length -1);
			
			float	x = Utils.Lerp (startX, endX, f);
			
			float	s = (f - 0.5f) * 2f;		// In range -1 to +1 inclusive
			s *= s;											// In range 0 to 1 (s-shaped)
			
			// At the middle (s=0), y is 96 − 3·mX, so it sways with the pulses. At the ends (s=1),
			// y is fixed at 36.
			float	y = 96 - s * 60 - mElements[i].mX*3f * (1f - s);
			
			// At the ends z is 0, and at the middle it is baseHeight + 2·mHeightOffset. The
			// curtain therefore arches up from the horizon.
			float	z = (1f - s) * (mHeightOffset + baseHeight + (1f - s) * mHeightOffset);
			
			return new Vector3f(x, y, z-0.15f);
		}
		
		
		internal void Update(float time, int myIndex)
		{
			// Decay velocities
			for (int i = 0; i < numElements; i++)
			{
				// The values decay by a fixed factor on each call, whatever the time step, so the
				// elements mostly reflect this call's pulse input.
				mElements[i].mHeight *= 0.1f;
				mElements[i].mX *= 0.1f;
			}

			// Update pulses
			WwRandom	rng = mAurora.World.RNG;

			for (int idx = 0; idx < numPulses; idx++)
			{
				AuroraPulse	p = mPulses[idx];
				
				// An expired or finished pulse is reseeded at once and then applied within the
				// same call.
				if (!p.Update (time))
				{
					p.Set (rng.RandomInRange (-120f,    0f),			// Start Pos			(degrees)
						   rng.RandomInRange (3.5f,  10.5f) * rng.RandomSign(),		// Height		(xy) velocity
						   rng.RandomInRange (30f,    90f) * 3f,		// Half-Width			(degrees)
						   rng.RandomInRange (40f,    70f),		// Speed				(degrees per second)
						   rng.RandomInRange (1f,     16f));			// MaxLife				(seconds)
				}
					   
				// Apply pulse
				for (int i = 0; i < numElements; i++)
				{
					// The element index is used as the pulse's position in degrees. Pulses start
					// between −120 and 0 and finish beyond 120 plus their half-width, so they
					// sweep across all the elements.
					float	vel = p.GetValue(i * 1f);
					
					float	d = Utils.Lerp ((float)i, 0f, (float)numElements, 0f, 1f, true);
					// The weight grows with the square of the element index. Element 0 gets none
					// and element 60 gets a quarter, so the start of the curtain stays steadier.
					vel *= d * d;
					
					mElements[i].mX += vel;
					mElements[i].mHeight += vel;
				}
				
				mStartX += p.GetValue (0f) * time * 0.5f;
				// The texture offset drifts with the pulse value at position 0 and is wrapped back
				// into −1..1.
				mStartTexOffset += p.GetValue(0f) * time * 0.3f;
				while (mStartTexOffset < -1f)
				{
					mStartTexOffset += 1f;
				}
				while (mStartTexOffset > +1f)
				{
					mStartTexOffset -= 1f;
				}
			}


			// Affect nearby curtains

			for (int c = 0; c < mAurora.Curtains.Count; c++)
			{
				if (c != myIndex)	// Can't affect yourself...
				{
					for (int e = 0; e < mElements.Length; e++)
					{
						float	affect = 0;
						int		sign = Math.Sign (affect);
						
						float	mag = Utils.Lerp (Math.Abs (affect), 2, 7, 0, maxMag, true);
						
						mElements[e].mX -= mag * sign * time;
					}
				}
			}

		}
	}
}
