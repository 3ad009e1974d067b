/*
 * Drives a sky effect made of three textured curtains. The constructor loads the shared texture,
 * sets the static X span used by every AuroraCurtain and places the three curtains. Update works
 * out a brightness from how close it is to midnight and from a smoothed control value, then
 * advances each curtain and cues the audio. Draw renders the curtains additively, with depth and
 * fog switched off, and then restores the usual render state. Each curtain reads the brightness
 * back while drawing, so Update must run before Draw in a frame.
 */
using System.Collections.Generic;
using Jalromex.Maths;
using Jalromex.Filing;
using Jalromex.Core;
using Jalromex.Drawing;

namespace Proteus.World
{
	public class Aurora
	{
		private TextureHandle mTexture;
		public TextureHandle Texture
		{
			get
			{
				return mTexture;
			}
		}
		
		private List<AuroraCurtain>	mCurtains;
		public List<AuroraCurtain> Curtains
		{
			get { return mCurtains; }
		}
		
		private float			mAuroraBrightness;
		public float		AuroraBrightness
		{
			get { return mAuroraBrightness; }
		}

		private float			mAuroraBrightnessControl;
		private float			mAuroraBrightnessControlTarget;
		
		public float		AuroraBrightnessControlTarget
		{
			get { return mAuroraBrightnessControlTarget; }
			set { mAuroraBrightnessControlTarget = value; }
		}

		
		private GameWorld		mWorld;
		public GameWorld	World
		{
			get { return mWorld; }
		}
		
		private bool			mVisible;

		public		Aurora(GameWorld world)
		{
			mTexture = TextureLoader.Instance.Load ("resources/bitmaps/aurora.png");
			
			mWorld = world;
			
			// These fields are static, so every curtain shares them; the span runs 32 units past
			// both edges of the world.
			AuroraCurtain.startX = -32;
			AuroraCurtain.endX = world.WorldSize + 32;
			
			mCurtains = new List<AuroraCurtain>();
			mCurtains.Add (new AuroraCurtain (this, -20f, 0f, RandomAuroraColour ()));
			mCurtains.Add (new AuroraCurtain (this, 0, 3f, RandomAuroraColour ()));
			mCurtains.Add (new AuroraCurtain (this, 20f, 7f, RandomAuroraColour ()));
		}

		private string		RandomAuroraColour()
		{
			// The colour name gets a number appended, drawn from the world RNG.
			return "cel_aurora" + mWorld.RNG.Next(1,3); 
		}

		internal void Update(float time)
		{
			float	night = mWorld.CelestialSphere.GetHoursAwayFromMidnight();
			
			// Maps hours away from midnight onto 0..1, clamped. Within 4.5 hours of midnight the
			// aurora is at full strength, and beyond 5.5 hours it is gone; 5 hours gives 0.5.
			float	brightness = Utils.Lerp (night, 5.5f, 4.5f, 0f, 1f, true);
			
			// During the winter aurora ending, once the player has begun floating away, the
			// control is forced to full whatever the target says.
			if (World.CurrentSeason == Seasons.Winter && mWorld.EndingEvent == EndingEvent.Aurora && mWorld.Player.FloatingAwayBegun())
			{
				mAuroraBrightnessControl = 1;
			}
			else
			{
				// In every other case the control eases toward the target set from outside.
				Utils.StepTowards (ref mAuroraBrightnessControl, mAuroraBrightnessControlTarget, 0.1f, 0.1f, time);
			}

			mAuroraBrightness = brightness * mAuroraBrightnessControl;
			mVisible = mAuroraBrightness > 0f;
			
			// From autumn onward the curtains keep animating even while dark, so their motion is
			// already under way when they fade in.
			if (mVisible || mWorld.CurrentSeason >= Seasons.Autumn)
			{
				for (int idx = 0; idx < mCurtains.Count; idx++)
				{
					// Time is slowed tenfold. The index is passed so the curtain can skip itself
					// when it looks at its neighbours.
					mCurtains[idx].Update(time * 0.1f, idx);
				}
				
				if (mVisible)
				{
					DoAudioCues (mAuroraBrightness, time);
				}
			}
		}
		
		private void DoAudioCues(float activation, float time)
		{
			// Head tilt from 0 to 1.5 maps to 0..1. At full tilt with activation 1, the plain cue
			// plays at 0.5 and the look-up cue at 1.
			float	heavyLook = Utils.Lerp (mWorld.Player.HeadTiltAngle, 0f, 1.5f, 0f, 1f, true);
			
			mWorld.AudioManager.Cue ("aurora",	activation * (1f - heavyLook * 0.5f));
			mWorld.AudioManager.Cue ("aurora_lookup",	activation * heavyLook);
		}
		
		
		public void Draw()
		{
			if (!mVisible)
			{
				return;
			}
			
		  	// Pending geometry is flushed first so that it is drawn under the old projection and
		  	// blend state.
		  	World.TxRenderer.Camera.SetUpProjectionNearAndFar(0.1f, 400);
			Batcher.Instance.Flush ();
			
			// Additive blending with depth testing and depth writes off lets the curtains overlap
			// and glow without hiding each other.
			Tao.OpenGl.Gl.glBlendFunc (Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE);
			
			Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_FOG);
			Tao.OpenGl.Gl.glDisable(Tao.OpenGl.Gl.GL_DEPTH_TEST);
			
			Tao.OpenGl.Gl.glDepthMask (false);
			
			for (int c = 0; c < mCurtains.Count; c++)
			{
				mCurtains[c].Draw();
			}
			
			// Flushes again so the curtain quads are submitted while the additive state is still
			// set, before it is reset below.
			Batcher.Instance.Flush ();
			
			World.TxRenderer.Camera.SetUpProjectionNearAndFar();
			Tao.OpenGl.Gl.glDepthMask (true);
			Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_DEPTH_TEST);
			Tao.OpenGl.Gl.glEnable(Tao.OpenGl.Gl.GL_FOG);
			Tao.OpenGl.Gl.glBlendFunc(Tao.OpenGl.Gl.GL_SRC_ALPHA, Tao.OpenGl.Gl.GL_ONE_MINUS_SRC_ALPHA);
			Tao.OpenGl.Gl.glClear(Tao.OpenGl.Gl.GL_DEPTH_BUFFER_BIT);
		}
		
	}
}
