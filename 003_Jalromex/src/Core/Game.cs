using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using SdlDotNet;
using SdlDotNet.Core;
using SdlDotNet.Graphics;
using SdlDotNet.Audio;
using SdlDotNet.Input;
using Tao.OpenGl;
using Jalromex.Drawing;
using Jalromex;
using Jalromex.Filing;
using Jalromex.Debugging;
using Jalromex.Input;
using System.Linq;
using System.Drawing.Imaging;
using System.Drawing;

namespace Jalromex.Core
{
	/// <summary>
	/// Provides a base class for classes that drive games. This class handles the basic event 
	/// loop for the game, driving the Update and Render methods etc.
	/// </summary>
	public abstract class Game : Program
	{
		// the list of supported screen-modes
		private Size[] 			mSupportedScreenModes = null;

		// the index into the screen mode list that is currently in use
		private int 			mCurrentFullscreenModeIdx = -1;

		// the minimum width the screen can get to; below that things just get too vague for my purposes
		private int 			mScreenWidthMin = 320;

		// the minimum height the screen can get to; below that things just get too vague for my purposes
		private int 			mScreenHeightMin = 240;

		// the width of the device screen (used for reset-ing mode, video-mode changes etc)
		private int 			mScreenWidth = 960;

		// the height of the device screen (used for reset-ing mode, video-mode changes etc)
		private int 			mScreenHeight = 600;

		// the width of the viewport this surface represents - this is what you use for drawing, the size of the 'canvas' if you like
		private int 			mViewportWidth = 960;

		// the height of the viewport this surface represents - this is what you use for drawing, the size of the 'canvas' if you like
		private int 			mViewportHeight = 600;

		// the x-offset of this viewport from the screen edge, take into account when drawing...
		private int 			mViewportOffsetX = 0;

		// the y-offset of the viewport from the bottom of the screen
		private int 			mViewportOffsetY = 0;

		// we don't want to forget old window sizes, so we store them away...
		private int 			mStoredWindowScreenWidth = 960;

		// ... here!
		private int 			mStoredWindowScreenHeight = 600;

		// whether the viewport size is locked or follows the screen size
		private bool 			mLockViewportSize = true;

		// whether to show debug graphics or not
		private bool			mShowDebugGraphics = true;

		// mouse data
		private static MouseStateRecorder 			mMouse = new MouseStateRecorder();
		
		// keyboard data
		private static KeyboardStateRecorder 		mKeyboard = new KeyboardStateRecorder();
		private static Jalromex.Input.Controller360 mJoy1;
		private static Jalromex.Input.Controller360 mJoy2;
		private static Jalromex.Input.Controller360 mJoy3;
		private static Jalromex.Input.Controller360 mJoy4;

		private ModLookup 		mModLookup = null;
		private bool 			mPreviousFullscreen;
		private bool 			mFullscreen;
		private bool 			mResizeable;
		private bool 			mQuit = false;

		// the local Static instance
		private static Game 	mInstance = null;

		/// <summary>
		/// Updating the time each frame to indicate how long the program has been running.
		/// </summary>
		protected static TickEventArgs 			mTickArgs;

		// the sub-folder where screenshots are saved
		private string mScreenshotSubfolder = "Screenshots";

		// the command line arguments as passed in
		protected string[] 			mCommandLineArguments;
		private float 				mGlobalGameTime = 0f;

		/// <summary>
		/// The title we show in the title bar
		/// </summary>
		public 	abstract string Title { get; }

		/// <summary>
		/// Gets the list of supported screen modes.
		/// </summary>
		/// <value>An array containing the supported screen modes.</value>
		public Size[] SupportedScreenModes
		{
			get
			{
				return mSupportedScreenModes;
			}
		}

		/// <summary>
		/// Gets or sets the index of the fullscreen mode.
		/// </summary>
		/// <value>The index of full screen mode.</value>
		public int CurrentFullscreenModeIdx
		{
			get
			{
				return mCurrentFullscreenModeIdx;
			}

			set
			{
			    // Values at or past the end wrap to 0. Negative values are stored as given, and
			    // ApplyFullScreen treats them as "none chosen".
			    if(value < mSupportedScreenModes.Length)
				{
					mCurrentFullscreenModeIdx	= value;
				}
				else
				{
					mCurrentFullscreenModeIdx	= 0;
				}
			}
		}

