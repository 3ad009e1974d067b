/*
 * Builds and runs one procedurally generated island world: a seeded random generator drives the
 * heightmap, regions, soil, plants, landmarks and roads, and then the world's per-frame simulation
 * and rendering. A caller constructs the world, which reads a Lua init script, then calls
 * TickGeneration repeatedly (or TickGenerationUntilFinished) and then PostGeneration; only after
 * that are Update and Render usable. Generation writes into a shared tile grid and region
 * dictionary that later steps, the camera, collision queries and plant spreading all read. Each
 * season has its own palette manager and audio manager, selected by mCurrentSeason. A background
 * thread loads the audio managers while generation goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SdlDotNet.Graphics;
using SdlDotNet.Core;
using SdlDotNet.Input;
using SdlDotNet.Audio;

using Jalromex.Maths;
using Jalromex.Drawing;
using Jalromex.Filing;
using Jalromex.Core;
using Jalromex.Input;
using Jalromex.AI;
using Jalromex.Debugging;
using Proteus.Game;
using Proteus.Audio;
using Tao.OpenGl;


using System.Xml.Serialization;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

using Font = SdlDotNet.Graphics.Font;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using SdlDotNet;

using LuaInterface;
using Tianxia.Model;
using Tianxia.Model.Builder;
using Tianxia.Drawing;
using MonoSource;

using Lua = LuaInterface.Lua;

using Color = System.Drawing.Color;
using System.Drawing;

namespace Proteus.World
{
    /// <summary>
    /// Holds the whole world state. The constructor sets mInstance, so the static Instance always
    /// returns the most recently constructed world.
    /// </summary>
    public class GameWorld : IDisposable
    {
        object thisLock = new object();
        /// <summary>
        /// Also used as the distance, in world units, that the cloud layer is centred ahead of the
        /// camera, and as the divisor in DecomposeTimeSkipFactor.
        /// </summary>
        const float MaxSpeedUp = 10f;
        const int DVD_SPEED_DEFAULT = 0;
        /// <summary>
        /// Per-frame budget for RequestCollisionObjects. Update resets the counter to zero, and
        /// calls beyond this count in the same frame get null.
        /// </summary>
        const int MaxCreatureCollisionChecksDoneThisFrame = 5;

        /// <summary>
        /// Set in the constructor before the init script runs, so code called during construction
        /// and generation can reach this world through Instance.
        /// </summary>
        static GameWorld mInstance;
        public static GameWorld Instance
        {
            get { return mInstance; }
        }

        PostcardData mPostcardData;

        public PostcardData PostcardData
        {
            get { return mPostcardData; }
            set { mPostcardData = value; }
        }

        static int mPixelsPerTile = 16; 
        /// <summary>
        /// These statics are not readonly: InitSeasonalStuff overwrites both when
        /// VignetteManager.TestHack is set, and the new values then stay for any world built later
        /// in the same process.
        /// </summary>
        static float SEASONSTARTHOUR = 10;
        static int STARTINGSEASON = 0;

        /// <summary>
        /// Started by InitSeasonalStuff. It fills mAudioManagers while generation continues, and
        /// NextSeason joins it when a needed manager is still missing.
        /// </summary>
        Thread mAudioLoaderThread;
        /// <summary>
        /// Index of the last audio manager the loader thread created. Only
        /// TickAudioLoadingUntilFinished writes it after the thread starts.
        /// </summary>
        int mLastLoadedAudioManager = -1;

        Manager[] mAudioManagers = null;
        /// <summary>
        /// Indexed by mCurrentSeason (0 to 3), so it is only valid once InitSeasonalStuff has
        /// created the array and the current season's entry has been loaded.
        /// </summary>
        public Manager AudioManager
        {
            get { return mAudioManagers[mCurrentSeason]; }
        }

        ClutManager[] mClutManagers = null;

        /// <summary>
        /// Same per-season indexing as AudioManager. The four palettes are created together in
        /// InitSeasonalStuff, so this works from generation step 1 onwards.
        /// </summary>
        public ClutManager ClutManager
        {
            get { return mClutManagers[mCurrentSeason]; }
        }

        bool mShowDebugStuff;

        public Jalromex.Drawing.ModelLoader ModelLoader
        {
            get { return mModelLoader; }
        }
        Jalromex.Drawing.ModelLoader mModelLoader = new Jalromex.Drawing.ModelLoader();

        public static MouseStateRecorder Mouse
        {
            get { return Jalromex.Core.Game.Mouse; }
        }

        public static KeyboardStateRecorder Keys
        {
            get { return Jalromex.Core.Game.Keys; }
        }

        public Tianxia.Model.World TxWorld
        {
            get { return mTxWorld; }
        }

        public Tianxia.Model.Builder.WorldBuilder TxWorldBuilder
        {
            get { return mTxWorldBuilder; }
        }

        public InterestNodeSystem InterestNodeSystem
        {
            get { return mInterestNodeSystem; }
        }
        
        public InterestingObjectManager InterestingObjectManager
        {
            get { return mInterestingObjectManager; }
        }

        public PlayerGhosts PlayerGhosts
        {
            get { return mPlayerGhosts; }
        }

        public SpiritChase SpiritChase
        {
            get { return mSpiritChase; }
        }

        public TerrainRenderer TxRenderer
        {
            get { return mTxRenderer; }
        }

        Tianxia.Model.World mTxWorld;
        /// <summary>
        /// Set by CreateHeightmap. CreateWorld builds the heightmap only when this is still null,
        /// so a heightmap made earlier by CreateIslandSilhouette is reused and not built again.
        /// </summary>
        Tianxia.Model.Builder.WGS_NodelandBaseTerrain mRawTxHeightmap;
    
        public Tianxia.Model.Builder.WorldBuilder mTxWorldBuilder;

        InterestNodeSystem mInterestNodeSystem;
        InterestingObjectManager mInterestingObjectManager;        
        PlayerGhosts mPlayerGhosts;
        SpiritChase mSpiritChase;
       
        public TerrainRenderer mTxRenderer;
        
        /// <summary>
        /// Filled by ConnectRoadTerminals: primary roads first, then secondary roads in creation
        /// order. Step 3 of generation turns each into a pixel path.
        /// </summary>
        List<Road> mRoads = new List<Road>();

        ColorF mCurrentGeneralTintColor;

        public int WorldSize
        {
            get { return mWorldInitData.WorldSize; }
        }

        public ColorF CurrentGeneralTintColor
        {
            get { return mCurrentGeneralTintColor; }
        }

        public WwRandom RNG
        {
            get { return mRNG; }
        }
        /// <summary>
        /// Seeded from the world seed. Generation draws from this one sequence throughout, so
        /// adding, removing or reordering any draw changes everything generated after it for the
        /// same seed.
        /// </summary>
        WwRandom mRNG;

        CelestialSphere mCelestialSphere;
        Aurora mAuroraObj;

        DivineAdministrator mDivineAdministrator;

        public CelestialSphere CelestialSphere
        {
            get { return mCelestialSphere; }
        }

        public Aurora Aurora
        {
            get { return mAuroraObj; }
        }

        public DivineAdministrator DivineAdministrator
        {
            get { return mDivineAdministrator; }
        }

        WorldDatabase mWorldDatabase;
        public WorldDatabase WorldDatabase
        {
            get { return mWorldDatabase; }
        }

        public List<Road> Roads
        {
            get { return mRoads; }
        }

        /// <summary>
        /// Indexed [x, y], WorldSize by WorldSize. It stays null until InitGameWorldGrid runs in
        /// CreateWorld, and GetTile returns null for any coordinate outside it.
        /// </summary>
        MapTile[,] mGameWorldGrid;
        /// <summary>
        /// Keyed by the id of the matching region from the heightmap generator. MakeGameRegionSet
        /// and PickRandomRespawnTile look regions up on the assumption that these ids are the list
        /// positions 0 to count-1.
        /// </summary>
        Dictionary<int, GameWorldRegion> mGameWorldRegions = new Dictionary<int, GameWorldRegion>();

        public MapTile[,] GameWorldGrid
        {
            get { return mGameWorldGrid; }
        }

        public Dictionary<int, GameWorldRegion> GameWorldRegions
        {
            get { return mGameWorldRegions; }
        }

        List<GameWorldRegionGroup> mGWRGroups = new List<GameWorldRegionGroup>();

        /// <summary>
        /// Shared by road building during generation and signpost direction finding. Update
        /// advances it with an argument of 50 every frame.
        /// </summary>
        AstarManager<MapTile> mTilePathFinder = new AstarManager<MapTile>();
        public AstarManager<MapTile> TilePathFinder
        {
            get { return mTilePathFinder; }
        }

        public bool mDebugCamActive = false;

        bool mColorRegions = false;
        public bool ColorRegions
        {
            get { return mColorRegions; }
            set { mColorRegions = value; }
        }
        
        public static int PixelsPerTile
        {
            get { return GameWorld.mPixelsPerTile; }
        }

        #region Objects

        public PlayerObject Player
        {
            get { return mPlayer; }
            set { mPlayer = value; }
        }
        PlayerObject mPlayer;

        RealtimeObjectManager mObjectManager;
        CloudLayer mCloudLayer;
        Sparkles mSparkles;
        GhostDust mGhostDust;
        EventPinboard mEventPinboard;
        VignetteManager mVignetteManager;
        FallingLeaves mFallingLeaves;
        Horizon mHorizon;
        SeasonTransitionGate mSeasonTransitionGate;
        RealtimeGameCamera mRtGameCamera;

        public RealtimeObjectManager ObjectManager
        {
            get { return mObjectManager; }
        }

        public CloudLayer CloudLayer
        {
            get { return mCloudLayer; }
        }

        public GhostDust GhostDust
        {
            get { return mGhostDust; }
        }

        public EventPinboard EventPinboard
        {
            get { return mEventPinboard; }
        }

        public VignetteManager VignetteManager
        {
            get { return mVignetteManager; }
        }

        public FallingLeaves FallingLeaves
        {
            get { return mFallingLeaves; }
        }

        public SeasonTransitionGate SeasonTransitionGate
        {
            get { return mSeasonTransitionGate; }
        }

        public RealtimeGameCamera RtGameCamera
        {
            get { return mRtGameCamera; }
        }

        /// <summary>
        /// Multiplies the time given to objects, particles, the season gate and the cloud layer. In
        /// the sky it only blends between 10% and 100% speed. NextSeason resets it to 1.
        /// </summary>
        public float ExtraTimeScalar
        {
            get { return mExtraTimeScalar; }
            set { mExtraTimeScalar = value; }
        }
        float mExtraTimeScalar;

        /// <summary>
        /// Extra multiplier for celestial and cloud time only. It is reset to 1 by the constructor
        /// and by every NextSeason.
        /// </summary>
        public float SkyAndWeatherAcceleration
        {
            get { return mSkyAndWeatherAcceleration; }
            set { mSkyAndWeatherAcceleration = value; }
        }
        float mSkyAndWeatherAcceleration;

        /// <summary>
        /// When enabled, Update multiplies the whole frame's time by TimeSkipFactor, which the
        /// constructor sets to 50.
        /// </summary>
        public bool TimeSkipEnabled { get; set; }
        public float TimeSkipFactor { get; set; }

        #endregion

        WorldInitData mWorldInitData;
        public WorldInitData WorldInitData
        {
            get { return mWorldInitData; }
            set { mWorldInitData = value; }
        }

        /// <summary>
        /// The size and seed arguments override whatever the init script put into WorldInitData, so
        /// the script supplies everything except size, seed, palette and the two seed-derived
        /// flags.
        /// </summary>
        public GameWorld(string initScriptFilename, int size, int seed, string palette)
        {
            // The palette folder is watched only when a debugger is attached and the folder
            // exists. The Changed handler sets the pending flag that Update2 checks later.
            if (Debugger.IsAttached && Directory.Exists("C:\\Users\\dev\\Projects\\Proteus\\Resources\\Bitmaps\\palette\\"))
            {
                mPaletteWatcher = new FileSystemWatcher("C:\\Users\\dev\\Projects\\Proteus\\Resources\\Bitmaps\\palette\\", "*.png");
                mPaletteWatcher.NotifyFilter = NotifyFilters.LastWrite;
                mPaletteWatcher.Changed += new FileSystemEventHandler(mPaletteWatcher_Changed);
                mPaletteWatcher.EnableRaisingEvents = true;
                mPaletteReloadTime = DateTime.Now;
                mPendingPaletteReload = false;
            }

            // Defaults set here before generation. NextSeason resets SkyAndWeatherAcceleration
            // again, but TimeSkipFactor keeps this value unless someone else changes it.
            SkyAndWeatherAcceleration = 1.0f;
            TimeSkipFactor = 50f;

            // Set before InitFromScript so that the script callback SetWorldInitData, and any
            // constructor that reads Instance, see this object.
            mInstance = this;
            InitFromScript(initScriptFilename);

            // These assignments run after the script, so they replace any values the script set
            // for these fields.
            mWorldInitData.WorldSize = size;
            mWorldInitData.Populated = false;
            mWorldInitData.WorldSeed = seed;
            // Both flags come from the seed alone. Seed 5 gives wild (5 % 2 == 1) and balanced (5
            // % 4 == 1). Seed 6 gives neither. A negative odd seed gives -1 under C#'s remainder,
            // so it is never wild.
            mWorldInitData.WorldWildness= (seed % 2 == 1);
            mWorldInitData.BalancedGeography = (seed % 4 < 2);
            mWorldInitData.PaletteFilename = palette;

            // Tags screenshots with size, populated flag, balance flag and seed. For example, size
            // 128 and seed 5 give "[128;uP;B;5]", because Populated was just set to false.
            ProteusGame.ProteusInstance.ExtraScreenshotInfo = String.Format("[{0};{1};{2};{3}]",
                size, 
                (mWorldInitData.Populated ? "P" : "uP"),
                (mWorldInitData.BalancedGeography ? "B" : "uB"),
                mWorldInitData.WorldSeed);

            mRNG = new WwRandom(mWorldInitData.WorldSeed);

            mWorldDatabase = new WorldDatabase("worlddb.lua");
            // Wild mode adjusts the database with draws from the freshly seeded RNG, so wild and
            // non-wild worlds with otherwise matching settings diverge from here on.
            if (mWorldInitData.WorldWildness)
                mWorldDatabase.TweakForWildMode(mRNG);

            mCelestialSphere = new CelestialSphere(this);
            mAuroraObj = new Aurora(this);
 
            mInterestingObjectManager = new InterestingObjectManager(this);
            mPlayerGhosts = new PlayerGhosts(this, 35);
            mSpiritChase = new SpiritChase(this);
            mDivineAdministrator = new DivineAdministrator();

            // True until the ExtrasUnlocked setting is on. It is read once here and not refreshed.
            mFirstPlaythrough = !ProteusGame.ProteusInstance.Settings.GetBool(SettingKey.ExtrasUnlocked);
        }

        /// <summary>
        /// Does not reload anything itself. It only marks a reload as pending and sets the time
        /// after which Update2 may do it, 50 ms ahead, so the reload runs on the game thread after
        /// a burst of file events.
        /// </summary>
        void mPaletteWatcher_Changed(object sender, FileSystemEventArgs e)
        {
            if ((DateTime.Now - mPaletteReloadTime).Milliseconds > 150)
            {
                try
                {
                    mPendingPaletteReload = true;
                    mPaletteReloadTime = DateTime.Now.AddMilliseconds(50);
                }
                catch
                {
                }
            }
        }

        List<KeyValuePair<string, float>> mTimings;
        PrecisionTimer mLoadTimer;

        /// <summary>
        /// Starts the first timed section. FinishSectionTiming and FinishLoadTiming need this to
        /// have been called first, because they use mTimings and mLoadTimer without null checks.
        /// </summary>
        void StartLoadTiming()
        {
            mTimings = new List<KeyValuePair<string, float>>();
            mLoadTimer = new PrecisionTimer();
            mLoadTimer.Start();
        }

        /// <summary>
        /// Stops the timer, records the elapsed seconds under sectionName and, unless this is the
        /// last section, starts it again. The recorded sections are back-to-back slices of the
        /// load.
        /// </summary>
        void FinishSectionTiming(string sectionName, bool last)
        {
            mLoadTimer.Stop();
            float secs = (float)(mLoadTimer.Duration(1) / 1e9);
            mTimings.Add(new KeyValuePair<string, float>(sectionName, secs));
            if (!last) mLoadTimer.Start();
        }

        /// <summary>
        /// Closes the run with a "leftovers" section covering the time since the last named
        /// section, then rewrites logs/loadtime.txt with one line per section and a TOTAL line. For
        /// example, sections of 1.2 s and 0.3 s give TOTAL 1.5. Write errors are shown in a message
        /// box and do not propagate.
        /// </summary>
        void FinishLoadTiming()
        {
            FinishSectionTiming("leftovers", true);
            StreamWriter file = null;
            try
            {
                string path = ProteusGame.ProteusInstance.GameDataLocation + "/logs";
                Jalromex.Core.Game.EstablishDirectory(path);
                string filename = path + "/loadtime.txt";
                if (File.Exists(filename)) File.Delete(filename);
                file = new StreamWriter(filename);
                float total = 0;
                for (int i = 0; i < mTimings.Count; i++)
                {
                    float delta = mTimings[i].Value;
                    total += delta;
                    file.WriteLine(mTimings[i].Key + " " + delta);
                }
                file.WriteLine("TOTAL " + total);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error writing loadtime log");
            }
            if (file!=null)
                file.Close();
        }

        /// <summary>
        /// Writes the seed and the log kept by the generator to logs/rng.txt. This needs RNG to
        /// actually be a MonoRandom, or the cast throws.
        /// </summary>
        void DumpRngLog()
        {
            DumpLog("rng", "RNG, seed = " + ((MonoRandom)RNG).originalSeed, ((MonoRandom)RNG).log, "");
        }

        /// <summary>
        /// Replaces logs/&lt;logname&gt;.txt with header, each line and footer in order. Errors are
        /// reported in a message box, and the writer is closed whenever it was opened.
        /// </summary>
        void DumpLog(string logname, string header, string [] lines, string footer)
        {
            StreamWriter file = null;
            try
            {
                string path = ProteusGame.ProteusInstance.GameDataLocation + "/logs";
                Jalromex.Core.Game.EstablishDirectory(path);
                string filename = path + "/" + logname + ".txt";
                if (File.Exists(filename)) File.Delete(filename);
                file = new StreamWriter(filename);
                file.WriteLine(header);
                for (int i = 0; i < lines.Length; i++)
                    file.WriteLine(lines[i]);
                file.WriteLine(footer);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error writing log");
            }
            if (file != null)
                file.Close();
        }

        /// <summary>
        /// Index of the next case TickGeneration will run. It only ever increases, so generation
        /// cannot be restarted on the same object.
        /// </summary>
        int mCurrentGenerationStep = 0;
        bool mGenerationFinished;
        MapTextureGenerator mMapTexGen;

        /// <summary>
        /// Runs all generation steps back to back on the calling thread, timing them. It then
        /// busy-waits until the loader thread has made the starting season's audio manager.
        /// Exceptions from any step end in Utils.ShowException, and the timing and RNG logs are
        /// still written afterwards.
        /// </summary>
        internal void TickGenerationUntilFinished()
        {
            StartLoadTiming();

            string progressInfo="";
            try
            {
                while (!TickGeneration(ref progressInfo)) { }
                // mAudioManagers is only assigned in step 1 (InitSeasonalStuff), so this wait is
                // only reached after generation has got that far.
                while (mAudioManagers[STARTINGSEASON] == null) { }
            }
            catch (Exception e)
            {
                Utils.ShowException("Fatal Error", e);
            }

            FinishLoadTiming();

            DumpRngLog();
        }

        internal bool IsFinished()
        {
            return mGenerationFinished;
        }

        /// <summary>
        /// Runs one step per call and returns true once the final step has run, and on every call
        /// after it. progressInfo is set to describe the step the next call will run, so a loading
        /// screen can show it while that step works.
        /// </summary>
        internal bool TickGeneration(ref string progressInfo)
        {
            switch (mCurrentGenerationStep)
            {
                case 0:
                    progressInfo = "Creating terrain";
                    // Copies postcard easter egg flags into WorldInitData before anything is
                    // built, so interest-node selection in step 1 can see them.
                    if (PostcardData != null) this.WorldInitData.EasterEggs.Set(PostcardData.EasterEggFlags);
                    break;

                case 1:
                    // Builds the heightmap, tiles, regions, plants, landmarks and roads. It also
                    // starts the audio loader thread, so the timing section name covers both.
                    CreateWorld();

                    FinishSectionTiming("world&audio", false);

                    progressInfo = "Creating objects";
                    break;

                case 2:
                    // Step 2 needs the grid and regions from step 1. The cloud layer is
                    // initialised at the player's start position before GenerateObjects fills the
                    // tiles with objects.
                    mObjectManager = new RealtimeObjectManager(this.WorldSize);
                    mSeasonTransitionGate = new SeasonTransitionGate(this);
                    
                    Vector3f startPos = this.GetPlayerStartPos();
                    
                    // GetPlayerStartPos is a fixed point. A postcard is passed to the player,
                    // which can use it to override this.
                    Player = new PlayerObject(startPos, PostcardData, this);

                    mCloudLayer = new CloudLayer(this);
                    mCloudLayer.Init(Player.Position);
                    mCloudLayer.Stratus = mCloudLayer.Cirrus = this.mWorldInitData.EnableCloudLayer;
                    
                    // Creates the world objects each tile asks for. This depends on the plants and
                    // features stored on tiles in step 1.
                    GenerateObjects();

                    FinishSectionTiming("GenerateObjects", false);

                    progressInfo = "Creating roads";
                    break;

                case 3:
                    {
                        Console.WriteLine("   ---- Pixelizing Roads");
                        // Turns every road found in step 1 into its pixel path. This step adds no
                        // new roads.
                        foreach (Road r in this.Roads)
                            r.CreatePixelPath(this);

                        FinishSectionTiming("Roads", false);
                    }

                    progressInfo = "Creating terrain surface";
                    break;

                case 4:
                    {
                        // The misc buffer is read back in the same order WritePostcardData writes
                        // it: cloud layer, celestial sphere, then player ghosts. Buffers from
                        // version 1 hold no ghost data, so that read is skipped for them.
                        if (PostcardData != null)
                        {
                            //PlayerGhosts might need this to be called BEFORE this.SeasonTransitionGate.PickNewHost(); if that order causes FPs :S
                            this.CloudLayer.ReadWritePostCardData(PostcardData.MiscBuffer, false);
                            this.CelestialSphere.ReadWritePostCardData(PostcardData.MiscBuffer, false);
                            if (PostcardData.LoadedVersion >= 2) 
                                this.PlayerGhosts.ReadWritePostCardData(PostcardData.MiscBuffer, false);
                        }

                        Console.WriteLine("==== Generating map texture ====");
                        // The generator is kept in mMapTexGen, because step 5, PostGeneration,
                        // ReloadColour and Dispose all use it again.
                        mMapTexGen = new MapTextureGenerator(this);
                        mMapTexGen.Generate();

                        FinishSectionTiming("TerrainSurface", false);

                    }

                    progressInfo = "Creating seasons";
                    break;

                case 5:
                    {
                        // Needs the per-season palettes that InitSeasonalStuff created during step
                        // 1.
                        mMapTexGen.CreateSeasonTextures(mClutManagers);

                        FinishSectionTiming("SeasonTextures", false);

                    }

                    progressInfo = "Finishing";
                    break;

                case 6:
                    // Only this case sets the finished flag, so the call that runs step 6 is the
                    // first to return true.
                    mGenerationFinished = true;
                    break;
            }
            // Incremented after every call, including after step 6. Later calls hit no case and
            // keep returning true.
            mCurrentGenerationStep++;

            return mGenerationFinished;
        }

        /// <summary>
        /// Must be called after TickGeneration has returned true, because it reads the player, the
        /// map texture generator and the terrain. It creates the renderer, camera and particle
        /// systems, then starts the first season. A postcard restores its season, day and hour.
        /// </summary>
        public void PostGeneration()
        {
            int pixelsPerPatch = 32;
            mTxRenderer = new TerrainRenderer(mTxWorld, pixelsPerPatch, mMapTexGen.TerrainTextures);

            // The renderer camera starts WorldSize units above the origin corner, looking at the
            // centre of the map just above sea level. RealtimeGameCamera then drives this same
            // camera object.
            mTxRenderer.Camera.Position = new Vector3f(0, 0, WorldSize);
            mTxRenderer.Camera.Target = new Vector3f(WorldSize / 2, WorldSize / 2, 1);

            mRtGameCamera = new RealtimeGameCamera(Player, mTxRenderer.Camera);

            mSparkles = new Sparkles(this);
            mSparkles.Init(Player.Position);

            mGhostDust = new GhostDust(this);
            mGhostDust.Init(Player.Position);

            mGhostDust.AffectedByFog = false;

            mFallingLeaves = new FallingLeaves(this);
            mFallingLeaves.Init(Player.Position);

            // Horizon gets half the world size and the ocean paint colour from the palette of
            // mCurrentSeason. That is still season 0 on a fresh world, because BeginSeasons runs
            // just below.
            mHorizon = new Horizon(mWorldInitData.WorldSize / 2, mWorldInitData.GetTPD("ocean").GetPaintColor(this.ClutManager, 0, 0, 0, 0, 0, RNG));

            mEventPinboard = new EventPinboard();
            mVignetteManager = new VignetteManager( this );

            Console.WriteLine("____ Done! ____");

            // BeginSeasons needs the cloud layer, particles, vignette manager and season gate
            // created above and in step 2, which is why it comes last.
            if (PostcardData == null)
            {
                BeginSeasons(STARTINGSEASON);
            }
            else
            {
                BeginSeasons(PostcardData.Season);
                this.CelestialSphere.SetTime(PostcardData.Day, PostcardData.Hour);
            }
        }

        /// <summary>
        /// A constant point just outside the grid corner. GetTile returns null for it.
        /// </summary>
        internal Vector3f GetPlayerStartPos()
        {
            return new Vector3f(-10, -10, 0);
        }


        /// <summary>
        /// Runs Resources/scripts/&lt;scriptname&gt; in a fresh Lua state that can create the
        /// registered types and call SetWorldInitData on this object. The script is expected to
        /// hand over its WorldInitData that way, because Finalise is then called on whatever
        /// mWorldInitData holds.
        /// </summary>
        internal void InitFromScript(string scriptname)
        {
            Lua lua = new Lua();

            LuaHelper.LoadDefaultAssemblies(lua);
            LuaHelper.RegisterType(lua, "Proteus.World.WorldInitData");
            LuaHelper.RegisterType(lua, "Proteus.World.TimeOfDay");
            LuaHelper.RegisterType(lua, "Proteus.World.TerrainPaintData");
            LuaHelper.RegisterType(lua, "Tianxia.Model.Weather");

            //World Init Data
            LuaHelper.RegisterFunction(lua, this, "SetWorldInitData");

            lua.DoFile("Resources/scripts/" + scriptname);
            mWorldInitData.Finalise();
        }

        /// <summary>
        /// Called from the init script, not from C#. The object it receives becomes the world's
        /// settings, which the constructor then partly overwrites.
        /// </summary>
        public void SetWorldInitData(WorldInitData initData)
        {
            mWorldInitData = initData;
        }

        /// <summary>
        /// The order of these calls matters. Plants need regions and tiles; the omphalos and
        /// interest nodes need region terrain data; tile features come from region groups; roads
        /// need the interest node types; InitSeasonalStuff comes last and starts audio loading and
        /// creates the palettes.
        /// </summary>
        void CreateWorld()
        {
            // Skipped when CreateIslandSilhouette has already built the heightmap, so the
            // heightmap shown in the silhouette is the one the world uses.
            if (mRawTxHeightmap == null)
                CreateHeightmap();
         
            InitGameWorldGrid();
        
            Console.WriteLine("==== Setting Terrain Surface/Features ====");
            MakeGameRegionSet(mRawTxHeightmap.RegionSystem);
            SetRegionGroups();
            SetSoilAndFlora();
            SetInterestFeatures();
            SetTerrainSurfaceAndFeaturesFromRegions();
            ConnectRoadTerminals();
            InitSeasonalStuff();
        }

        RouletteWheel<string> mGrowableHerbs;
        RouletteWheel<string> mGrowableTrees;

        /// <summary>
        /// Sets soils from water runoff, then alternates random scattering with many spreading
        /// rounds so that plants grow outwards from their first seeds. After that it sprinkles
        /// seaweed per region and thins major objects with FinalisePlants.
        /// </summary>
        void SetSoilAndFlora()
        {
            mPlacedPlantCache = new List<Vector2i>();

            mGrowableHerbs = mWorldDatabase.GetGrowablePlants<WDBI_Herb>(RNG);
            mGrowableTrees = mWorldDatabase.GetGrowablePlants<WDBI_Tree>(RNG);
            
            int iterations = 1;
            //master loop:

            for (int w = 0; w < iterations; w++)
            {
                SetSoils();

                // Each of the 50 rounds scatters plants and then runs the spreading step 5 times
                // on worlds under 96 tiles, or 500 times on larger ones. A 128-tile world
                // therefore runs 25,000 spreading steps.
                int num_scatterings = 50;
                int num_spreadings = WorldSize < 96 ? 5 : 500;
                for (int scatterRound = 0; scatterRound < num_scatterings; scatterRound++)
                {
                    ScatterPlants();
                    for (int spreadRound = 0; spreadRound < num_spreadings; spreadRound++)
                        SpreadPlants();
                }
            }
            // Each region flips a coin for a high (0.5) or low (0.05) seaweed chance per tile.
            // Seaweed is only attempted where its strength is above 0, and it still has to pass
            // TryToPlant's threshold.
            foreach (var region in mGameWorldRegions.Values)
            {
                //semi-random chance to place seaweed in region
                float chance_seaweed = RNG.RandomBool() ? 0.5f : 0.05f; 

                var seaweed = mWorldDatabase.GetItem("seaweed") as WDBI_Herb;
                foreach (MapTile mapTile in region.Tiles)
                {
                    if (RNG.RandomBool(chance_seaweed) && seaweed.GetStrengthAt(mapTile) > 0)
                        TryToPlant(false, seaweed.Name, mapTile.Pos);
                }
            }

            // Runs after all planting. Thinning earlier would let spreading refill the cleared
            // tiles.
            FinalisePlants();
        }
        

        /// <summary>
        /// Wetness has to be set before DetermineTerrain is called on each tile.
        /// </summary>
        void SetSoils()
        {
            SimulateWaterRunoff();

            for (int x = 0; x < WorldSize; x++)
            {
                for (int y = 0; y < WorldSize; y++)
                {
                    MapTile mapTile = GetTile(x, y);
                    mapTile.DetermineTerrain();
                }
            }
        }

        /// <summary>
        /// Starts one downhill walk at every tile and counts how many walks pass through each tile.
        /// Valleys where many paths meet get high counts, and those counts become the tiles' soil
        /// wetness.
        /// </summary>
        void SimulateWaterRunoff()
        {
            float [,] waterAmounts = new float[WorldSize, WorldSize];

            //accumulate values for all tiles
            for (int x = 0; x < WorldSize; x++)
            {
                for (int y = 0; y < WorldSize; y++)
                {
                    //determine path from this tile
                    DoWaterBlob(x, y, waterAmounts);
                }
            }

            //find values for normalization
            float maxWater = 0;
            for (int x = 0; x < WorldSize; x++)
            {
                for (int y = 0; y < WorldSize; y++)
                {
                    float value = waterAmounts[x, y];
                    maxWater = Math.Max(maxWater, value);
                }
            }

            // SmoothArray returns the array it is given, so the wetness set below is the raw visit
            // count.
            waterAmounts = SmoothArray(waterAmounts);

            for (int x = 0; x < WorldSize; x++)
            {
                for (int y = 0; y < WorldSize; y++)
                {
                    MapTile mapTile = GetTile(x, y);
                    // Values range from 1, for a tile only its own walk touches, up to roughly the
                    // number of tiles whose walk passes through it.
                    mapTile.SetSoilWetness(waterAmounts[x, y]);
                }
            }
        }
        float[,] SmoothArray(float [,] input)
        {
            return input;            
        }

        /// <summary>
        /// Follows the steepest downhill direction from the start tile one grid step at a time,
        /// adding 1 to every tile it enters, including the start and the final flat tile. It stops
        /// on a tile whose normal has no horizontal part, on leaving the grid, or on returning to a
        /// recently visited position.
        /// </summary>
        void DoWaterBlob(int startX, int startY, float [,] waterAmounts)
        {
            List<Vector2i> visitedPositions = new List<Vector2i>();
            Vector2i pos = new Vector2i(startX, startY);
            bool wasOcean = false;
            do
            {
                if (visitedPositions.Contains(pos))        //stop any loops
                    return;

                //this is to keep the number of tiles visited relatively small - obviously some would be good for other stuff like water table
                if (visitedPositions.Count > 10)
                    visitedPositions.RemoveRange(10, visitedPositions.Count - 10);
                // Trimming to ten before inserting keeps at most the eleven most recent positions,
                // so loop detection only looks that far back.
                visitedPositions.Insert(0, pos);

                MapTile mapTile = GetTile(pos);
                if (mapTile == null) return;
                waterAmounts[pos.X, pos.Y] += 1;
                Vector2f normal = mapTile.Normal.XY;
                if (normal.IsZero())
                    wasOcean = true;
                else
                {
                    // GetNormalFromHeightSamples tilts the normal towards lower ground, so
                    // stepping along its horizontal part moves downhill, rounded to one of the
                    // eight neighbouring cells.
                    Vector2i dir = normal.GetEightWayGridDir();
                    pos += dir;
                }
            } while (!wasOcean);
        }

        /// <summary>
        /// Trees are seeded once per round on worlds under 96 tiles and 17 times otherwise. Herbs
        /// are always given 60 attempts per round.
        /// </summary>
        void ScatterPlants()
        {
            //in this function, we equally divide up a number of plants across the different types depending on their commonness levels 
            ScatterPlants<WDBI_Tree>(WorldSize < 96 ? 1 : 17);
            ScatterPlants<WDBI_Herb>(60);
        }

        /// <summary>
        /// Spreads `number` planting attempts over every plant of type T that takes part in
        /// scattering, in proportion to its commonness. Each attempt goes to a uniformly random
        /// tile. A plant that fails TryToPlant's strength test on that tile simply does not grow
        /// there.
        /// </summary>
        private void ScatterPlants<T>(int number) where T : WDBI_Plant
        {
            // Compares the short type names, so the tree flag passed to TryToPlant is true only
            // when T is exactly WDBI_Tree, not a subtype with a different name.
            bool isTree = typeof(T).Name == typeof(WDBI_Tree).Name;

            List<T> plants = WorldDatabase.GetAll<T>();

            //calculate sum of commonness 
            float commonness = 0;
            // Iterates backwards so that RemoveAt does not shift entries that have not been
            // visited yet. Only scattering plants are counted in the sum.
            for (int i = plants.Count - 1; i >= 0; i--)
            {
                T p = plants[i];
                if (p.UseInScatterStep)
                    commonness += p.Commonness;
                else
                    plants.RemoveAt(i);
            }

            //decide whether floor or ceil will maintain terr soil prevalence

            List<string> commons = new List<string>();
            // For example, 60 herbs with commonness 1, 2 and 3 (sum 6) give 10 per unit: 10, 20
            // and 30 entries. Because each count is rounded up, 17 trees over commonness 1 and 2
            // give ceil(5.67) + ceil(11.33) = 6 + 12 = 18 attempts.
            float num_per_commonness = (number) / (commonness);
            foreach (var p in plants)
            {
                float ideal_num = num_per_commonness * p.Commonness;

                int n = (int)Math.Ceiling(ideal_num); //ceiling to always have 1...otherwise have chance only
                for (int i = 0; i < n; i++)
                    commons.Add(p.Name);
            }
            // Nothing else removes entries from commons, so this ends only because PickFromList
            // takes the chosen entry out when its second argument is true.
            while (commons.Count > 0)
            {
                string pName = RNG.PickFromList(commons, true);
                // Two draws per attempt, x then y, uniform over the whole grid, ocean included.
                Vector2i mapTile = new Vector2i(((MonoRandom)RNG).Next(WorldSize), ((MonoRandom)RNG).Next(WorldSize));
                TryToPlant(isTree, pName, mapTile);
            }
        }

        /// <summary>
        /// Normal planting, which has to pass the strength tests.
        /// </summary>
        public void TryToPlant(bool tree, string plantName, Vector2i pos)
        { TryToPlant(tree, plantName, pos, false); }

        /// <summary>
        /// Tiles that may act as spreading sources. An entry is added at most once, and only when a
        /// plant actually grows there.
        /// </summary>
        private List<Vector2i> mPlacedPlantCache;
        //Tries to plant the given plant at the given position
        public void TryToPlant(bool tree, string plantName, Vector2i pos, bool alwaysSucceed)
        {
            // pos must be on the grid, because the tile is used without a null check. Every
            // strength below is jittered by GetStrengthOfPlant, so repeated tries on one tile can
            // succeed or fail differently.
            MapTile mt = this.GetTile(pos);

            bool success = false;

            bool placingInWater = false;

            string existingTree = mt.TreeName;
            float existingTreeStrength = 0;
            // An existing tree is rated again here with fresh random jitter, not with the value it
            // had when it was planted.
            if (existingTree != null)
                existingTreeStrength = this.GetStrengthOfPlant(existingTree, pos);

            bool conflictingTile = false;
            // Returns the herbs on this tile that conflict with plantName and their strengths.
            // conflictingTile reports a tile-level conflict that blocks trees.
            Dictionary<string, float> existingHerbs = mt.GetConflictingExistingHerbs(plantName, out conflictingTile);
            float this_strength = this.GetStrengthOfPlant(plantName, pos);

            // A tree replaces an existing tree only when it is more than 0.45 stronger. For
            // example, an existing tree at 0.3 needs the newcomer above 0.75.
            if (tree)
            {
                if (existingTree != null)
                {
                    success = this_strength > existingTreeStrength + 0.45f;
                }
                else
                {
                    // On a conflicting tile, a coin flip can clear the conflict, so a new tree
                    // gets through about half the time when it is strong enough.
                    if (conflictingTile)
                        conflictingTile = conflictingTile && RNG.RandomBool();

                    if (!conflictingTile)
                        success = this_strength > 0.45f;
                } 
            }
            else
            {
                // The newcomer is compared only with the strongest conflicting herb and must beat
                // it by more than 0.45. On success, every conflicting herb is removed, not just
                // that strongest one.
                if (existingHerbs.Count > 0)
                {
                    string theirs = null; float strengthTheirs = 0;
                    foreach (var herb in existingHerbs)
                        if (theirs == null || herb.Value > strengthTheirs)
                        {
                            theirs = herb.Key;
                            strengthTheirs = herb.Value;
                        }

                    success = this_strength > strengthTheirs + 0.45f;
                    placingInWater = false;
                }
                else
                {
                    // With no conflicting herbs, the herb only needs strength above 0.45 and is
                    // added alongside whatever is already on the tile. The flag below stops any
                    // removal.
                    success = this_strength > 0.45f;
                    placingInWater = true;
                }
            }

            // alwaysSucceed skips every strength test and conflict check. The plant's actual type
            // comes from the database, not from the tree argument.
            if (success || alwaysSucceed)
            {
                WDBI_Plant plant = this.WorldDatabase.GetItem(plantName) as WDBI_Plant;
                if (plant is WDBI_Tree)
                {
                    mt.SetTree(plantName);
                }
                else if (plant is WDBI_Herb)
                {
                    if(!placingInWater)
                    foreach (var key in existingHerbs.Keys)
                        mt.RemoveHerb(key);
                    mt.AddHerb(plantName);
                }

                // A LimitedSpread of 0 always caches the tile. Any other value is used as the
                // chance that this tile becomes a spreading source.
                if (plant.LimitedSpread == 0 || RNG.RandomBool(plant.LimitedSpread))
                {
                    if (!mPlacedPlantCache.Contains(pos))
                        mPlacedPlantCache.Add(pos);
                }
            }
        }

        /// <summary>
        /// Returns the plant's suitability for the tile, multiplied by a random factor between 0.9
        /// and 1.1. A base of 0.5 therefore gives between 0.45 and 0.55, right at the 0.45
        /// threshold TryToPlant uses. Each call draws from RNG.
        /// </summary>
        private float GetStrengthOfPlant(string plantName, Vector2i pos)
        {
            WDBI_Plant p = this.WorldDatabase.GetItem(plantName) as WDBI_Plant;
            MapTile mt = GetTile(pos); 
            
            float v = 0.1f; //10%
            float strength = p.GetStrengthAt(mt) * this.RNG.RandomInRange(1 - v, 1 + v);
            
            return strength;
        }


        /// <summary>
        /// Picks one cached source tile and one of its plants, then tries to plant NumOffspring
        /// copies at random nearby tiles. Does nothing until something has been cached by a
        /// successful planting.
        /// </summary>
        private void SpreadPlants()
        {
            if (mPlacedPlantCache.Count == 0) return;

            //select a random tile from the placed tile cache and try one of it's plants to propagate
            Vector2i pos = RNG.PickFromList(mPlacedPlantCache, false);
            MapTile mt = GetTile(pos);

            List<string> plantsHere = new List<string>();
            if (mt.TreeName != null) plantsHere.Add(mt.TreeName);
            plantsHere.AddRange(mt.HerbNames);

            // Cached tiles are expected to still hold at least one plant. Planting only replaces
            // plants and FinalisePlants runs after all spreading, so an empty cached tile is
            // treated as an error.
            if (plantsHere.Count == 0)
                throw new Exception("plant error");

            string plantName = RNG.PickFromList(plantsHere, false);

            WDBI_Plant plant = this.WorldDatabase.GetItem(plantName) as WDBI_Plant;

            int offspring = plant.NumOffspring;
            for (int i = 0; i < offspring; i++)
            {
                Vector2i newpos = RandomOffspringPos(pos, plant.SpreadDistance);
                // RandomOffspringPos returns the source tile when the target falls off the grid,
                // so this check throws those offspring away. Offspring landing back on the source
                // tile by distance are skipped too.
                if (pos != newpos)
                {
                    bool tree = plant is WDBI_Tree;
                    TryToPlant(tree, plantName, newpos);
                }
            }
        }

        /// <summary>
        /// Moves from the centre of the source tile in a random direction by a distance drawn
        /// between 0.8 and maxDistance. For example, source (10, 10), direction (1, 0) and distance
        /// 2.3 reach (12.8, 10.5), which is tile (12, 10).
        /// </summary>
        private Vector2i RandomOffspringPos(Vector2i sourcePos, float maxDistance)
        {
            Vector2f ofs = RNG.RandomVec2fDir();
            float dist0 =  RNG.RandomInRange(0.8f, maxDistance);
            ofs *= dist0;
            Vector2f to = new Vector2f(sourcePos.X + 0.5f, sourcePos.Y + 0.5f);
            to += ofs;
            MapTile mt = this.GetTile(to);
            // Off-grid targets return sourcePos, which SpreadPlants treats as "no offspring".
            if (mt != null)
                return mt.Pos;
            else
                return sourcePos;
        }

        /// <summary>
        /// Splits the map into 2 by 2 blocks and clears major objects from one tile in each. A
        /// random offset (ox, oy) is drawn, and only the tile whose x differs from ox and whose y
        /// differs from oy passes the test; with offset (0, 1) that is block tile (1, 0).
        /// </summary>
        void FinalisePlants()
        {
            int spacing = 2;

            for (int i = 0; i < WorldSize; i += spacing)
            {
                for (int j = 0; j < WorldSize; j += spacing)
                {
                    // Two RNG draws per block, even though only one tile is cleared.
                    Vector2i offset = new Vector2i(((MonoRandom)RNG).Next(spacing), ((MonoRandom)RNG).Next(spacing));
                    for (int q = 0; q < spacing; q++)
                        for (int qq = 0; qq < spacing; qq++)
                            if (q != offset.X && qq != offset.Y)
                            {
                                MapTile mt = this.GetTile(i+q, j+qq);
                                mt.ClearAllObjects(ObjData.Class.Major);
                            }
                }
            }
        }

        /// <summary>
        /// Builds a side-view silhouette of the island as a texture. For every map column it takes
        /// the tallest height along y, scales it by verticalScale, and fills that many pixels up
        /// from the bottom of a square power-of-two surface that treats black as transparent.
        /// </summary>
        public TextureHandle CreateIslandSilhouette(int verticalScale)
        {
            // Always builds a new heightmap and stores it in mRawTxHeightmap, so a later
            // CreateWorld reuses this one and does not draw its own.
            CreateHeightmap();
            int size = Utils.NextLargestPowerOfTwo(WorldSize);
            Color[,] output = new Color[1, size];
            for (int y = 0; y < size; y++)
                output[0, y] = Color.White;

            var surf = new SdlDotNet.Graphics.Surface(size, size);
            surf.Transparent = true;
            surf.TransparentColor = Color.Black;

            // Centres the island horizontally. For example, WorldSize 100 rounds up to a 128-pixel
            // surface, giving a 14-pixel margin on each side.
            int offx = (size - WorldSize) / 2;

            for (int x = 0; x < WorldSize; x++)
            {
                float maxHeightForX = 0;
                for (int y = 0; y < WorldSize; y++)
                    maxHeightForX = Math.Max(maxHeightForX, mTxWorld.ReadMap(x, y));

                // The outermost column is drawn at a quarter height and the next one in at half
                // height, so the silhouette slopes down at both ends.
                int distToSide = Math.Min(x, WorldSize - 1 - x);
                if (distToSide == 0)
                    maxHeightForX *= 0.25f;
                else if (distToSide == 1)
                    maxHeightForX *= 0.5f;


                int scaledHeight = (int)(verticalScale * maxHeightForX);

                var rect = new Rectangle(0, 0, 1, size);

                int drawX = x + offx;
                // Draws the column bottom-up in chunks the height of the blank sprite, starting at
                // size - scaledHeight. A height of 0 draws nothing.
                for (int y = size - scaledHeight; y < size; y += ProteusGame.ProteusInstance.BlankSprite.TextureHeight)
                    surf.Blit(ProteusGame.ProteusInstance.BlankSprite.Surface, new Point(drawX, y), rect);
            }

            TextureHandle th = new TextureHandle();
            // The texture name is built from seed and size, so two silhouettes of the same world
            // get the same name and CRC.
            th.filename = "silhouette" + WorldInitData.WorldSeed + "/" + WorldInitData.WorldSize;
            th.crc = CRC.GetCrc32(th.filename);
            TextureLoader.Instance.Add(th, surf);

            return th;
        }

        /// <summary>
        /// Returns a square surface whose side is Utils.NextLargestPowerOfTwo of texSize.
        /// </summary>
        public static Surface MakeNewPowerOfTwoSurface(int texSize)
        {
            int size = (int)Utils.NextLargestPowerOfTwo((uint)texSize);
            return new Surface(size, size);
        }

        /// <summary>
        /// Runs the terrain builder steps (initialise, node-based base terrain, clamp heights to 0
        /// to 100000) until DoStep reports completion. It then flattens near-zero heights and the
        /// map border to exactly 0 and keeps the generator, whose region system CreateWorld turns
        /// into game regions.
        /// </summary>
        void CreateHeightmap()
        {
            // The terrain has one more row and column than the tile grid.
            mTxWorld = new Tianxia.Model.World(WorldSize + 1, WorldSize + 1, mWorldInitData.WorldSeed);

            mTxWorldBuilder = new Tianxia.Model.Builder.WorldBuilder(mTxWorld);

            mTxWorldBuilder.AddStep(new WGS_InitTerrain());

            int jumpStart, jumpEnd, sameEnd;
            // Balanced worlds use fixed generator parameters. Other worlds draw all three from the
            // seeded RNG, which shifts every later draw compared with a balanced world.
            if (this.WorldInitData.BalancedGeography)
            {
                jumpStart = 16;
                jumpEnd = 20;
                sameEnd = 33;
            }
            else
            {
                jumpStart = ((MonoRandom)RNG).Next(10, 22);
                jumpEnd = ((MonoRandom)RNG).Next(15, 26);
                sameEnd = ((MonoRandom)RNG).Next(28, 41);
            }
            float cloud_height = this.WorldInitData.CloudLayerHeight + 0;
            WGS_NodelandBaseTerrain heightmapGenerator = new WGS_NodelandBaseTerrain(true, jumpStart, jumpEnd, sameEnd, cloud_height);
            mTxWorldBuilder.AddStep(heightmapGenerator);
            mTxWorldBuilder.AddStep(new WGS_ClampTerrain(0, 100000));

            Console.WriteLine("==== Building heightmap ====");
            // Synchronous: the builder's steps all run here before the method goes on.
            while (!mTxWorldBuilder.DoStep()) { }

            for (int i = 0; i < WorldSize; i++)
            {
                for (int j = 0; j < WorldSize; j++)
                {
                    // Heights below 0.01 become exactly 0, and so does every border cell. The
                    // island therefore meets flat sea level at the edge, which IsFullyZeroHeight
                    // and the water-runoff stop test rely on.
                    if (mTxWorld.Terrain.TerrainTile(i, j).Height < 0.01f)
                        mTxWorld.Terrain.TerrainTile(i, j).Height = 0;
                    else if (i == 0 || i == WorldSize - 1 || j == 0 || j == WorldSize - 1)
                        mTxWorld.Terrain.TerrainTile(i, j).Height = 0;

                }
            }


            int min, max, avg;
            GetSizeStats(heightmapGenerator.Regions, out min, out max, out avg);

            mRawTxHeightmap = heightmapGenerator;
        }

        /// <summary>
        /// Reports the smallest, largest and integer-mean interior tile counts of the regions. For
        /// example, counts 3, 5 and 8 give min 3, max 8 and avg 16 / 3 = 5.
        /// </summary>
        void GetSizeStats(List<SpreadingRegion> regions, out int min, out int max, out int avg)
        {
            min = 100000000;
            max = 0;
            avg = 0;
            for (int i = 0; i < regions.Count; i++)
            {
                int num = regions[i].InternalTiles.Count;
                avg += num;
                min = Math.Min(min, num);
                max = Math.Max(max, num);
            }

            avg /= regions.Count;
        }
        #region World Features

        GameWorldRegion mOmphalosRegion;

        /// <summary>
        /// Places the central landmark region (Circle), surrounds it with StoneAvenue regions
        /// unless a debug node type is forced, then lets the interest node system assign nodes to
        /// the rest. Roads later connect regions by these node types.
        /// </summary>
        private void SetInterestFeatures()
        {
            SetOmphalos();
            mOmphalosRegion.InterestNodeType = InterestNodeType.Circle;
            if (InterestNodeSystem.DebugNodeType == InterestNodeType.None)
                foreach (GameWorldRegion gwr in mOmphalosRegion.NeighbourRegions)
                {
                    gwr.InterestNodeType = InterestNodeType.StoneAvenue;
                }

            // Created here, during CreateWorld, so InterestNodeSystem is null until then.
            mInterestNodeSystem = new InterestNodeSystem(RNG, mWorldInitData.WorldWildness, mWorldInitData.EasterEggs);
            mInterestNodeSystem.DetermineNodes(this);
        }

        /// <summary>
        /// Picks a random flat region for the centre landmark, preferring one whose central tile
        /// lies strictly inside the middle half of the map in both axes. For example, with
        /// WorldSize 128 both coordinates must lie between 33 and 95.
        /// </summary>
        private void SetOmphalos()
        {
            List<GameWorldRegion> acceptableRegions = new List<GameWorldRegion>();
            List<GameWorldRegion> allRegions = new List<GameWorldRegion>();
            foreach (GameWorldRegion gwr in this.GameWorldRegions.Values)
            {
                if (gwr.GeoData.MyTerrain == GeographicRegionData.Terrain.Flat)
                {
                    if (gwr.CentralTile.X > WorldSize / 4)
                        if (gwr.CentralTile.X < WorldSize * 3 / 4)
                            if (gwr.CentralTile.Y > WorldSize / 4)
                                if (gwr.CentralTile.Y < WorldSize * 3 / 4)
                                    acceptableRegions.Add(gwr);

                    allRegions.Add(gwr);
                }
            }

            // When no flat region is central enough, any flat region is used.
            if (acceptableRegions.Count > 0)
                mOmphalosRegion = RNG.PickFromList(acceptableRegions, false);
            else
                mOmphalosRegion = RNG.PickFromList(allRegions, false);
        }

        /// <summary>
        /// Compares by region id, so a different object with the same id also counts.
        /// </summary>
        public bool IsOmphalos(GameWorldRegion gwr)
        {
            return gwr.Id == mOmphalosRegion.Id;
        }

        int[,] mTempTownTemplate = new int[,] { { 0, 2, 1, 0, 0 }, { 2, 2, 1, 2, 2 }, { 2, 3, 1, 1, 1 }, { 2, 2, 1, 2, 2 }, { 0, 2, 1, 0, 0 } };
        List<Town> mTowns = new List<Town>();

        void DoTownPlanning() 
        {
        }

        public List<Town> Towns
        {
            get { return mTowns; }
        }

        #region Roads and road termini

        /// <summary>
        /// First widens the off-the-path marking by one ring of neighbours. It then joins every
        /// pair of primary terminal regions with a road, then links each secondary terminal to the
        /// nearest road tile. Each road found is painted onto its tiles and added to mRoads.
        /// </summary>
        void ConnectRoadTerminals()
        {
            Console.WriteLine("   ---- Connecting Road Terminals");

            List<GameWorldRegion> branches = new List<GameWorldRegion>();
            //Are there any particular off -the-path landmarks that we want to mark as special? E.g. Those legged statues ;)
            foreach (var region_i in GameWorldRegions.Values)
            {
                // Neighbours are collected first and marked afterwards, so a newly marked region
                // does not spread the marking further in this pass.
                if (region_i.OffThePath)
                {
                    foreach (var region_j in region_i.NeighbourRegions)
                        branches.Add(region_j);
                }
            }
            foreach (var branch in branches)
                branch.OffThePath = true;

            List<GameWorldRegion> primaryTerminals = FindRoadTerminals(RoadTerminal.Primary);

            // Every pair is joined once, so n primary terminals make n(n-1)/2 roads; 4 terminals
            // make 6. If any pair has no path, the method returns at once: later pairs and all
            // secondary roads are not built.
            for (int i = 0; i < primaryTerminals.Count; i++)
            {
                for (int j = i + 1; j < primaryTerminals.Count; j++)
                {
                    List<MapTile> solution = CreateRoadBetweenRegions(primaryTerminals[i], primaryTerminals[j]);
                    if (solution != null)
                    {
                        mRoads.Add(new Road(solution));
                        PaintRoad(solution);
                    }
                    else
                        return;
                }
            }

            List<GameWorldRegion> secondaryTerminals = FindRoadTerminals(RoadTerminal.Secondary);

            // Secondary terminals are handled in order. Each new road is added to mRoads straight
            // away, so later secondaries may connect to an earlier secondary road instead of a
            // primary one.
            for (int i = 0; i < secondaryTerminals.Count; i++)
            {
                MapTile t1 = GetTile(secondaryTerminals[i].CentralTile);
                // Null only when there are no roads at all, and then this terminal is skipped.
                MapTile t2 = FindNearestRoadTile(t1);
                if (t2 != null)
                {
                    List<MapTile> solution = CreateRoadBetweenTiles(t1, t2);
                    if (solution != null)
                    {
                        PaintRoad(solution);
                        mRoads.Add(new Road(solution));
                    }
                }
            }
        }

        /// <summary>
        /// Finds signpost spots at road ends, at town edges and at real junctions (tiles with more
        /// than two road neighbours). It drops town-edge spots that lie near a junction, then has
        /// each remaining spot work out directions to the road ends and create its object.
        /// townStyle limits road ends and town-edge spots to roads that touch towns.
        /// </summary>
        private void PlaceSignposts(bool townStyle)
        {
            //We need to do 2 steps: Find signposts locations, then find directions. Theoretically could be done in
            //the same pass though!
            List<MapTile> roadEnds = new List<MapTile>();
            List<SignpostLoc> signSpots = new List<SignpostLoc>();
            for (int i = 0; i < mRoads.Count; i++)
            {
                Road r = mRoads[i];
                // In town style, only ends inside a town region become destinations. Otherwise
                // both ends of every road do.
                GameWorldRegion reg1 = r.Tiles[0].Region;
                if (reg1.Town != null || !townStyle)
                    roadEnds.Add(r.Tiles[0]);
                GameWorldRegion reg2 = r.Tiles[r.Tiles.Count - 1].Region;
                if (reg2.Town != null || !townStyle)
                    roadEnds.Add(r.Tiles[r.Tiles.Count - 1]);

                if (townStyle)
                {
                    MapTile firstOutsideTile = null;
                    MapTile lastOutsideTile = null;

                    // Finds the first run of tiles that are either outside a town or past index 3,
                    // stopping three tiles before the end. For a 20-tile road that starts in a
                    // town, tiles 4 to 17 qualify, so signs go at tiles 4 and 17.
                    for (int j = 0; j < r.Tiles.Count; j++)
                    {
                        MapTile rt = r.Tiles[j];
                        if ((rt.Region.Town == null) || j > 3)
                            if (j <= (r.Tiles.Count - 3))
                            {
                                if (firstOutsideTile == null)
                                    firstOutsideTile = rt;
                                lastOutsideTile = rt;
                                continue;
                            }

                        if (lastOutsideTile != null)
                            break;
                    }


                    if (firstOutsideTile != null)
                        signSpots.Add(new SignpostLoc(SignpostLoc.Type.TownPerimeter, firstOutsideTile));
                    if (lastOutsideTile != null)
                        signSpots.Add(new SignpostLoc(SignpostLoc.Type.TownPerimeter, lastOutsideTile));
                }

                // Only junction tiles with more than two road neighbours get a sign. A plain bend
                // on one road does not.
                foreach (int ind in r.JunctionIndices)
                {
                    MapTile mt = r.Tiles[ind];
                    int roadExits = 0;
                    foreach (MapTile neighbour in mt.GetNeighbours(true))
                        if (neighbour.TerrainAddition.IsRoad())
                            roadExits++;
                    if (roadExits > 2)
                        signSpots.Add(new SignpostLoc(SignpostLoc.Type.Junction, mt));
                }
            }

            if (townStyle)
            {
                // A helper region system covering the map is used to measure closeness to
                // junctions. Road tiles are set to false in its mask before regions are seeded.
                SpreadingRegionSystem nodelandSurrogate = new SpreadingRegionSystem(WorldSize, WorldSize, RNG);
                nodelandSurrogate.Mask = nodelandSurrogate.MakeBlankMask(true);
                for (int i = 0; i < mRoads.Count; i++)
                {
                    for (int j = 0; j < mRoads[i].Tiles.Count; j++)
                    {
                        MapTile mt = mRoads[i].Tiles[j];
                        if (mt.TerrainAddition.IsRoad())
                        {
                            Vector2i p = mt.Pos;
                            nodelandSurrogate.Mask[p.X, p.Y] = false;
                        }
                    }
                }

                foreach (SignpostLoc location in signSpots)
                {
                    // Only junction spots seed regions. Five growth rounds, with every region
                    // growing each round, decide how far from a junction counts as near.
                    if (location.TypeOfSign == SignpostLoc.Type.Junction)
                    {
                        //for now
                        nodelandSurrogate.SeedSingleRegion(location.Centre.Pos);
                    }
                }
                int numberOfHubIterations = 5;
                nodelandSurrogate.GrowEachRegionEachIteration = true;
                nodelandSurrogate.Grow(numberOfHubIterations);

                // Iterates backwards so that RemoveAt is safe. A town-edge spot inside any grown
                // junction region is dropped, leaving the junction sign to serve that area.
                for (int i = signSpots.Count - 1; i >= 0; i--)
                {
                    SignpostLoc sl = signSpots[i];
                    if (sl.TypeOfSign == SignpostLoc.Type.TownPerimeter)
                    {
                        if (nodelandSurrogate.GetRegionAtTile(sl.Centre.Pos) != null)
                            signSpots.RemoveAt(i);
                    }
                }
            }

            // All directions are set before any object is created, using the shared tile path
            // finder and the collected road ends.
            foreach (SignpostLoc loc in signSpots)
                loc.SetDirections(TilePathFinder, roadEnds);

            foreach (SignpostLoc loc in signSpots)
                loc.MakeObject();
        }

        /// <summary>
        /// Brute-force scan of every tile of every road, comparing squared distances. On a tie the
        /// first tile found wins. Returns null when there are no roads.
        /// </summary>
        private MapTile FindNearestRoadTile(MapTile startTile)
        {
            MapTile nearest = null;
            float bestDistSqr = float.MaxValue;
            foreach (var road in this.Roads)
            {
                foreach (var tile in road.Tiles)
                {
                    Vector2i dp = (tile.Pos - startTile.Pos);
                    float distSqr = dp.LengthSquared;
                    if (distSqr < bestDistSqr)
                    {
                        nearest = tile;
                        bestDistSqr = distSqr;
                    }
                }
            }

            return nearest;
        }

        /// <summary>
        /// A region qualifies when its interest node type has construction info whose RoadTerminal
        /// matches. Regions whose node type has no info are skipped. The order follows the
        /// dictionary's enumeration.
        /// </summary>
        List<GameWorldRegion> FindRoadTerminals(RoadTerminal roadTerminal)
        {
            List<GameWorldRegion> roadTerminals = new List<GameWorldRegion>();
            foreach (var region in GameWorldRegions.Values)
            {
                InterestNodeConstructionInfo info = InterestNodeSystem.GetInfo(region.InterestNodeType);

                if (info == null) continue;
                if (info.RoadTerminal != roadTerminal) continue;

                roadTerminals.Add(region);
            }
            return roadTerminals;
        }

        /// <summary>
        /// True when any tile on the path belongs to a terminal region other than the two end
        /// regions. Tiles without a region are ignored.
        /// </summary>
        private bool CheckForOtherTerminalsOnPath(List<MapTile> roadTiles, GameWorldRegion regionI, GameWorldRegion regionJ)
        {
            for (int i = 0; i < roadTiles.Count; i++)
            {
                var debugRegion = roadTiles[i].Region;

                if (debugRegion == null)
                {
                    continue;
                }

                InterestNodeConstructionInfo info = InterestNodeSystem.GetInfo(debugRegion.InterestNodeType);
                if (info != null)
                {
                    if (info.RoadTerminal != RoadTerminal.None && debugRegion.Id != regionI.Id && debugRegion.Id != regionJ.Id)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Plaza tiles keep their plaza type, but every tile on the path, plazas included, has its
        /// objects cleared.
        /// </summary>
        private void PaintRoad(List<MapTile> roadTiles)
        {
            for (int i = 0; i < roadTiles.Count; i++)
            {
                if (roadTiles[i].TerrainAddition != TerrainAdditionType.Plaza)
                    roadTiles[i].TerrainAddition = TerrainAdditionType.Road;
                
                roadTiles[i].ClearObjects();
            }
        }

        private List<MapTile> CreateRoadBetweenRegions(GameWorldRegion region, GameWorldRegion region_2)
        {
            MapTile t0 = GetTile(region.CentralTile);
            MapTile t1 = GetTile(region_2.CentralTile);
            return CreateRoadBetweenTiles(t0, t1);
        }

        /// <summary>
        /// Runs the A* search with road-building path costs. It returns null when no path exists,
        /// which ConnectRoadTerminals treats as failure.
        /// </summary>
        private List<MapTile> CreateRoadBetweenTiles(MapTile startTile, MapTile endTile)
        {
            RoadBuilderPathSpec rbps = new RoadBuilderPathSpec(startTile, endTile);

            List<MapTile> solution = TilePathFinder.FindPath(rbps);

            return solution;
        }

        #endregion

        /// <summary>
        /// Flood-fills the region neighbour graph into groups of regions that CanGroupWith allows
        /// together. Each pass adds every remaining neighbour of any current member, and a group is
        /// closed when a pass adds nothing. For a chain A-B-C where each link may group: pass 1
        /// adds B, pass 2 adds C, pass 3 adds nothing, giving group 1 = {A, B, C}.
        /// </summary>
        void SetRegionGroups()
        {
            //keep adding stuff to a group until we can't find any more

            List<int> remaining = new List<int>(mGameWorldRegions.Keys);
            List<int> group = null;
            int groupId = 1;

            // The second condition keeps the loop going after remaining empties, so the last open
            // group still gets closed and stored.
            while (remaining.Count > 0 || group != null)
            {
                if (group == null)
                {
                    group = new List<int>();
                    group.Add(remaining[0]);
                    remaining.RemoveAt(0);
                }

                List<int> gather = new List<int>();

                foreach (int gi in group)
                {
                    for (int i = remaining.Count - 1; i >= 0; i--)
                    {
                        int ni = remaining[i];
                        // Only the group member's CanGroupWith is asked. The gather check stops
                        // one region being taken twice in a pass.
                        if (mGameWorldRegions[gi].NeighbourIds.Contains(ni) && mGameWorldRegions[gi].CanGroupWith(mGameWorldRegions[ni]) && !gather.Contains(ni))
                        {
                            gather.Add(ni);
                            remaining.RemoveAt(i);
                        }
                    }
                }

                // Group ids start at 1 and rise by one per closed group.
                if (gather.Count > 0)
                {
                    group.AddRange(gather);
                }
                else
                {
                    mGWRGroups.Add(new GameWorldRegionGroup(this, groupId, group));
                    group = null;
                    groupId++;
                }
            }
        }

        /// <summary>
        /// Surface handling
        /// </summary>
        void SetTerrainSurfaceAndFeaturesFromRegions()
        {
            // Each group sets the features of its own tiles, in the order the groups were formed.
            foreach (GameWorldRegionGroup gwrg in mGWRGroups)
                gwrg.SetTileFeatures();
        }

        /// <summary>
        /// True only when the tile and every tile GetNeighbours(true) returns have all four corners
        /// at zero height.
        /// </summary>
        bool ShouldBeOcean(MapTile mapTile)
        {
            if (IsFullyZeroHeight(mapTile))
            {
                List<MapTile> neighbours = mapTile.GetNeighbours(true);
                foreach (var n in neighbours)
                    if (!IsFullyZeroHeight(n))
                        return false;
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Corners off the grid read as 0, so tiles at the map edge count towards being flat zero.
        /// </summary>
        bool IsFullyZeroHeight(MapTile mapTile)
        {
            float min;
            float max;
            GetTileMinMaxHeights(mapTile.Pos, out min, out max);
            return max <= 0.0001f;
        }

        /// <summary>
        /// Makes one game region per generator region, with the same id, and gives each tile to the
        /// region that wins among the four generator cells at its corners. Finally it hands each
        /// region its generator region to finish setup. A second call returns at once, so existing
        /// regions are never rebuilt.
        /// </summary>
        void MakeGameRegionSet(SpreadingRegionSystem patchworkGeneratorRegions)
        {
            if (mGameWorldRegions.Keys.Count > 0)
                return;

            //the wgen regions are quite useful as a 'set' so we copy the blighters and make them suitable for use in this map
            //first add the regions as empty...

            foreach (SpreadingRegion region in patchworkGeneratorRegions.Regions)
            {
                GeographicRegionData gData = (GeographicRegionData)region.Data;
                GameWorldRegion myRegion = new GameWorldRegion(this, region.Id, gData);
                mGameWorldRegions.Add(region.Id, myRegion);
            }
  
            //give each game 'tile' (no geometric or logical meaning) to the game region that is at the centre of most mapgen regions from that map patch.
            for (int x = 0; x < WorldSize; x++) //for whole worldMap
            {
                for (int y = 0; y < WorldSize; y++)
                {
                    // Samples the generator at the tile's own cell and the cells at +1 in x, in y
                    // and in both, so that neighbouring regions get a say at boundaries.
                    List<SpreadingRegion> surrounding = new List<SpreadingRegion>();
                    surrounding.Add(patchworkGeneratorRegions.GetRegionAtTile(new Vector2i(x, y)));
                    surrounding.Add(patchworkGeneratorRegions.GetRegionAtTile(new Vector2i(x + 1, y)));
                    surrounding.Add(patchworkGeneratorRegions.GetRegionAtTile(new Vector2i(x, y + 1)));
                    surrounding.Add(patchworkGeneratorRegions.GetRegionAtTile(new Vector2i(x + 1, y + 1)));

                    int dominantRegionIndex = GetDominantRegionAtTile(surrounding, patchworkGeneratorRegions);

                    mGameWorldRegions[dominantRegionIndex].AddTile(x, y);
                }
            }

            //Create the real regions which at point contains all vital data
            foreach (var realRegion in mGameWorldRegions.Values)
            {
                // Looks the generator region up by list position using the region's id, which
                // relies on ids matching positions in Regions.
                realRegion.FinaliseRegion(patchworkGeneratorRegions.Regions[realRegion.Id]);
            }
        }

        /// <summary>
        /// Counts how often each region appears among the four corner samples and returns the most
        /// frequent land region. It falls back to the most frequent ocean region only when there is
        /// no land.
        /// </summary>
        int GetDominantRegionAtTile(List<SpreadingRegion> regionsAtCorners, SpreadingRegionSystem srs)
        {
            //get occurrence counts
            Dictionary<int, int> occurrenceCounts = new Dictionary<int, int>();
            foreach (SpreadingRegion region in regionsAtCorners)
            {
                if (occurrenceCounts.ContainsKey(region.Id))
                    occurrenceCounts[region.Id]++;
                else
                    occurrenceCounts.Add(region.Id, 1);
            }

            //then the dominant land, and dominant water
            int oceanId = -1;
            int oceanCount = 0;
            int landId = -1;
            int landCount = 0;

            // The count must be strictly greater, so on a tie the region enumerated first keeps
            // the win. Corners A, A, B, B give whichever of A and B the dictionary lists first.
            foreach (int id in occurrenceCounts.Keys)
            {
                SpreadingRegion r = srs.GetRegionFromId(id);
                GeographicRegionData geoData = (GeographicRegionData)r.Data;

                // The non-ocean region wins whenever one is present, so a tile goes to ocean only if
                // all four corners are ocean.
                if (geoData.MyTerrain == GeographicRegionData.Terrain.Ocean)
                {
                    if (occurrenceCounts[id] > oceanCount)
                    {
                        oceanCount = occurrenceCounts[id];
                        oceanId = id;
                    }
                }
                else
                {
                    if (occurrenceCounts[id] > landCount)
                    {
                        landCount = occurrenceCounts[id];
                        landId = id;
                    }
                }
            }

            //Perfer landiness
            if (landId > -1)
                return landId; //return the index of the region with the most occurrences

            // With four samples, at least one id has been counted, so with no land an ocean id
            // must have been found.
            Utils.Assert(oceanId > -1);
            return oceanId;
        }
        #endregion

        //For debugging...
        protected virtual void PostInit() 
        {
        }      


        #region Coordinate-based stuff

        /// <summary>
        /// Bilinear height over the grid cell: it blends along y at both x edges, then along x. At
        /// fractions (0.5, 0.5) with corner heights 0, 0, 2, 2 along x it returns 1. Outside the
        /// grid it returns 0.
        /// </summary>
        internal float GetTerrainHeightOld(float x, float y)
        {
            //Would be good to cache that surface, as all per-frame computations will probably need areas surrounding the player
            
            float rx = (float)System.Math.Floor(x);
            float ry = (float)System.Math.Floor(y);

            Vector2i pos = new Vector2i((int)rx, (int)ry);

            if (PosValid(pos))
            {
                float h00 = SafeGetHeight(pos.X, pos.Y);
                float h01 = SafeGetHeight(pos.X, pos.Y+1);
                float h10 = SafeGetHeight(pos.X+1, pos.Y);
                float h11 = SafeGetHeight(pos.X + 1, pos.Y + 1);

                float heightAtX0 = Utils.Lerp(y - ry, 0, 1, h00, h01, true);
                float heightAtX1 = Utils.Lerp(y - ry, 0, 1, h10, h11, true);

                return Utils.Lerp(x - rx, 0, 1, heightAtX0, heightAtX1, true);
            }
            //else
                return 0f;
        }

        /// <summary>
        /// Treats each grid cell as two flat triangles and returns the height of the triangle the
        /// point lies in. Positions outside the grid return 0, and corners beyond the last row or
        /// column read as 0.
        /// </summary>
        internal float GetTerrainHeight(float x, float y)
        {
            //Would be good to cache that surface, as all per-frame computations will probably need areas surrounding the player

            float rx = (float)System.Math.Floor(x);
            float ry = (float)System.Math.Floor(y);

            Vector2i pos = new Vector2i((int)rx, (int)ry);

            if (PosValid(pos))
            {
                float h11 = SafeGetHeight(pos.X + 1, pos.Y + 1);
                float h01 = SafeGetHeight(pos.X + 0, pos.Y + 1);
                float h10 = SafeGetHeight(pos.X + 1, pos.Y);
                float h00 = SafeGetHeight(pos.X, pos.Y);

                // The diagonal alternates in a checkerboard. Cells where X - Y is even split along
                // (0,0)-(1,1). The others split along (1,0)-(0,1).
                bool slopeLeftLine = (Math.Abs(pos.X - pos.Y) % 2) == 0;

                float i = x - rx;
                float j = y - ry;
                
                float ret;
                if (slopeLeftLine)
                {
                    // Worked example for an even cell with h00 = 0, h01 = 2, h11 = 4 at i = 0.25,
                    // j = 0.75 (so i < j): base h01 = 2, plus 0.25 × (4 - 2), plus 0.25 × (0 - 2),
                    // gives 2, which matches the plane z = 2x + 2y.
                    if(i < j) ret = GetTerrainHeightTri(h01, i, h11, 1 - j, h00);
                    else ret = GetTerrainHeightTri(h10, 1-i, h00, j, h11);
                }
                else
                {
                    if(1 - i > j) ret = GetTerrainHeightTri(h00, i, h10, j, h01);
                    else ret = GetTerrainHeightTri(h11, 1 - i, h01, 1 - j, h10);
                }

                return ret;
            }
            
            //else
            return 0f;
        }

        /// <summary>
        /// Same result as MoveToTerrainSurface: only Z changes, using the triangle-based height.
        /// </summary>
        internal void SetZToTerrain(ref Vector3f pos)
        {
            pos.Z = this.GetTerrainHeight(pos.X, pos.Y);
        }

        /// <summary>
        /// Plane interpolation from a base corner: u steps towards zU and v steps towards zV, each
        /// as a fraction from 0 to 1 of one cell edge.
        /// </summary>
        private float GetTerrainHeightTri(float zBase, float u, float zU, float v, float zV)
        {
            return zBase + (u * (zU - zBase)) + (v * (zV - zBase));
        }

        /// <summary>
        /// Plain mean of the four corner heights, used for tile centres by GridToWorld. It is not
        /// the triangle height GetTerrainHeight would give at x + 0.5, y + 0.5.
        /// </summary>
        internal float GetTileCentreTerrainHeight(Vector2i gridPos)
        {
            //Would be good to cache that surface, as all per-frame computations will probably need areas surrounding the player
            if (PosValid(gridPos))
            {
                float h00 = SafeGetHeight(gridPos.X, gridPos.Y);
                float h10 = SafeGetHeight(gridPos.X + 1, gridPos.Y);
                float h01 = SafeGetHeight(gridPos.X + 0, gridPos.Y + 1);
                float h11 = SafeGetHeight(gridPos.X + 1, gridPos.Y + 1);


                return (h00 + h01 + h10 + h11) * 0.25f;
            }

            //else
            return 0f;
        }

        /// <summary>
        /// Any coordinate outside the WorldSize grid reads as height 0.
        /// </summary>
        float SafeGetHeight(int x, int y)
        {
            if (PosValid(x, y))
                return this.TxWorld.Terrain.TerrainTile(x, y).Height;

            return 0;
        }

        /// <summary>
        /// Lowest and highest of the tile's four corners. Tiles off the grid report 0 for both.
        /// </summary>
        internal void GetTileMinMaxHeights(Vector2i gridPos, out float minHeight, out float maxHeight)
        {
            if (PosValid(gridPos))
            {
                float h00 = SafeGetHeight(gridPos.X, gridPos.Y);
                float h10 = SafeGetHeight(gridPos.X + 1, gridPos.Y);
                float h01 = SafeGetHeight(gridPos.X + 0, gridPos.Y + 1);
                float h11 = SafeGetHeight(gridPos.X + 1, gridPos.Y + 1);

                minHeight = Math.Min(h00, Math.Min(h10, Math.Min(h01, h11)));
                maxHeight = Math.Max(h00, Math.Max(h10, Math.Max(h01, h11)));
            }
            else
                minHeight = maxHeight = 0;
        }

        /// <summary>
        /// Length of the other leg of a right triangle with hypotenuse 1, for example 0.6 gives
        /// 0.8. The absolute value keeps the root real above 1: 1.25 gives sqrt(0.5625) = 0.75.
        /// </summary>
        private static float OtherTriangleSide(float side)
        {
            return (float)Math.Sqrt(Math.Abs(1d - (side * side)));
        }

        /// <summary>
        /// Normal built from the tile's four corner heights. Positions off the grid return
        /// Vector3f.UnitY.
        /// </summary>
        internal Vector3f GenerateTileNormal(Vector2i gridPos)
        {
            float[,] HH = new float[2, 2];
            if (PosValid(gridPos))
            {
                HH[0, 0] = SafeGetHeight(gridPos.X, gridPos.Y);
                HH[1, 0] = SafeGetHeight(gridPos.X + 1, gridPos.Y);
                HH[0, 1] = SafeGetHeight(gridPos.X, gridPos.Y + 1);
                HH[1, 1] = SafeGetHeight(gridPos.X + 1, gridPos.Y + 1);
                
                return GetNormalFromHeightSamples(HH);
            }

            return Vector3f.UnitY;
        }

        /// <summary>
        /// Adds one slanted vector per cell edge, two along x and two along y, then normalises the
        /// sum. A flat cell adds (0, 0, 1) four times and gives (0, 0, 1). Each height difference
        /// is taken as lower-index minus higher-index corner, so the normal leans towards lower
        /// ground.
        /// </summary>
        public static Vector3f GetNormalFromHeightSamples(float[,] h)
        {
            Vector3f norm = new Vector3f();

            float dh = h[0, 0] - h[1, 0];
            norm.Add(dh, 0, OtherTriangleSide(dh));

            dh = h[0, 1] - h[1, 1];
            norm.Add(dh, 0, OtherTriangleSide(dh));

            dh = h[0, 0] - h[0, 1];
            norm.Add(0, dh, OtherTriangleSide(dh));

            dh = h[1, 0] - h[1, 1];
            norm.Add(0, dh, OtherTriangleSide(dh));

            norm.Normalize();

            return norm;
        }

        /// <summary>
        /// No bounds check: the caller must pass 0 &lt;= x, y &lt; WorldSize.
        /// </summary>
        public MapTile GetTileUnsafe(int x, int y)
        {
            return mGameWorldGrid[x, y];
        }

        /// <summary>
        /// Returns null for any coordinate outside the grid, which callers use as an off-map test.
        /// </summary>
        public MapTile GetTile(int x, int y)
        {
            if (x >= 0 && x < WorldSize && y >= 0 && y < WorldSize)
                return mGameWorldGrid[x, y];
            else
                return null;
        }

        public MapTile GetTile(Vector2i tile)
        {
            return GetTile(tile.X, tile.Y);
        }

        /// <summary>
        /// The casts truncate towards zero, so a coordinate of -0.5 maps to tile 0, not to the
        /// off-map tile -1.
        /// </summary>
        internal MapTile GetTile(Vector2f position)
        {
            return GetTile((int)position.X, (int)position.Y);
        }

        internal MapTile GetTile(Vector3f position)
        {
            return GetTile((int)position.X, (int)position.Y);
        }

        #endregion World Stuff

        /// <summary>
        /// Creates every MapTile and gives each one its position in a random shuffle of all grid
        /// positions as its index. The first two positions are added in order, and each later one
        /// is inserted at a random index, using WorldSize² - 2 RNG draws.
        /// </summary>
        private void InitGameWorldGrid()
        {
            mGameWorldGrid = new MapTile[WorldSize, WorldSize];

            List<Vector2i> scanningList = new List<Vector2i>();
            for (int x = 0; x < WorldSize; x++)
            {
                for (int y = 0; y < WorldSize; y++)
                {
                    // For a 2 by 2 grid: (0,0) and (0,1) are appended, (1,0) goes to index Next(2)
                    // and (1,1) to index Next(3).
                    if (scanningList.Count < 2)
                        scanningList.Add(new Vector2i(x, y));
                    else
                    {
                        int ind = ((MonoRandom)RNG).Next(scanningList.Count);
                        scanningList.Insert(ind, new Vector2i(x, y));
                    }
                }
            }

            for (int i = 0; i < scanningList.Count; i++)
            {
                Vector2i pos = scanningList[i];
                // i is the tile's rank in the shuffled order, not its row-major position.
                mGameWorldGrid[pos.X, pos.Y] = new MapTile(this, pos.X, pos.Y, i);
            }
        }

        void SetupGlStuff() 
        { 
        }

        void OnClutChanged()
        {
        }

        /// <summary>
        /// The frame's time before speed control and time skip. The player and the divine
        /// administrator use this value.
        /// </summary>
        float mUnmodifedTimeDelta;
        bool mDvdSpeedControlOn;
        /// <summary>
        /// Playback speeds chosen by mDvdSpeedControlIdx. The default index 0 gives one eighth
        /// speed when the control is on.
        /// </summary>
        float[] mDvdSpeedSteps = new float[] { 0.125f, 0.25f, 0.5f, 1.0f };
        int mDvdSpeedControlIdx = 0;
        bool trailerCaptureMode;
        int mCreatureCollisionChecksDoneThisFrame;

        /// <summary>
        /// Per-frame entry point. It applies optional slow-motion, resets the collision-check
        /// budget, advances path finding and the wind effect, then hands the possibly
        /// skip-multiplied time to Update2.
        /// </summary>
        public void Update(float time)
        {
            mUnmodifedTimeDelta = time;

            // Runs before any scaling, so slow-motion and time skip do not affect it.
            mDivineAdministrator.Update(mUnmodifedTimeDelta, RNG);

            // Scaling happens before the key handling below, so a speed change takes effect from
            // the next frame.
            if (mDvdSpeedControlOn)
                time *= mDvdSpeedSteps[mDvdSpeedControlIdx];

            if (trailerCaptureMode)
            {
                if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.F6))
                    mDvdSpeedControlOn = !mDvdSpeedControlOn;
                else if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.F7))
                {
                    if (mDvdSpeedControlIdx > 0)
                        mDvdSpeedControlIdx--;
                }
                else if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.F8))
                {
                    if (mDvdSpeedControlIdx < (mDvdSpeedSteps.Length - 1))
                        mDvdSpeedControlIdx++;
                }

                if (ProteusGame.CheatKeyJustPressed(Key.F5))
                    RealtimeGameCamera.mCameraSwayOn = !RealtimeGameCamera.mCameraSwayOn;
                if (ProteusGame.CheatKeyJustPressed(Key.F10))
                    mFreezeHeavens = !mFreezeHeavens;
            }

            // Must be reset before anything in this frame calls RequestCollisionObjects.
            mCreatureCollisionChecksDoneThisFrame = 0;

            mTilePathFinder.Update(50);

            UpdateWindBlowEffect(time);

            // With time skip on and the default factor of 50, a 0.02 s frame updates the world as
            // if 1 s had passed.
            if (TimeSkipEnabled)
                Update2(time * TimeSkipFactor, true);
            else
                Update2(time, true);
        }

        public int CurrentSeason
        {
            get { return mCurrentSeason; }
        }

        /// <summary>
        /// CurrentSeason's values by name (the same as Seasons); Fall is Autumn.
        /// </summary>
        public static class Season
        {
            public const int Spring = Seasons.Spring;
            public const int Summer = Seasons.Summer;
            public const int Autumn = Seasons.Autumn;
            public const int Fall = Seasons.Autumn;
            public const int Winter = Seasons.Winter;
        }

        public bool FirstPlaythrough
        {
            get { return mFirstPlaythrough; }
        }

        public bool ForceTreesToAppearBare
        {
            get { return mForceTreesToAppearBare; }
            set { mForceTreesToAppearBare = value; }
        }

        /// <summary>
        /// True once the season has moved past the starting season or a full year has wrapped.
        /// </summary>
        public bool HasAnySeasonChangeHappened()
        {
            return mCurrentSeason > STARTINGSEASON || mCurrentYear > 0;
        }

        EndingEvent mEndingEvent;

        internal EndingEvent EndingEvent
        {
            get { return mEndingEvent; }
        }

        /// <summary>
        /// Chooses the ending event, then sets the season one below the start so that NextSeason's
        /// increment lands on startingSeason. Starting at 0 gives -1, which also makes NextSeason
        /// skip fading a previous season's audio.
        /// </summary>
        void BeginSeasons(int startingSeason)
        {
            mEndingEvent = PickRandomEndingEvent();
            mCurrentSeason = startingSeason - 1; 
            NextSeason();         
        }

        /// <summary>
        /// One draw gives meteors below 0.2, aurora below 0.5, and otherwise stars: a 20%, 30% and
        /// 50% split.
        /// </summary>
        private EndingEvent PickRandomEndingEvent()
        {
            float chanceMeteors = 0.2f;
            float chanceAurora = 0.3f;

            float rand = RNG.RandomFloat();

            if (rand < chanceMeteors)
                return EndingEvent.Meteors;
            else if (rand < chanceMeteors + chanceAurora)
                return EndingEvent.Aurora;

            //else
            return EndingEvent.Stars;
        }

        /// <summary>
        /// Moves to the following season: it fades the old season's audio, wraps from 3 to 0
        /// (counting a year), starts the new audio, switches terrain textures, sets the particle
        /// effects for the season, picks a new gate host, sets the start hour and tells the
        /// dependent systems in turn.
        /// </summary>
        public void NextSeason()
        {
            ForceTreesToAppearBare = false;
            SkyAndWeatherAcceleration = 1.0f;
            mExtraTimeScalar = 1f;

            // The old season's manager keeps being updated by Update2 while it fades out.
            if (mCurrentSeason >= 0 && mAudioManagers[mCurrentSeason] != null)
            {
                mAudioManagers[mCurrentSeason].BeginFade(2);
            }
            mCurrentSeason++;
            // After winter (3) comes spring (0) and the year count goes up.
            if (mCurrentSeason > 3)
            {
                mCurrentYear++;
                mCurrentSeason = 0;
            }
            // If the manager for the new season is not loaded yet, this waits for the audio loader
            // thread, which fills the array in order.
            if (mAudioManagers[mCurrentSeason] == null)
                mAudioLoaderThread.Join();
            mAudioManagers[mCurrentSeason].Start();
            // Only summer's manager gets the fast volume change.
            if (mCurrentSeason == Seasons.Summer)
                mAudioManagers[mCurrentSeason].SetFastVolChange();
             
            // This is a static, so it switches the terrain texture set for every renderer.
            TerrainRenderer.CurrentTextureIndex = mCurrentSeason;

            mCloudLayer.SetFromSeason(mCurrentSeason, mCurrentSeason == Seasons.Winter);
            // Defaults for every season, which the switch then overrides. Summer keeps them: no
            // leaves, no ghost dust, sparkles in water mode.
            mFallingLeaves.Enabled = false;
            mSparkles.WaterMode = true;
            mGhostDust.Enabled = false;
            switch (mCurrentSeason)
            {
                case Seasons.Spring:
                    mFallingLeaves.Enabled = true;
                    break;
                case Seasons.Autumn:
                    mFallingLeaves.Enabled = true;
                    mGhostDust.Enabled = true;
                    break;
                case Seasons.Winter:
                    mSparkles.WaterMode = false;
                    break;
            }
            
            mSparkles.InitObjects();
            mGhostDust.InitObjects();
            mFallingLeaves.InitObjects();

            // Must run after the season number has changed, because the gate picks its host for
            // the new season.
            this.SeasonTransitionGate.PickNewHost();
            
            // Spring, summer and autumn reset vignettes and start at SEASONSTARTHOUR. Winter
            // starts at the gate's own winter start time and keeps the vignettes.
            switch (mCurrentSeason)
            {
                case Seasons.Spring:
                case Seasons.Summer:
                case Seasons.Autumn:
                    mVignetteManager.Reset();
                    mCelestialSphere.SetHour(SEASONSTARTHOUR);
                    break;

                case Seasons.Winter:
                    mCelestialSphere.SetHour(SeasonTransitionGate.WINTER_START_TIME);
                    break;
            }
            // These notifications come last, so the listeners see the new season's hour, effects
            // and palette index.
            this.CelestialSphere.OnSeasonChange();
            
            ObjectManager.OnSeasonChange();
            Player.OnSeasonChange();
            mSeasonTransitionGate.OnSeasonChange();
            this.ClutManager.OnSeasonChange();
        }

         
        /// <summary>
        /// Whole number of MaxSpeedUp steps in TimeSkipFactor. The default 50 gives 5.
        /// </summary>
        int DecomposeTimeSkipFactor()
        {
            return (int)(TimeSkipFactor / MaxSpeedUp);
        }

        /// <summary>
        /// The main per-frame world update: sky, aurora, palette and summer pulse; cheat or
        /// divine-effect season control; camera; player control; objects; events and vignettes;
        /// terrain renderer; then the four audio managers. interactive switches the player's
        /// control and all cheat keys on or off.
        /// </summary>
        private void Update2(float time, bool interactive)
        {
            // The sky receives the scaled time time × SkyAndWeatherAcceleration × winter factor ×
            // (0.1 + 0.9 × ExtraTimeScalar). An ExtraTimeScalar of 0 still moves the sky at 10%
            // speed; 1 gives full speed.
            if (!mFreezeHeavens)
                mCelestialSphere.Update(time, time * SkyAndWeatherAcceleration * GetWinterDayTimeAccel() * (0.1f + (0.9f * ExtraTimeScalar)));
          
            UpdateAurora(time);

            this.ClutManager.Update(time, this);
            UpdateSummerBeatPulse(time);

            if (ProteusGame.CheatKeysEnabled)
            {
                if (interactive && ProteusGame.CheatKeyJustPressed(Key.F4))
                {
                    ReloadAudio(ProteusGame.ControlKeyHeld());
                }
                // Applies a palette change queued by the file watcher once its delay has passed.
                // Only the current season's palette is rebuilt.
                if (mPendingPaletteReload && DateTime.Now > mPaletteReloadTime)
                {
                    mPendingPaletteReload = false;
                    ReloadColour(false, false);
                }
                if (interactive && ProteusGame.CheatKeyJustPressed(Key.L))
                {
                    NextSeason();
                }
                if (interactive && ProteusGame.CheatKeyJustPressed(Key.V))
                {
                }
                if (interactive && ProteusGame.CheatKeyJustPressed(Key.X))
                {
                    mDebugCamActive = !mDebugCamActive;
                    if (mDebugCamActive)
                        Player.MouseLookEnabled = false;
                    else
                        Player.MouseLookEnabled = true;
                }
            }
            else if (this.DivineAdministrator.Active && this.DivineAdministrator.GetEffect(DivEff.SkipSeason) > 0)
            {
                // The divine skip-season effect advances the season but keeps the hour, the hours
                // counted in the season and the user time, because NextSeason would otherwise
                // reset the hour and the gate.
                float userT = this.SeasonTransitionGate.UserTimeInCurrentSeason;
                float hoursInSeason = this.SeasonTransitionGate.HoursInCurrentSeason;
                float oldHour = this.CelestialSphere.CurrentHour;

                // CurrentDay is read after NextSeason, so the day it left in place is kept
                // together with the saved hour.
                NextSeason();
                this.CelestialSphere.SetTime(this.CelestialSphere.CurrentDay, oldHour);
                this.SeasonTransitionGate.HoursInCurrentSeason = hoursInSeason;
                this.SeasonTransitionGate.UserTimeInCurrentSeason = userT;
            }

            if (mDebugCamActive)
            {
                DoFreeCameraControls(time);
            }
            else
            {
                UpdateGameCamera(time);
            }

            // Set every frame, so a non-interactive update leaves the player uncontrollable until
            // an interactive one runs.
            mPlayer.ControlEnabled = interactive;

            UpdateObjects(time);  

            mEventPinboard.Update(time);            
            mVignetteManager.Update(time);

            //debug display stuff:
            if (ProteusGame.CheatKeysEnabled)
            {
                if (interactive && ProteusGame.CheatKeyJustPressed(Key.U))
                {
                    mShowDebugStuff = !mShowDebugStuff;
                }
                if (interactive && mShowDebugStuff)
                {
                    mCelestialSphere.DebugDisplay();
                    AudioManager.DebugDisplay();
                }
            }

            mTxRenderer.Update(time);

            // The current season's manager always updates. Each other loaded manager first
            // advances its fade and gets a normal update only when UpdateFade returns false.
            for (int i = 0; i < 4; i++)
            {
                if (mAudioManagers[i] != null)
                {
                    if (i == CurrentSeason)
                    {
                        mAudioManagers[i].Update(time);
                    }
                    else
                    {
                        bool fading = mAudioManagers[i].UpdateFade(time);
                        if (!fading)
                        {
                            mAudioManagers[i].Update(time);
                        }

                    }
                }
            }

            ProteusGame.ProteusInstance.TitleState.UpdateAudioFadeOut(time);
        }

        /// <summary>
        /// Speeds winter daytime up. Returns 1 in every other season.
        /// </summary>
        private float GetWinterDayTimeAccel()
        {
            if (this.CurrentSeason == Seasons.Winter)
            {
                //more cloud blackout makes it move faster.
                float coverTop = this.CloudLayer.GetCloudLayerTop() - 1; //Min 4 because player can never get higher than this yet (beyond this height it's solid cloud)

                // Winter time speeds up to 7x when the player is below the cloud top and within 3
                // hours of noon; both factors blend out over 0.5 height and 1 hour.
                float belowCloudTopFactor = Utils.Lerp(this.Player.Position.Z, coverTop - 0.5f, coverTop, 1, 0, true);
                float nearNoonFactor = Utils.Lerp(Math.Abs(this.CelestialSphere.CurrentHour - 12), 3, 4, 1, 0, true);

                // For example, at hour 15.5 with the player at least 0.5 below the cover top:
                // nearNoonFactor 0.5 and belowCloudTopFactor 1 give 0.5 × 6 + 1 = 4.
                return (nearNoonFactor * belowCloudTopFactor) * 6 + 1;
            }
            else
                return 1;
        }

        /// <summary>
        /// Toggled by a cheat key in trailer capture mode. While true, Update2 stops updating the
        /// celestial sphere.
        /// </summary>
        bool mFreezeHeavens = false;

        /// <summary>
        /// Free camera controls
        /// </summary>
        private void DoFreeCameraControls(float time)
        {
            // Debug fly camera: W/S and A/D move in view-relative axes, Page Up and Page Down move
            // up and down, holding the right mouse button turns the view, and T switches the
            // terrain triangle mode.
            Vector3f freeCamDir = new Vector3f();
            
            // 20 units per second of frame time along each held axis.
            float moveSpeedScalar = (time * 20);

            if (Keys.KeyHeld(Key.W)) freeCamDir.Y += moveSpeedScalar;
            if (Keys.KeyHeld(Key.S)) freeCamDir.Y -= moveSpeedScalar;

            if (Keys.KeyHeld(Key.A)) freeCamDir.X -= moveSpeedScalar;
            if (Keys.KeyHeld(Key.D)) freeCamDir.X += moveSpeedScalar;

            if (Keys.KeyHeld(Key.PageUp)) freeCamDir.Z += moveSpeedScalar;
            if (Keys.KeyHeld(Key.PageDown)) freeCamDir.Z -= moveSpeedScalar;
            
            mTxRenderer.Camera.MoveRelativeToView(freeCamDir);

            // The cursor is hidden only while turning. Mouse movement is scaled by 0.005 for both
            // yaw and pitch.
            if (Mouse.RButtonHeld)
            {
                float pitch = 0.005f;
                float yaw = 0.005f;

                SdlDotNet.Input.Mouse.ShowCursor = false;
                mTxRenderer.Camera.Yaw -= Mouse.Movement.X * yaw;
                mTxRenderer.Camera.Pitch += Mouse.Movement.Y * pitch;
            }
            else
                SdlDotNet.Input.Mouse.ShowCursor = true;
        
            // RenderPatch.mTriMode is static, so this flips triangle mode for all terrain patches.
            if (Keys.KeyJustPressed(Key.T))
            {
                if (RenderPatch.mTriMode == RenderPatch.TriangleMode.LEFT)
                    RenderPatch.mTriMode = RenderPatch.TriangleMode.RIGHT;
                else 
                {
                    RenderPatch.mTriMode = RenderPatch.TriangleMode.LEFT;
                }
            }
        }

        public FogData Fog
        {
            get { return mFogData; }
            set { mFogData = value; }
        }

        FogData mFogData = new FogData();
        PrecisionTimer mTimer = new PrecisionTimer();

        /// <summary>
        /// Draws the 3D world with fog, then leaves OpenGL in screen-space 2D mode for overlays
        /// drawn after this call.
        /// </summary>
        public void Render()
        {
            Jalromex.Drawing.GLSurface.Mode2D = false;
            mFogData.Render(CurrentSeason, this.ClutManager);
            RenderWorld(false);

            Gl.glMatrixMode(Gl.GL_PROJECTION);
            Gl.glLoadIdentity();

            // Orthographic projection in pixels with y running down from the top-left corner,
            // matching the 2D drawing that follows.
            Gl.glOrtho(0, Jalromex.Core.Game.Instance.ScreenWidth, Jalromex.Core.Game.Instance.ScreenHeight, 0, 100, -100);
            Gl.glMatrixMode(Gl.GL_MODELVIEW);
            Gl.glLoadIdentity();
            
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            Jalromex.Drawing.GLSurface.Mode2D = true;

        }

        /// <summary>
        /// Draws back to front: sky, aurora, looming city, horizon and cirrus clouds, then terrain
        /// and objects. The depth buffer is cleared between these layers, so each one can never
        /// hide anything drawn after it. reflection is passed only to the sky.
        /// </summary>
        private void RenderWorld(bool reflection)
        {
            this.mCurrentGeneralTintColor = this.ClutManager.GetColor("gen_tint");

            Gl.glDisable(Gl.GL_LIGHTING);

            mTxRenderer.CameraStartRender(ProteusGame.ProteusInstance.Settings.GetDrawDist());


            mCelestialSphere.Render(reflection);
            DrawAurora();


            // Clearing depth after each background layer means distant scenery never occludes
            // terrain, whatever depth values it wrote.
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);

            mInterestingObjectManager.RenderLoomingCity();

            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);

            ColorF oceanColor = this.ClutManager.GetColor("terr_ocean");
            oceanColor.A = 1;
            mHorizon.Render(mTxRenderer.Camera, oceanColor);

            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);
            mCloudLayer.RenderCirrus();

            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);
            // The terrain uses the general tint read from the palette at the start of this frame.
            mTxRenderer.Render(false, mCurrentGeneralTintColor, ProteusGame.ProteusInstance.Settings.GetDrawDist());

            RenderObjects();

            Gl.glDisable(Gl.GL_FOG);
        }


        private void RenderSkyFog()
        {
        }

        #region  Placement helpers


        /// <summary>
        /// True for coordinates inside 0 to WorldSize - 1 on both axes.
        /// </summary>
        bool PosValid(Vector2i gridPos)
        {
            return (gridPos.X >= 0 && gridPos.X < WorldSize && gridPos.Y >= 0 && gridPos.Y < WorldSize);
        }

        bool PosValid(int x, int y)
        {
            return (x >= 0 && x < WorldSize && y >= 0 && y < WorldSize);
        }

        /// <summary>
        /// Tile centre at x + 0.5, y + 0.5, with the mean corner height as Z.
        /// </summary>
        internal Vector3f GridToWorld(Vector2i gridPos)
        {
            return new Vector3f(gridPos.X + 0.5f, gridPos.Y + 0.5f, GetTileCentreTerrainHeight(gridPos));
        }

        /// <summary>
        /// Point five units from the renderer camera along its view direction.
        /// </summary>
        public Vector3f AheadOfCameraPos()
        {
            Vector3f test = TxRenderer.Camera.Position;
            Vector3f camDir = TxRenderer.Camera.Target - TxRenderer.Camera.Position;
            camDir.Normalize();
            camDir *= 5;
            test += camDir;
            return test;
        }

        /// <summary>
        /// Debug helper: snaps pos onto the terrain and draws the tile normal (scaled by 3, red),
        /// front (green) and right (magenta) from it. Nothing is drawn off the grid.
        /// </summary>
        public void DrawTerrainProbe(Vector3f pos, Vector3f front, Vector3f right)
        {
            float z = GetTerrainHeight(pos.X, pos.Y);
            pos.Z = z;

            MapTile mt = GetTile(pos);

            if (mt != null)
            {
                Vector3f norm = mt.Normal;
                norm *= 3;

                VectorRenderer.DrawLineNow(pos, pos + norm, Color.Red);
                VectorRenderer.DrawLineNow(pos, pos + front, Color.Green);
                VectorRenderer.DrawLineNow(pos, pos + right, Color.Magenta);

            }
        }
        #endregion

    

        /// <summary>
        /// Visits every tile in x-then-y order and lets it create its objects.
        /// </summary>
        private void GenerateObjects()
        {
            for (int i = 0; i < WorldSize; i++)
                for (int j = 0; j < WorldSize; j++)
                {
                    MapTile mapTile = GetTile(i, j);
                    mapTile.InstantiateObjects();
                }
        }

        /// <summary>
        /// Uniform point in the square from ws × margin to ws × (1 - margin) on both axes, at Z 0.
        /// For ws 128 and margin 0.1 that is 12.8 to 115.2.
        /// </summary>
        Vector3f RandomPos(float ws, float margin)
        {
            Vector3f position = new Vector3f(RNG.RandomInRange(ws*margin, ws * (1.0f - margin)), RNG.RandomInRange(ws*margin, ws * (1.0f - margin)), 0);
            return position;
        }

        /// <summary>
        /// Updates the player with unscaled time and the objects, weather, particles and season
        /// gate with ExtraTimeScalar-scaled time. The spirit chase uses the frame time without that
        /// scaling.
        /// </summary>
        protected void UpdateObjects(float time)
        {
            // Uses mUnmodifedTimeDelta, so slow-motion and time skip never change the player's own
            // movement speed.
            mPlayer.Update(mUnmodifedTimeDelta);

            mObjectManager.Update(this, time * ExtraTimeScalar);
            // Centres cloud updates MaxSpeedUp units ahead of the camera along its horizontal
            // facing, so the clouds the player is about to see are already set up.
            Vector3f anticipatoryVector = mRtGameCamera.FacingDir * MaxSpeedUp;
            anticipatoryVector.Z = 0;
            Vector3f anticipatoryCloudCam = mRtGameCamera.Position + anticipatoryVector;
            mCloudLayer.Update(anticipatoryCloudCam, time * SkyAndWeatherAcceleration * ExtraTimeScalar);
            mGhostDust.Update(Player.Position, time * ExtraTimeScalar);
            mSparkles.Update(Player.Position, time * ExtraTimeScalar);
            mFallingLeaves.Update(Player.Position, time * ExtraTimeScalar);

            Jalromex.Core.Game.Keys.KeyJustPressed(Key.N);

            mSpiritChase.Update(time);
            
            mSeasonTransitionGate.Update(time * ExtraTimeScalar);
        }

        /// <summary>
        /// While the divine administrator is active, its FovZoom effect sets the field of view and
        /// the comma and period keys are ignored. Otherwise those keys step the FOV setting, which
        /// is applied every frame.
        /// </summary>
        protected void UpdateGameCamera(float time)
        {
            if (this.DivineAdministrator.Active)
                this.mRtGameCamera.FOV = this.DivineAdministrator.GetEffect(DivEff.FovZoom);
            else
            {
                if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.Comma))
                    ProteusGame.ProteusInstance.Settings.IncreaseValue(Proteus.Game.SettingKey.FOV);
                else if (Jalromex.Core.Game.Keys.KeyJustPressed(Key.Period))
                    ProteusGame.ProteusInstance.Settings.DecreaseValue(Proteus.Game.SettingKey.FOV);
                mRtGameCamera.FOV = ProteusGame.ProteusInstance.Settings.GetNumber(Proteus.Game.SettingKey.FOV);
            }
            mRtGameCamera.Update(time);
        }

        /// <summary>
        /// The sky fog colour is set only for the cloud layer. Ground fog colour is set afterwards
        /// for whatever renders next.
        /// </summary>
        protected void RenderObjects()
        {
            mObjectManager.Render(this);
            mSpiritChase.Render();
            mGhostDust.Render();
            mFallingLeaves.Render();
            mSeasonTransitionGate.Draw();
            mSparkles.Render();

            mFogData.SetFogColor("atmos_fogSky", this.ClutManager);
            mCloudLayer.Render();
            mFogData.SetFogColor("atmos_fogGround", this.ClutManager);
        }


        /// <summary>
        /// Samples the terrain at the four corners of a square reaching radius from the point,
        /// builds a normal from them and converts it to a slope with MapTile.NormalToSlope.
        /// </summary>
        internal float GetTerrainSlope(float x, float y, float radius)
        {
            float[,] heights = new float[2, 2];
            heights[0, 0] = GetTerrainHeight(x - radius, y - radius);
            heights[1, 0] = GetTerrainHeight(x + radius, y - radius);
            heights[0, 1] = GetTerrainHeight(x - radius, y + radius);
            heights[1, 1] = GetTerrainHeight(x + radius, y + radius);

            Vector3f norm = GetNormalFromHeightSamples(heights);

            float slope = MapTile.NormalToSlope(norm);

            return slope;
        }

        internal void MoveToTerrainSurface(ref Vector3f pos)
        {
            pos.Z = GetTerrainHeight(pos.X, pos.Y);
        }

        int mColorWildness = -1;

        /// <summary>
        /// Sets up seasonal state during generation: the optional palette variant, the audio loader
        /// thread and one palette manager per season.
        /// </summary>
        void InitSeasonalStuff()
        {
            // Changes the static start hour and season, which BeginSeasons, DemoReset and the
            // audio loader read.
            if (Proteus.World.VignetteManager.TestHack)
            {
                SEASONSTARTHOUR = 20;
                STARTINGSEASON = 2;
            }

            // Only wild worlds can get an unusual colour variant, with a 1 in 10,000 chance; it is
            // then 0, 1 or 2. -1 means none. Either way every season's palette gets the same
            // value.
            if (this.WorldInitData.WorldWildness && RNG.RandomBool(0.0001f))
                mColorWildness = ((MonoRandom)RNG).Next(3);
            else
                mColorWildness = -1; 

            mAudioManagers = new Manager[4];
            // The loader thread starts at STARTINGSEASON and fills upwards to index 3.
            mLastLoadedAudioManager = STARTINGSEASON - 1;

            mAudioLoaderThread = new Thread(new ThreadStart(this.TickAudioLoadingUntilFinished));
            mAudioLoaderThread.Start();

            // Spins until the new thread has left the Unstarted state.
            while (!mAudioLoaderThread.IsAlive && (mAudioLoaderThread.ThreadState & System.Threading.ThreadState.Unstarted) != 0) { }

            // Palettes are built on this thread for all four seasons, while the audio keeps
            // loading in the background.
            mClutManagers = new ClutManager[4];
            for (int i = 0; i < 4; i++)
            {
                mClutManagers[i] = new ClutManager(i, mWorldInitData.PaletteFilename, mColorWildness);
                mClutManagers[i].OnClutChange += new ClutManager.OnClutChangeEvent(OnClutChanged);
            }
        }

        /// <summary>
        /// Runs on the loader thread. It makes each remaining manager in index order, which is why
        /// NextSeason can wait on this thread when an entry is still null.
        /// </summary>
        internal void TickAudioLoadingUntilFinished()
        {
            while (mLastLoadedAudioManager < (mAudioManagers.Length - 1))
            {
                mLastLoadedAudioManager++;
                mAudioManagers[mLastLoadedAudioManager] = MakeAudioManager(mLastLoadedAudioManager);
            }
        }

        /// <summary>
        /// Cheat-key reload of sound data. The current season's manager is stopped first.
        /// allSeasons disposes and rebuilds all four managers on this thread; otherwise only the
        /// current one is rebuilt. The current one is started again afterwards.
        /// </summary>
        void ReloadAudio(bool allSeasons)
        {
            //stop the current one
            mAudioManagers[mCurrentSeason].Stop();
            if (allSeasons)
            {
                for (int i = 0; i < 4; i++)
                {
                    mAudioManagers[i].Stop();
                    mAudioManagers[i].Dispose();
                }
                mAudioManagers = new Manager[4];
                for (int i = 0; i < 4; i++)
                {
                    mAudioManagers[i] = MakeAudioManager(i);
                }
            }
            else
            {
                int i = mCurrentSeason;
                mAudioManagers[i].Dispose();
                mAudioManagers[i] = MakeAudioManager(i);
            }
            mAudioManagers[mCurrentSeason].Start();
        }

        /// <summary>
        /// Builds a manager for one season from the "sound" resources, sharing the world's RNG and
        /// database, and loads its sounds before returning.
        /// </summary>
        Manager MakeAudioManager(int season) 
        {
            Manager am = new Manager("sound", season, RNG, mWorldDatabase);
            am.LoadSounds();
            return am;
        }

        /// <summary>
        /// Rebuilds the palette manager for the current season, or for all four, then reattaches
        /// vignette colour effects to the new palettes.
        /// </summary>
        void ReloadColour(bool andRegenTerrain, bool allSeasons) {
            if (allSeasons)
            {
                for (int i = 0; i < 4; i++)
                {
                    ReplaceClutManager(i);
                }
            }
            else
            {
                ReplaceClutManager(mCurrentSeason);
            }

            this.VignetteManager.ReattachColourEffects();

            // Optionally regenerates the map texture and rebuilds only the current season's ground
            // texture, then frees the generator's temporary data.
            if (andRegenTerrain)
            {
                mMapTexGen.Generate();
                var th = mMapTexGen.CreateSeasonalGroundTexture(mCurrentSeason, mClutManagers[mCurrentSeason]);
                TerrainRenderer.SetTriBlitter(mCurrentSeason, th);
                mMapTexGen.FreeTempStuff();
            }
        }

        /// <summary>
        /// Unsubscribes the old manager before replacing it. Delegates compare by target and
        /// method, so a new delegate for the same handler removes the original subscription.
        /// </summary>
        private void ReplaceClutManager(int i)
        {
            mClutManagers[i].OnClutChange -= new ClutManager.OnClutChangeEvent(OnClutChanged);
            mClutManagers[i] = new ClutManager(i, mWorldInitData.PaletteFilename, mColorWildness);
            mClutManagers[i].OnClutChange += new ClutManager.OnClutChangeEvent(OnClutChanged);
        }

        // Called after resolution changed.
        internal void OnResize()
        {
            if (mPlayer != null)
            {
                mPlayer.OnResize();
            }
        }

        /// <summary>
        /// Every region whose interest node type equals targetNodeType, in dictionary order.
        /// </summary>
        internal List<GameWorldRegion> FindRegionsWithNode(InterestNodeType targetNodeType)
        {
            List<GameWorldRegion> matchingRegions = new List<GameWorldRegion>();
            foreach (GameWorldRegion gwr in GameWorldRegions.Values)
                if (gwr.InterestNodeType == targetNodeType)
                    matchingRegions.Add(gwr);

            return matchingRegions;
        }



        #region IDisposable Members

        /// <summary>
        /// Palette hot-reload state, used only when the constructor created the watcher.
        /// </summary>
        FileSystemWatcher mPaletteWatcher;
        DateTime mPaletteReloadTime;
        bool mPendingPaletteReload;

        /// <summary>
        /// Releases the model loader (leaving it null), each created audio manager and the map
        /// texture generator.
        /// </summary>
        public void Dispose()
        {
            mModelLoader.Dispose();
            mModelLoader = null;

            if (mAudioManagers != null)
                for (int i = 0; i < 4; i++)
                    if (mAudioManagers[i] != null)
                        mAudioManagers[i].Dispose();

            if (mMapTexGen != null)
                mMapTexGen.Dispose();
        }

        float mWindBlowEffectPhase;
        float mWindBlowEffectScalar;
        float mWindBlowEffectWavelength = 15.7f;
        float mWindBlowEffectMin = 2f;
        float mWindBlowEffectMax = 6f;

        public float WindBlowEffectScalar
        {
            get { return mWindBlowEffectScalar; }
        }

        /// <summary>
        /// The scalar can only be raised here. A smaller value is ignored, and the decay in
        /// UpdateWindBlowEffect lowers it over time.
        /// </summary>
        public void SetWindBlowEffectScalar(float scalar)
        {
            mWindBlowEffectScalar = System.Math.Max(scalar, WindBlowEffectScalar);
        }

        /// <summary>
        /// A travelling sine wave along the cloud wind direction: the position's projection on the
        /// wind, minus the moving phase, over a 15.7-unit wavelength. The wave is mapped to 0 to 1
        /// and blended from 2 to 6, then multiplied by the current scalar. A wave value of 0.5
        /// gives 4 × scalar.
        /// </summary>
        internal float GetWindBlowEffect(Vector3f position)
        {
            float dot = position.XY.DotProduct(mCloudLayer.WindDir) - mWindBlowEffectPhase;
            float sinWave = (float)System.Math.Sin(dot * System.Math.PI * 2 / mWindBlowEffectWavelength);
            sinWave = (sinWave + 1) * 0.5f;
            return Utils.Lerp(mWindBlowEffectMin, mWindBlowEffectMax, sinWave) * WindBlowEffectScalar;
        }

        /// <summary>
        /// Skipped entirely while the scalar is 0, so the wave phase stays put when there is no
        /// effect. Otherwise the scalar steps towards 0 and the phase advances by WindSpeed × 20
        /// per second, wrapped to one wavelength.
        /// </summary>
        void UpdateWindBlowEffect(float time)
        {
            if (WindBlowEffectScalar == 0)
                return;

            Utils.StepTowards(ref mWindBlowEffectScalar, 0, 0.2f, 0.2f, time);
            mWindBlowEffectPhase += mCloudLayer.WindSpeed * 20 * time;
            if (mWindBlowEffectPhase > mWindBlowEffectWavelength)
                mWindBlowEffectPhase -= mWindBlowEffectWavelength;
        }

        /// <summary>
        /// Counts a point as underground when it is more than 1 below the tile's average height.
        /// Off the grid, anything below 0 counts.
        /// </summary>
        public bool IsUnderGroundCheap(Vector3f pos)
        {
            MapTile mt = GetTile(pos);
            if (mt != null)
            {
                if (pos.Z < (mt.AvgHeight - 1))
                    return true;
                else
                    return false;
            }
            return pos.Z < (0);
        }
        #endregion

        int mCurrentYear;
        int mCurrentSeason;

        bool mFirstPlaythrough;

        bool mForceTreesToAppearBare;

        /// <summary>
        /// Resets the player and restarts the seasons from STARTINGSEASON. The current audio is
        /// faded first unless the current season already is the starting season.
        /// </summary>
        public void DemoReset()
        {
            mPlayer.DemoReset();

            if (mCurrentSeason != STARTINGSEASON && mAudioManagers[mCurrentSeason] != null)
                mAudioManagers[mCurrentSeason].BeginFade(2);
            BeginSeasons(STARTINGSEASON);
        }

        /// <summary>
        /// Tries regions in a cyclic order from a random start and returns the first respawn tile a
        /// region offers, or null if none offers one. For 5 regions and start 12 the order is 2, 3,
        /// 4, 0, 1. Regions are looked up by key, so ids are expected to run from 0 to count - 1.
        /// </summary>
        internal MapTile PickRandomRespawnTile()
        {
            int count = mGameWorldRegions.Count;
            int start = ((MonoRandom)RNG).Next();
            for (int i = 0; i < count; i++)
            {
                int rind = (i + start) % count;
                GameWorldRegion gwr = mGameWorldRegions[rind];
                MapTile rt = gwr.PickRandomRespawnTile();
                if (rt != null)
                    return rt;
            }
            return null;
        }

        /// <summary>
        /// Saves what a postcard needs to rebuild and resume this world: size, seed, easter egg
        /// flags, day, hour, season, player state and the misc buffer.
        /// </summary>
        internal void WritePostcardData(PostcardData pcd)
        {
            pcd.WorldSize = mWorldInitData.WorldSize;

            pcd.WorldSeed = mWorldInitData.WorldSeed;
            pcd.EasterEggFlags = mWorldInitData.EasterEggs.AsUint();
            pcd.Day = this.CelestialSphere.CurrentDay;
            pcd.Hour = this.CelestialSphere.CurrentHour;
            pcd.Season = CurrentSeason;
            Player.WritePostcardData(pcd);

            // Written in the order generation step 4 reads it back: cloud layer, celestial sphere,
            // player ghosts. Changing one order without the other breaks loading.
            pcd.MiscBuffer = new WwBuffer();
            this.CloudLayer.ReadWritePostCardData(pcd.MiscBuffer, true);
            this.CelestialSphere.ReadWritePostCardData(pcd.MiscBuffer, true);
            this.PlayerGhosts.ReadWritePostCardData(pcd.MiscBuffer, true);
        }

        internal float GetFOV()
        {
            return mRtGameCamera.FOV;
        }

        /// <summary>
        /// Returns the major objects with a collision radius in the square of tiles around
        /// centrePos, padded by half a tile and clamped to the grid. After five calls in a frame it
        /// returns null instead, so callers must handle null.
        /// </summary>
        public List<WorldObject> RequestCollisionObjects(Vector3f centrePos, float radius)
        {
            if (mCreatureCollisionChecksDoneThisFrame >= MaxCreatureCollisionChecksDoneThisFrame)
                return null;

            mCreatureCollisionChecksDoneThisFrame++;

            List<WorldObject> objectsFound = new List<WorldObject>();
            // For example, centre (10.2, 7.8) with radius 1 scans x from floor(8.7) = 8 to
            // ceil(11.7) = 12 and y from 6 to 10: a 5 by 5 block of tiles.
            int mapStartX = Math.Max(0,(int)Math.Floor(centrePos.X - radius - 0.5f));
            int mapStartY = Math.Max(0, (int)Math.Floor(centrePos.Y - radius - 0.5f));
            int mapEndX = Math.Min(this.WorldSize - 1, (int)Math.Ceiling(centrePos.X + radius + 0.5f));
            int mapEndY = Math.Min(this.WorldSize - 1, (int)Math.Ceiling(centrePos.Y + radius + 0.5f));

            for (int mapY = mapStartY; mapY <= mapEndY; mapY++)
            {
                for (int mapX = mapStartX; mapX <= mapEndX; mapX++)
                {
                    MapTile mapTile = GetTile(mapX, mapY);
                    // Only each tile's major object is considered. Any other objects on the tile
                    // are not returned.
                    WorldObject o = mapTile.MajorObject;
                    if (o != null && o.CollisionRadius > 0)
                        objectsFound.Add(o);
                }
            }

            return objectsFound;
        }


        internal void OnPlayerTeleport()
        {
            //snap values to their goals
            this.FallingLeaves.OnPlayerTeleport();            
            this.CloudLayer.OnPlayerTeleport();

        }

        /// <summary>
        /// Integer division: WorldSize 129 gives 64, not 64.5, on both axes.
        /// </summary>
        internal Vector3f GetWorldCentre()
        {
            return new Vector3f(this.WorldSize / 2, this.WorldSize / 2, 0);
        }

        public void UpdateAurora(float time)
        {
            mAuroraObj.Update(time);
        }

        /// <summary>
        /// Flushes batched sprites before turning fog off, so queued drawing still uses the fog
        /// state it was queued under. Fog is switched back on afterwards whatever its earlier
        /// state.
        /// </summary>
        public void DrawAurora()
        {
            // Render aurora
            Jalromex.Drawing.Batcher.Instance.Flush();

            Gl.glDisable(Gl.GL_FOG);
            mAuroraObj.Draw();
            Gl.glEnable(Gl.GL_FOG);
        }

        internal float GetHeightAboveGround(Vector3f pos)
        {
            float groundHeight = GetTerrainHeight(pos.X, pos.Y);
            float heightAboveGround = pos.Z - groundHeight;
            return heightAboveGround;
        }

        const float SummerBeatInterval = 0.33707866f;
        float summerBeatTimer  = 0;
        int summerBeatMod = 0;

        /// <summary>
        /// In summer only, drives a repeating beat. Each beat picks a new random modifier of
        /// magnitude 2 to 5 with random sign, and the pulse fades as (1 - t / interval)², scaled by
        /// the sunburn factor and by 1 + 0.2 × run energy. The result is applied to every tile
        /// within 4 tiles of the player, clamped to the grid.
        /// </summary>
        public void UpdateSummerBeatPulse(float timeDelta)
        {
            if (this.CurrentSeason != (int)EdSeason.Summer)
                return;

            summerBeatTimer += timeDelta;

            bool summerBeatPulseChange = false;

            // Subtracting the interval, instead of zeroing the timer, keeps the beats evenly
            // spaced when a frame overshoots.
            if (summerBeatTimer > SummerBeatInterval)
            {
                summerBeatMod = ((MonoRandom)RNG).Next(2, 6)*(int)RNG.RandomSign();
                summerBeatPulseChange = true;
                summerBeatTimer -= SummerBeatInterval; 
            }

            float sunburnFactor = this.CelestialSphere.SunburnFactor();
            float speedScale = (1 + 0.2f * this.Player.CurrentRunEnergy);
            
            // Halfway through a beat the base pulse is (0.5)² = 0.25. Right after a beat it is
            // close to 1.
            float summerBeatPulse = Utils.Lerp(summerBeatTimer, 0, SummerBeatInterval, 1, 0, true);
            summerBeatPulse *= summerBeatPulse;

            summerBeatPulse *= sunburnFactor * speedScale;

            //pulse tiles in radius. 

            int radi = (int)(Math.Ceiling(4.0));
            Vector2f playerXY = Player.Position.XY;
            Vector2i playerTile = (Vector2i)playerXY;

            // A square 4 tiles around the player.
            int minX = Math.Max(0, playerTile.X - radi);
            int maxX = Math.Min(this.WorldSize - 1, playerTile.X + radi);
            int minY = Math.Max(0, playerTile.Y - radi);
            int maxY = Math.Min(this.WorldSize - 1, playerTile.Y + radi);

            for (int x = minX; x <= maxX; ++x)
                for (int y = minY; y <= maxY; ++y)
                {
                    MapTile mt0 = this.GetTile(x, y);
                    mt0.ApplySummerBeatPulse(playerXY, summerBeatPulse, summerBeatMod, summerBeatPulseChange);
                }

        }

        /// <summary>
        /// Equals the 4-tile radius the pulse loop uses.
        /// </summary>
        public const float SummerPulseRadius = 4;

    }
}
