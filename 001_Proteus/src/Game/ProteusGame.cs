/*
 * Runs the game. Main builds one instance, keeps it in a static field and hands control to the
 * base Run. The constructor hooks video resizing and sets up PNG screenshots whose postcard bytes
 * come from GetPostcardData. Initialise loads settings, picks windowed or fullscreen, loads fonts
 * and registers three game states before starting at PreTitle. Each frame, Update clamps the time
 * step and drives the state machine, and Render draws through the current state. World generation
 * runs on a separate thread, so BeginWorldGeneration must come before JoinWorldGenThread, which
 * ends with PostGeneration on the joining thread.
 */
using System;
using System.Reflection;
using Jalromex.Maths;
using Jalromex.Debugging;
using Tao.OpenGl;
using System.Diagnostics;
using Microsoft.Win32;
using Jalromex;
using System.Windows.Forms;
using System.Drawing;
using SdlDotNet.Input;
using Jalromex.Filing;
using Jalromex.Drawing;
using Jalromex.Core;
using Jalromex.AI;
using System.IO;

using Proteus.World;
using System.Threading;

namespace Proteus.Game
{
    public class ProteusGame : Jalromex.Core.Game
    {
        Jalromex.Core.PrecisionTimer mTimer = new PrecisionTimer();

        /// <summary>
        /// Holds the game states keyed by ProteusGameStateId; its current state receives Update,
        /// Render and resize calls from this class.
        /// </summary>
        FiniteStateMachine<ProteusGameStateId> mGameStateMachine = new FiniteStateMachine<ProteusGameStateId>();

        /// <summary>
        /// Null until Initialise creates it, so OnResize and UpdateSettings depend on Initialise
        /// having run first.
        /// </summary>
        Settings mSettings = null;
        internal Settings Settings { get { return mSettings; } }


        public ProteusGame()
        {
            // Points the DYLD_LIBRARY_PATH variable at a Frameworks folder two levels above the
            // working directory, for this process only.
            System.Environment.SetEnvironmentVariable("DYLD_LIBRARY_PATH", System.Environment.CurrentDirectory + "/../../Frameworks/");

            Jalromex.Core.Program.OnVideoResize += new Jalromex.Core.Program.OnVideoResizeEvent(OnResized);

            ScreenshotImageFormat = System.Drawing.Imaging.ImageFormat.Png;
            ScreenshotSubfolder = "Postcards";

            // The postcard bytes reach this callback from GetPostcardData.
            mSteganographicCallback = new SteganographicCallback(GetPostcardData);

            mBlankTexture = TextureLoader.Instance.Load("resources/bitmaps/blank.png");
            mBlankSprite = new GLSprite(TextureLoader.Instance.GetTexture(mBlankTexture));
            

            // With a debugger attached, cheat keys start on; otherwise they start off, and only
            // the Ctrl+Z+0 combination checked in Update turns them on.
            if (System.Diagnostics.Debugger.IsAttached)
            {
                CheatKeysEnabled = true;
            }

            // Settings files live under this folder; Initialise hands it to the Settings
            // constructor.
            GameDataLocation = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "/Proteus";
        }


        #region Resizing
        /// <summary>
        /// Records the new fullscreen flag; in windowed mode it also stores the new width and
        /// height while keeping the cached X and Y.
        /// </summary>
        protected override void OnResize(object sender, SdlDotNet.Graphics.VideoResizeEventArgs args)
        {
            base.OnResize(sender, args);

            this.Settings.Set(SettingKey.Fullscreen, Fullscreen);
            if (! Fullscreen)
            {
                this.Settings.CacheWindowCoords(
                    new Rectangle(this.Settings.WindowRectCache.X,
                                 this.Settings.WindowRectCache.Y, 
                                 args.Width,
                                 args.Height));
            }
        }


        /// <summary>
        /// Runs when the platform reports a video resize; each step is skipped when there is no
        /// current state yet, or no world with a renderer.
        /// </summary>
        private void OnResized()
        {
            if (mGameStateMachine.CurrentState != null)
            {
                (mGameStateMachine.CurrentState as GameState).OnResize();
            }

            if (World != null && World.TxRenderer != null)
            {
                World.TxRenderer.OnDisplayRefresh();
            }
        }
        #endregion

        #region Toggleable Stuff
        override public string Title { get { return "Proteus"; } }
        override public string KnownResourceFilename { get { return "resources/Fonts/debugfont.fnt"; } }

        #endregion

        #region World Gen Thread
        /// <summary>
        /// Null until BeginWorldGeneration creates it.
        /// </summary>
        private Thread mWorldGenBackgroundWorkerThread;

        /// <summary>
        /// Blocks until the generation thread returns, then runs PostGeneration on the calling
        /// thread, so BeginWorldGeneration must have been called first.
        /// </summary>
        public void JoinWorldGenThread()
        {
            mWorldGenBackgroundWorkerThread.Join();
            mRtWorld.PostGeneration();
        }