		/// <summary>
		/// Gets the selected fullscreen mode.
		/// </summary>
		/// <value>The selected fullscreen mode.</value>
		public Size SelectedFullScreenMode
		{
			get
			{
				// The index must point into the mode list; -1 or an empty list throws here.
				return mSupportedScreenModes[mCurrentFullscreenModeIdx];
			}
		}

		/// <summary>
		/// Gets or sets the game data location.
		/// </summary>
		/// <value>The game data location.</value>
		public string GameDataLocation { get; set; }
		
		/// <summary>
		/// The extra screenshot info. Use this kind of like a phone-number, where the settings can only be accessed
		/// if you know the number, so to speak.
		/// </summary>
		public string ExtraScreenshotInfo { get; set; }
	
		/// <summary>
		/// Gets or sets the image format in which to save out the screenshot images.
		/// </summary>
		public ImageFormat ScreenshotImageFormat { get; set; }

		/// <summary>
		/// Get the singleton local static instance
		/// </summary>
		public static Game Instance
		{
			get
			{
				return mInstance;
			}
		}

		/// <summary>
		/// Sets the minimum width of the screen (for resizing).
		/// </summary>
		/// <value>The screen width min.</value>
		public int ScreenWidthMin
		{
			set
			{
				mScreenWidthMin = value;
			}
		}
		
		/// <summary>
		/// Sets the minimum height of the screen (for resizing).
		/// </summary>
		/// <value>The screen height min.</value>
		public int ScreenHeightMin
		{
			set
			{
				mScreenHeightMin = value;
			}
		}

		/// <summary>
		/// Gets the width of the screen.
		/// </summary>
		/// <value>The width of the screen.</value>
		public int ScreenWidth
		{
			get
			{
				return mScreenWidth;
			}
		}

		/// <summary>
		/// Gets the height of the screen.
		/// </summary>
		/// <value>The height of the screen.</value>
		public int ScreenHeight
		{
			get
			{
				return mScreenHeight;
			}
		}

		/// <summary>
		/// Gets the width of the viewport.
		/// </summary>
		/// <value>The width of the viewport.</value>
		public int ViewportWidth
		{
			get
			{
				return mViewportWidth;
			}			
		}

		/// <summary>
		/// Gets the height of the viewport.
		/// </summary>
		/// <value>The height of the viewport.</value>
		public int ViewportHeight
		{
			get
			{
				return mViewportHeight;
			}
		}

		/// <summary>
		/// Gets the x offset of the viewport (from the left of the screen)
		/// </summary>
		/// <value>The viewport offset X.</value>
		public int ViewportOffsetX
		{
			get
			{
				return mViewportOffsetX;
			}
		}

		/// <summary>
		/// Gets the y offset of the viewport from the bottom of the screen.
		/// </summary>
		/// <value>The viewport offset Y.</value>
		public int ViewportOffsetY
		{
			get
			{
				return mViewportOffsetY;
			}
		}

		/// <summary>
		/// Gets the state of the mouse.
		/// </summary>
		/// <value>The mouse.</value>
		public static MouseStateRecorder Mouse
		{
			get
			{
				return mMouse;
			}
		}

		/// <summary>
		/// Gets the state of the keyboard.
		/// </summary>
		/// <value>The keys.</value>
		public static KeyboardStateRecorder Keys
		{
			get
			{
				return mKeyboard;
			}
		}

		public static Jalromex.Input.Controller360 Joy1 { 	get { return mJoy1; } }
		public static Jalromex.Input.Controller360 Joy2 { 	get { return mJoy2; } }
		public static Jalromex.Input.Controller360 Joy3 { 	get { return mJoy3; } }
		public static Jalromex.Input.Controller360 Joy4 { 	get { return mJoy4; } }
	