        /// <summary>
        /// Does nothing when generation was never started.
        /// </summary>
        public void RequestCancelLoading()
        {
            if (mWorldGenBackgroundWorkerThread != null)
            {
                mWorldGenBackgroundWorkerThread.Abort();
            }
        }



        /// <summary>
        /// The world is stored before the thread starts, so World returns it while generation is
        /// still running.
        /// </summary>
        public void BeginWorldGeneration(Proteus.World.GameWorld world)
        {
            mRtWorld = world;
            mWorldGenBackgroundWorkerThread = new Thread(new ThreadStart(mRtWorld.TickGenerationUntilFinished));
            mWorldGenBackgroundWorkerThread.Start();
            while (!mWorldGenBackgroundWorkerThread.IsAlive && (mWorldGenBackgroundWorkerThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0);
        }
        #endregion

        Jalromex.Filing.TextureHandle mBlankTexture;
        public Jalromex.Filing.TextureHandle BlankTexture { get { return mBlankTexture; } }
        Jalromex.Drawing.GLSprite mBlankSprite;
        public Jalromex.Drawing.GLSprite BlankSprite { get { return mBlankSprite; } }
        Proteus.World.GameWorld mRtWorld;
        public Proteus.World.GameWorld World { get { return mRtWorld; } }

        /// <summary>
        /// Set by Main before Run, so it is null only before Main has run.
        /// </summary>
        static ProteusGame mProteusInstance;
        public static ProteusGame ProteusInstance { get { return mProteusInstance; } }

        /// <summary>
        /// Both cheat checks return false whenever cheat keys are off, whatever the key state.
        /// </summary>
        internal static bool CheatKeyHeld(Key key)
        {
            return ((CheatKeysEnabled && Keys.KeyHeld(key)));
        }

        internal static bool CheatKeyJustPressed(Key key)
        {
            return ((CheatKeysEnabled && Keys.KeyJustPressed(key)));
        }

        internal static bool ControlKeyHeld()
        {
            return Keys.KeyHeld(Key.LeftControl) || Keys.KeyHeld(Key.RightControl);
        }


        /// <summary>
        /// Upper bound for the time step in Update: a time of 1500 is cut to 999, while a time of
        /// 20 passes unchanged.
        /// </summary>
        static float mMaxFrameTime = 999f;

        public static bool CheatKeysEnabled = false;


        Jalromex.Drawing.BitmapFont mFont;
        Jalromex.Drawing.BitmapFont mFontFancy;

        GameState_Title mTitleState;
        public Jalromex.Drawing.BitmapFont Font { get { return mFont; } }
        public Jalromex.Drawing.BitmapFont FontFancy { get { return mFontFancy; } }

        public GameState_Title TitleState { get { return mTitleState; } }

        public void AddGameState(GameState state)
        {
            mGameStateMachine.AddState(state);
        }

        public void GameStateTransition(ProteusGameStateId transition)
        {
            mGameStateMachine.Transition(transition);
        }

        public void StartFSM(ProteusGameStateId startingState)
        {
            mGameStateMachine.Transition(startingState);
        }

        #region Main
        [STAThread]
        public static void Main(string[] args)
        {
            mProteusInstance = new ProteusGame();
            mProteusInstance.Run(args);
        }
        #endregion


        #region Startup Stuff

        public override void GLSetup()
        {
            base.GLSetup();

            GLSurface.Mode2D = true;
            Gl.glClearColor(0.1f, 0.1f, 0.1f, 1f);
        }

        protected override void UpdateSettings()
        {
            Settings.Set(SettingKey.Fullscreen, Fullscreen);
        }

        /// <summary>
        /// Order matters here: settings load before the fullscreen choice reads them, and all three
        /// states are added before StartFSM transitions to PreTitle.
        /// </summary>
        public override void Initialise()
        {
            base.Initialise();

            mSettings = new Settings(GameDataLocation);
            mSettings.Load(false);

            Resizeable = true;

            bool goFullScreen = mSettings.GetBool(SettingKey.Fullscreen);

            // Any argument containing "window" in any letter case, such as "-Windowed", forces
            // windowed mode over the saved setting.
            foreach (string arg in mCommandLineArguments)
            {
                if (arg.ToLower().Contains("window"))
                {
                    goFullScreen = false;
                }
            }

            if (goFullScreen)
            {
                // The saved resolution index is set before Fullscreen is switched on.
                ProteusInstance.CurrentFullscreenModeIdx = (int)mSettings.GetNumber(SettingKey.FullscreenRes);
                ProteusInstance.Fullscreen = true;
            }
            else
            {
                ProteusInstance.Fullscreen = false;
            }

            mFont = new Jalromex.Drawing.BitmapFont("Resources/fonts/smallfont.fnt");
            // DebugText gets its font here, before Update can call DebugText.DrawString.
            DebugText.Init(mFont);

            mFontFancy = new BitmapFont("Resources/fonts/bigfancy.fnt");
            mFontFancy.CharacterSpaceAdjustment = 1;

            ModelMaterialData.TexturePathModifier = "../Bitmaps/";


            AddGameState(new GameState_PreTitle(this, ProteusGameStateId.PreTitle));
            // The title state is kept in a field so that TitleState can return it.
            mTitleState = new GameState_Title(this, ProteusGameStateId.Title);
            AddGameState(mTitleState);

            AddGameState(new GameState_RtGame(this, ProteusGameStateId.RtWorld));
            mProteusInstance.StartFSM(ProteusGameStateId.PreTitle);
        }
        #endregion

        #region Game Loop

        /// <summary>
        /// The base render runs first, then the current state draws over it.
        /// </summary>
        public override void Render()
        {
            base.Render();

            // Give the current state a chance to render.
            GameState state = (GameState)mGameStateMachine.GetCurrentState();
            if (state != null)
            {
                state.Render();
            }
        }

        /// <summary>
        /// Only the left Control key counts here, and cheat keys need not be on, so this
        /// combination can always toggle them.
        /// </summary>
        static bool DebugTogglePressed()
        {
            return Keys.KeyHeld(Key.LeftControl) && Keys.KeyHeld(Key.Z) && Keys.KeyJustPressed(Key.Zero);
        }


        /// <summary>
        /// F11 and E are checked against the cheat flag as it stood before this frame's toggle; the
        /// clamp applies before base.Update and the state machine see the time.
        /// </summary>
        public override void Update(float time)
        {
            if (CheatKeyJustPressed(Key.F11))
            {
                ShowDebugGraphics = !ShowDebugGraphics;
            }
            if (CheatKeyJustPressed(Key.E) && World != null && World.TxRenderer != null)
            {
                World.TxRenderer.CycleRenderMethod();
            }

            if (time > mMaxFrameTime)
            {
                time = mMaxFrameTime;
            }
            if (DebugTogglePressed())
            {
                CheatKeysEnabled = !CheatKeysEnabled;
            }

            base.Update(time);

            mGameStateMachine.Update(time);

            if (CheatKeysEnabled)
            {
                // Frame rate text appears only while cheat keys are on.
                DebugText.DrawString("fps: " + Jalromex.Core.Game.TickArgs.Fps,
                    new System.Drawing.Point(7, 42), System.Drawing.Color.White);
            }
        }
        #endregion

        #region Shutdown

        public override void Shutdown()
        {
            base.Shutdown();
        }
        #endregion

        #region Utils

        /// <summary>
        /// Builds the postcard payload. SetMainGhost runs first, then the header is written: the
        /// name string and a short version 4. The world's PostcardData follows; with no world, the
        /// payload is only the header.
        /// </summary>
        public byte[] GetPostcardData()
        {
            // Ghosts need to see the actual player's journeys only.
            if (mRtWorld != null)
            {
                mRtWorld.PlayerGhosts.SetMainGhost();
            }

            WwBuffer buff = new WwBuffer();
            buff.WriteString("Proteus");
            // Write version number.
            buff.WriteShort(4);
            if (mRtWorld != null)
            {
                PostcardData data = new PostcardData();
                mRtWorld.WritePostcardData(data);
                data.ToFromBuffer(true, buff);
            }

            return buff.ToArray();
        }

        /// <summary>
        /// Returns the build timestamp of the assembly/executable.
        /// </summary>
        /// <returns>Assembly timestamp</returns>
        public static DateTime RetrieveLinkerTimestamp()
        {
            // Reads the first 2048 bytes of the calling assembly's file; the PE header must lie
            // within them.
            string filePath = Assembly.GetCallingAssembly().Location;
            byte[] b = new byte[2048];
            System.IO.Stream s = null;

            try
            {
                s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                s.Read(b, 0, 2048);
            }
            finally
            {
                if (s != null)
                {
                    s.Close();
                }
            }
            // Offset 60 of a PE file holds the offset of the PE header. Its timestamp follows the
            // 4-byte signature and two 2-byte fields, at that offset plus 8; for example, 128
            // gives 136.
            int i = System.BitConverter.ToInt32(b, 60);
            int secondsSince1970 = System.BitConverter.ToInt32(b, i + 8);
            DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0);
            dt = dt.AddSeconds(secondsSince1970);
            // Only whole hours of the local UTC offset are added, so an offset of +5:30 adds 5
            // hours.
            dt = dt.AddHours(TimeZone.CurrentTimeZone.GetUtcOffset(dt).Hours);
            return dt;
        }

        /// <summary>
        /// Returns a fixed string that is not read from the assembly.
        /// </summary>
        internal string GetVersionString()
        {
            string version = "0.3";

            return version;
        }
        #endregion

        #region Fullscreen Stuff!


        /// <summary>
        /// Maps the SDL window handle to a Windows Forms Form; the result is null when the handle
        /// is not a Form.
        /// </summary>
        private static Form GetWindow()
        {
            IntPtr winHandle = SdlDotNet.Graphics.Video.WindowHandle;
            Form form = Control.FromHandle(winHandle) as Form;
            return form;
        }

        private Rectangle GetWindowRect()
        {
            Form form = GetWindow();

            return form.Bounds;
        }
        #endregion
    }
}