		public static void Init360Controllers()
		{
			try
			{
				mJoy1 = new Jalromex.Input.Controller360( 0 );
				mJoy2 = new Jalromex.Input.Controller360( 1 );
				mJoy3 = new Jalromex.Input.Controller360( 2 );					
				mJoy4 = new Jalromex.Input.Controller360( 3 );			
			}
			catch
			{
			}
		}
		/// <summary>
		/// Gets the mod lookup for this game
		/// </summary>
		/// <value>The mod lookup.</value>
		public ModLookup ModLookup
		{
			get
			{
				return mModLookup;
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the game's screen is fullscreen or not.
		/// </summary>
		public bool Fullscreen
		{
			get
			{
				return mFullscreen;
			}

			set
			{
				// The old value is kept so ApplyFullScreen can tell a switch from windowed apart
				// from one made while already fullscreen.
				mPreviousFullscreen = mFullscreen;
				mFullscreen = value;
				ApplyFullScreen();
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether the game's screen is resizeable or not.
		/// </summary>
		/// <value/>
		public bool Resizeable
		{
			get
			{
				return mResizeable;
			}

			set
			{
				mResizeable = value;
				// As in ResetVideoMode: a resizeable screen's viewport follows its size.
				mLockViewportSize = !mResizeable;
			}
		}

		/// <summary>
		/// Gets or sets a viewport size lock, beware this is a mirror of itslef is the game was not ran in resizeable mode.
		/// </summary>
		public bool LockViewportSize
		{
			get
			{
				return mLockViewportSize;
			}

			set
			{
				mLockViewportSize = value;
			}
		}
		
		/// <summary>
		/// Gets the tick event args - don't forget to check if this is not null before using - can be null if not set.
		/// </summary>
		public static TickEventArgs TickArgs
		{
			get
			{
				return mTickArgs;
			}
		}

		/// <summary>
		/// Initial and construct a backdrop
		/// </summary>
		public Game() : base()
		{
			// Only one Game may exist; a second construction throws before any state is touched.
			if (mInstance != null)
			{
				throw new Exception("Only allowed one Game.");
			}

			mInstance = this;

			// Controller creation failures are swallowed. Fields not yet assigned stay null, and
			// the pad accessors below then return false or zero.
			Init360Controllers();

	

			GameDataLocation = ".";

			// Number and date formatting on this thread no longer depend on the user's locale; for
			// example, the decimal separator is always a dot.
			Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;

			ScreenshotImageFormat = ImageFormat.Jpeg;

			mModLookup = new ModLookup();
		}
		
		public void Run()
		{		
			Run(null);
		}

		/// <summary>
		/// Run the game. Call this after initialising parameters
		/// </summary>
		public void Run(string[] args)
		{
			mCommandLineArguments = args;

			// Modes are enumerated before Initialise, so overrides can already use
			// SupportedScreenModes.
			EnumerateVideoModes();
			Initialise();

			// Handlers must be attached before Events.Run, which drives the loop.
			Events.Quit += new EventHandler<QuitEventArgs>(this.Quit);
			Events.Tick += new EventHandler<TickEventArgs>(OnTick);
			Events.VideoResize += new EventHandler<VideoResizeEventArgs>(OnResize);

			// Run the game at 60 fps
			Events.Fps = 60;
			Events.TargetFps = 60;
			Events.Run();
		}
		
		/// <summary>
		/// Tells the mainloop the videomode needs to be reset.
		/// </summary>
		/// <param name="screenWidth">Screen width.</param>
		/// <param name="screenHeight">Screen height.</param>
		public void ResetVideoMode(int screenWidth, int screenHeight)
		{
			ResetVideoMode(screenWidth, screenHeight, mFullscreen, mResizeable);
		}

		/// <summary>
		/// Tells the mainloop the videomode needs to be reset.
		/// </summary>
		/// <param name="screenWidth">Screen width.</param>
		/// <param name="screenHeight">Screen height.</param>
		/// <param name="fullscreen">If set to <c>true</c> fullscreen.</param>
		/// <param name="resizeable">If set to <c>true</c> resizeable.</param>
		protected void ResetVideoMode(int screenWidth, int screenHeight, bool fullscreen, bool resizeable)
		{
			mScreenHeight 	= screenHeight;
			mScreenWidth 	= screenWidth;
			
			// Only windowed sizes are remembered, so leaving fullscreen can restore them.
			if(fullscreen == false)
			{
				mStoredWindowScreenHeight = mScreenHeight;
				mStoredWindowScreenWidth  = mScreenWidth;
			}
			
			mViewportWidth = mScreenWidth;
			mViewportHeight = mScreenHeight;
			mFullscreen = fullscreen;
			mResizeable = resizeable;
			// Resizeable modes unlock the viewport so it tracks the window; fixed modes keep it
			// locked.
			mLockViewportSize = !mResizeable;
			SetVideoMode();		
		}

		/// <summary>
		/// Initialise all main-loop stuff, like audio system, atari joystick, etc.
		/// </summary>
		virtual public void Initialise()
		{
			Mixer.Initialize();
		}	

		/// <summary>
		/// Enumerates the video modes. 
		/// </summary>
		private void EnumerateVideoModes()
		{
			List<Size> sizes = new List<Size>( Video.ListModes() );

			// Remove all sizes with a width less than 800
			for ( int i = sizes.Count-1; i >= 0; i-- )
			{
				if ( sizes[i].Width < 800 )
				{
					sizes.RemoveAt(i);
				}
			}
			
			mSupportedScreenModes = sizes.ToArray();

			// The last remaining mode is the default. If no mode is 800 or wider, this is -1.
			mCurrentFullscreenModeIdx = mSupportedScreenModes.Length - 1;
		}
		
		/// <summary>
		/// Handles the resize event
		/// </summary>
		/// <param name="args">The Video resizer argurments.</param>
		virtual protected void OnResize(object sender, VideoResizeEventArgs args)
		{
			// The requested size is clamped to at least the minimum and at most the primary
			// screen's working area. A 200x150 request becomes 320x240 with the default minimums.
			mScreenWidth = System.Math.Max(mScreenWidthMin, args.Width);
			mScreenHeight = System.Math.Max(mScreenHeightMin, args.Height);

			mScreenWidth = System.Math.Min(mScreenWidth, Screen.PrimaryScreen.WorkingArea.Width);
			mScreenHeight = System.Math.Min(mScreenHeight, Screen.PrimaryScreen.WorkingArea.Height);

			// Only windowed sizes are stored; resizes while fullscreen leave the remembered window
			// size alone.
			if(mFullscreen == false)
			{
				mStoredWindowScreenWidth = mScreenWidth;
				mStoredWindowScreenHeight = mScreenHeight;
			}
			
			SetVideoMode();
		}

		
		/// <summary>
		/// Shutdown all main-loop stuff
		/// </summary>
		virtual public void Shutdown()
		{
			// Implement any game-specific shutdown functionality
		}
		
		/// <summary>
		/// Handles the quitting of program.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void Quit(object sender, QuitEventArgs e)
		{
			Quit();
		}

		/// <summary>
		/// Provides a generic function for quitting at any point during the program.
		/// </summary>
		public void Quit()
		{
			Shutdown();
			mQuit = true;
			Events.QuitApplication();		
		}

		/// <summary>
		/// Function for setting the video modes, GL state, window-title-bars etc
		/// </summary>
		protected void SetVideoMode()
		{			
			Video.SetVideoMode(
				mScreenWidth,
				mScreenHeight,
				32,
				!mFullscreen && mResizeable,
				true,
				mFullscreen,
				true,
				true			
			);

			// In fullscreen the real surface size is read back, since it may differ from the
			// requested one.
			if(mFullscreen == true)
			{
				mScreenWidth = Video.Screen.Width;
				mScreenHeight = Video.Screen.Height;
			}

			Console.WriteLine(
				"Changing video mode to " 
				+ mScreenWidth 
				+ "x" 
				+ mScreenHeight 
				+ " 32 bit"
				+ (mFullscreen ? " fullscreen" : "")
				+ ".");
			
			// GL setup must follow the mode change, because the viewport depends on the new screen
			// size.
			GLSetup();

			// The caption is set again after every mode change.
			Video.WindowCaption = Title;

			// Listeners are told only after the viewport and caption are updated.
			if(Program.OnVideoResize != null)
			{
				Program.OnVideoResize();			
			}
		}
		
		/// <summary>
		/// GL setup.
		/// </summary>
		virtual public void GLSetup()
		{
			GLSurface.Mode2D = true;

			// An unlocked viewport follows the screen size, which makes both offsets 0.
			if(mLockViewportSize == false)
			{
				mViewportWidth = ScreenWidth;
				mViewportHeight = ScreenHeight;
			}
			
			int w = mViewportWidth;
			int h = mViewportHeight;
			
			int halfScreenWidth = ScreenWidth / 2;
			int halfScreenHeight = ScreenHeight / 2;
			
			// This centres the viewport on the screen. A 1280x800 screen with a 960x600 viewport
			// gives offsets 160,100.
			mViewportOffsetX = halfScreenWidth - (w/2);
			mViewportOffsetY = halfScreenHeight - (h/2);

			Console.WriteLine(
				"Setting viewport at " 
				+ mViewportOffsetX 
				+ "," 
				+ mViewportOffsetY 
				+ " with size " 
				+ w 
				+ "," 
				+ h 
				+ ".");
			
			string s = Gl.glGetString( Gl.GL_EXTENSIONS );
			Console.WriteLine( s );

			int[] maxT = new int[1];
			Gl.glGetIntegerv(Gl.GL_MAX_TEXTURE_UNITS_ARB, maxT);
			int maxTexUnits = maxT[0];
			Console.WriteLine("Texture Units available = " + maxTexUnits.ToString() );

			// Set the viewport
			Gl.glViewport(mViewportOffsetX, mViewportOffsetY, w, h);
		}
		
		/// <summary>
		/// Main tick Update function for logic processing.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="args"></param>
		private void OnTick(object sender, TickEventArgs args)
		{
			// Once Quit() has set mQuit, remaining ticks do nothing.
			if(mQuit)
			{
				return;
			}

			// This runs before the keyboard update, so F9 is checked against the state recorded on
			// the previous tick.
			HandleScreenshots();

			mTickArgs = args;
			
            // This accumulates the seconds of every processed tick; ticks after quitting are not
            // counted.
            mGlobalGameTime += mTickArgs.SecondsElapsed;

			//  update input processors
			mMouse.Update();

			// update the viewport-offsets into the rec so we can access it easily from the game
			mMouse.X += mViewportOffsetX;
			mMouse.Y += mViewportOffsetY;

			mKeyboard.Update();

			// A pad that was not found stays null and is not updated.
			if(mJoy1!=null) {
				mJoy1.Update();
				if(mJoy2!=null) mJoy2.Update();
				if(mJoy3!=null) mJoy3.Update();
				if(mJoy4!=null) mJoy4.Update();
			}

			float seconds = args.SecondsElapsed;


			// This sets the field directly, not the Fullscreen property, so mPreviousFullscreen
			// keeps whatever value it last had.
			if(mKeyboard.KeyHeld(Key.RightAlt) || mKeyboard.KeyHeld(Key.LeftAlt))
			{
				if(mKeyboard.KeyJustPressed(Key.Return))
				{
					mFullscreen = !mFullscreen;
					ApplyFullScreen();
				}
			}

			
			Update(seconds);

			// Update may call Quit(); rendering is then skipped for this tick.
			if(mQuit)
			{
				return;
			}

			PreRender();
			
			Render();
			
			PostRender();
		}

		public string[] GetResolutionStrings()
		{
			string[] res = new string[ mSupportedScreenModes.Length ];

			for(int i=0; i<res.Length; i++)
			{
				res[i] = mSupportedScreenModes[i].Width + "x" + mSupportedScreenModes[i].Height;
			}

			return res;
		}

		
		/// <summary>
		/// Applies the full screen settings.
		/// </summary>
		private void ApplyFullScreen()
		{
			// Subclass settings are applied first, before the mode is chosen and set.
			UpdateSettings();

			if(mFullscreen == true)
			{
				// The window size is stored only when coming from windowed mode, so a
				// fullscreen-to-fullscreen change does not overwrite it.
				if(mPreviousFullscreen == false)
				{
					mStoredWindowScreenWidth = mScreenWidth;
					mStoredWindowScreenHeight = mScreenHeight;
				}

				// A negative index means no mode was picked, so the last supported mode is used.
				if(CurrentFullscreenModeIdx<0)
				{
					CurrentFullscreenModeIdx = mSupportedScreenModes.Length - 1;
				}

				mScreenWidth = SelectedFullScreenMode.Width;
				mScreenHeight = SelectedFullScreenMode.Height;
			}
			else
			{
				// Leaving fullscreen restores the last remembered window size.
				mScreenWidth = mStoredWindowScreenWidth;
				mScreenHeight = mStoredWindowScreenHeight;
			}

			SetVideoMode();
		}     


		// UPDATE FUNCTIONS MOVED HERE TO FACILITATE TIMER CLASS (NOT TOTALLY SURE WHAT'S GOING ON HERE)
		virtual protected void UpdateSettings()
		{
			// none so far
		}

		virtual public void Update(float time)
		{
		}

		/// <summary>
		/// Main tick Render loop for all gfx drawing.
		/// </summary>
		virtual public void Render()
		{			
		}

		virtual protected void PreRender()
		{			
			// Clear the RenderTarget's buffer
			Gl.glDepthMask(true);	
			// Depth-buffer clears respect the depth mask, so the mask is turned on first or the
			// depth buffer would keep old values.
			Gl.glClear(Gl.GL_COLOR_BUFFER_BIT | Gl.GL_DEPTH_BUFFER_BIT);
		}

		
		/// <summary>
		/// Main post-handle for drawing. After gfx drawing.
		/// </summary>
		virtual protected void PostRender()
		{
			if(mShowDebugGraphics)
			{
				// Debug overlays are drawn after Render so they sit on top, and before the swap so
				// they show this frame.
				VectorRenderer.Render();
				DebugText.Render();
			}
			
			// run finish-drawing at very end
			Video.GLSwapBuffers();
		}

		/// <summary>
		/// If true, then the game will render its debug graphics (used in wireframe view, etc). Set
		/// to false to turn off. Useful for debugging one specific thing.
		/// </summary>
		public bool ShowDebugGraphics
		{
			get
			{
				return mShowDebugGraphics;
			}
			set
			{
				mShowDebugGraphics = value;
			}
		}
		
		/// <summary>
		/// Gets the global game time (that is, the time counter for the game, as it ticks from frame to frame)
		/// </summary>
		public float GlobalGameTime
		{
			get
			{
				return mGlobalGameTime;
			}
		}
		
		/// <summary>
		/// Gets or sets the screenshot sub-folder, which by default is Screenshots
		/// </summary>
		public string ScreenshotSubfolder
		{
			get
			{
				return mScreenshotSubfolder;
			}
			set
			{
				mScreenshotSubfolder = value;
			}
		}
		
		// deployable function that should be called in Update() to determine if a screenshot is required...
		protected void HandleScreenshots()
		{
			if(Keys.KeyJustPressed(Key.F9))
			{
				// Month and day are zero-padded so names of the same title sort by date.
				string fileName = Title + "-" + DateTime.Today.Year + "-" + DateTime.Today.Month.ToString("00") + "-" + DateTime.Today.Day.ToString("00");
				
				if(ExtraScreenshotInfo != null)
				{
					fileName += "-" + ExtraScreenshotInfo;
				}
				
				// establish the sub-folder location for the screenshots...
				string subpath = GameDataLocation + "/" + ScreenshotSubfolder;

				EstablishDirectory(subpath);
				
				// count the screenshots already taken today to number this one
                var array = Directory.GetFiles(subpath, fileName + "*.*");

				int c = 0;
				if(array != null)
				{
					// Numbering starts one past the count of matching files. With two matches
					// already present, c is 3 and the suffix is -0003.
					c = array.Length + 1;
				}

				fileName += "-" + c.ToString("0000");
			
				// create a surface from the opengl screen...
				Surface surf = new Surface(Video.Screen.Width, Video.Screen.Height);

				// lock the surface, do a copy to its bitmap from opengl the flip the darn thing vertically...
				surf.Lock();
				// OpenGL returns rows starting at the bottom-left, so the copied pixels are upside
				// down until the flip below.
				Gl.glReadPixels(0, 0, Video.Screen.Width, Video.Screen.Height, Gl.GL_BGRA, Gl.GL_UNSIGNED_BYTE, surf.Pixels);
				surf.Unlock();

				// The flip must come before the hidden data is encoded and the bitmap saved, so
				// both act on the upright image.
				surf = surf.CreateFlippedVerticalSurface();
				
				System.Drawing.Bitmap bitmap = surf.Bitmap;
			
				// steganography - this is the bit where we encode the hidden data into the image
				// we only do this if we actually have a callback though...
				if(mSteganographicCallback != null)
				{
					byte[] steganographicData = mSteganographicCallback();
					// This writes into the bitmap's pixels, so it has to happen after the flip and
					// before the save.
					Steganographer.Encode(bitmap, steganographicData);
				}
			
				// grab the format we want to use to save the image out with...
				ImageCodecInfo encoder = GetEncoder(ScreenshotImageFormat);
				
				// With no matching codec, nothing is saved and no error is raised.
				if(encoder != null)
				{
					
					// Create an Encoder object based on the GUID

					// for the Encoder member of the EncoderParameter class

					System.Drawing.Imaging.Encoder myEncoder =

					     System.Drawing.Imaging.Encoder.Quality;


					// Create an EncoderParameters object.

					// An EncoderParameters object has an array of EncoderParameter

					// objects. In this case, there is only one

					// EncoderParameter object in the array.

					EncoderParameters myEncoderParameters = new EncoderParameters(1);

					// Quality runs from 0 to 100; 100 asks the encoder for its highest setting.
					EncoderParameter myEncoderParameter = new EncoderParameter(myEncoder, 100L);

					myEncoderParameters.Param[0] = myEncoderParameter;
				
					// and do the save!
					bitmap.Save(subpath + "/" + fileName + "." + GetScreenshotFileExtension(), encoder, myEncoderParameters);
				}
			}
		}

		public static void EstablishDirectory(string path)
		{
			if(path=="")
			{
				return;
			}

			if(Directory.Exists(path) == false)
			{
				Directory.CreateDirectory(path);
			}

		}

		private string GetScreenshotFileExtension()
		{
			if(ScreenshotImageFormat == ImageFormat.Png)
			{
				return "png";
			}
			else if(ScreenshotImageFormat == ImageFormat.Jpeg)
			{
				return "jpg";
			}
				
			// Any format other than PNG or JPEG uses the format's own string as the extension.
			return ScreenshotImageFormat.ToString();
		}

		// gets an encoder from an imageformat
		private ImageCodecInfo GetEncoder(ImageFormat format)
		{
		
			ImageCodecInfo[] codecs = ImageCodecInfo.GetImageDecoders();
		
			foreach (ImageCodecInfo codec in codecs)
			{
			
				// Codecs are matched by format GUID, and the first match wins.
				if (codec.FormatID == format.Guid)
				{
				
					return codec;
				
				}
			
			}

			return null;
		
		}
		
		public delegate byte[] SteganographicCallback();
		
		/// <summary>
		/// When this is null, screenshots carry no hidden data.
		/// </summary>
		protected SteganographicCallback mSteganographicCallback = null;

		public static bool ButtonAJustPressed
		{
			get
			{
				// The pad helpers read only the first controller and report false or 0 when it is
				// absent.
				if(Joy1 == null)
					return false;
				return Joy1.ButtonJustPressed(Controller360.PadButtons.A);
			}
		}
		public static bool ButtonYJustPressed
		{
			get
			{
				if(Joy1 == null)
					return false;
				return Joy1.ButtonJustPressed(Controller360.PadButtons.Y);
			}
		}
		public static bool ButtonStartJustPressed
		{
			get
			{
				if(Joy1 == null)
					return false;
				return Joy1.ButtonJustPressed(Controller360.PadButtons.Start);
			}
		}


		public static bool ButtonRightShoulderHeld
		{
			get
			{
				if(Joy1 == null)
					return false;
				return Joy1.ButtonHeld(Controller360.PadButtons.RightShoulder);
			}
		}

		public static float LeftTrigger
		{
			get
			{
				if(Joy1 == null)
					return 0.0f;
				return Joy1.LeftTrigger;
			}
		}

		public static float RightTrigger
		{
			get
			{
				if(Joy1 == null)
					return 0.0f;
				return Joy1.RightTrigger;
			}
		}

		public static float LeftStickX
		{
			get
			{
				if(Joy1 == null)
					return 0.0f;
				return Joy1.LeftStickX;
			}
		}

		public static float LeftStickY
		{
			get
			{
				if(Joy1 == null)
					return 0.0f;
				return Joy1.LeftStickY;
			}
		}

		public static float RightStickX
		{
			get
			{
				if(Joy1 == null)
					return 0.0f;
				return Joy1.RightStickX;
			}
		}

		public static float RightStickY
		{
			get
			{
				if(Joy1 == null)
					return 0.0f;
				return Joy1.RightStickY;
			}
		}

	}
}
