/*
 * Runs the title screen as a game state. Each Update advances a sub-state machine: a black wait,
 * the title, the options, help and credits pages, then a phosphene zoom and fade while a world is
 * generated. Render draws the layers that match the current sub-state. A sky clock in hours drives
 * the day and night palette blends and the ambient volumes, and places the stars, sun and moons
 * against a horizon that slides with a page state. Choosing the island or a postcard starts world
 * generation, and after the phosphene fade Update joins the generation thread and returns the
 * world state id.
 */
namespace Proteus.Game
{
	using System;
	using System.Collections.Generic;
	using System.Diagnostics;
	using System.IO;
	using System.Windows;

	using Tao.OpenGl;

	using SdlDotNet;
	using SdlDotNet.Input;
	using System.Drawing;
	using MonoSource;

	using Proteus.Audio;
	using Proteus.World;
	using Proteus.UI;

	using Jalromex.Core;
	using Jalromex.Drawing;
	using Jalromex.Maths;
	using Jalromex.Animationery;
	using Color = System.Drawing.Color;
	using Rectangle = System.Drawing.Rectangle;
	using Point = System.Drawing.Point;
	using Jalromex.Filing;

	/// <summary>
	/// Update returns Name to keep this state active, or another state id to hand control to that
	/// state.
	/// </summary>
	public class GameState_Title : GameState
	{
		/// <summary>
		/// Up puts the horizon at HorizonYUp with mPageProgressLinear at 1, and Down puts it at
		/// HorizonYDown with progress at 0. The Moving states carry the progress between those two
		/// ends.
		/// </summary>
		private enum PageState
		{
			Down,
			Up,
			MovingDown,
			MovingUp,
		}

		/// <summary>
		/// Change this only through SetSubState, which also resets mSubStateTimer, swaps the UI
		/// page and switches the settings save mode. Flow: WaitingBlack to Title, Title to Options,
		/// Help or Credits and back, or Title to PhosphenePlay to PhospheneFade and then the world
		/// state.
		/// </summary>
		public enum SubState
		{
			WaitingBlack,
			Title,
			Options,
			Help,
			Credits,
			PhosphenePlay,
			PhospheneFade
		}

		#region fields


		/// <summary>
		/// Starting island zoom. PhosphenePlay raises the zoom from here to 55 as mZoomProgress
		/// goes from 0 to 1.
		/// </summary>
		private const float initialIslandZoom = 5.0f;

		/// <summary>
		/// Set and cleared by the F2 and F3 cheat keys. While it is true, Escape no longer counts
		/// as a quit key.
		/// </summary>
		public static bool GalleryMode = false;

		private PageState mCurrentPageState;
		/// <summary>
		/// Linear page position from 0 (Down) to 1 (Up). mPageFactor is its sigmoid, clamped to
		/// 0..1, and it is the value used to lerp the horizon.
		/// </summary>
		private float mPageProgressLinear;
		private float mPageFactor;
		/// <summary>
		/// mBaseY is the horizon raised by mZoomProgress squared times the screen height. At
		/// progress 0.5 and a height of 720, it sits 180 px above mHorizonY.
		/// </summary>
		private int mHorizonY;

		private int mBaseY;

		/// <summary>
		/// Eases toward 1 while an overlay page is open and toward 0 otherwise. UpdateClouds reads
		/// its sigmoid and DrawClouds reads it directly.
		/// </summary>
		private float mCloudHeight;
		private float mCloudRad = 0.2f;
		private Vector2f[] mCloudPositions;

		private float mTimeSinceMouseMove;
		const float CURSORHIDETIME = 5f;

		private const int sunSrcSize = 256;
		/// <summary>
		/// One trail point is due every 0.033 s, which is about 30 per second.
		/// </summary>
		private const float mTrailPointInterval = 0.033f;
		/// <summary>
		/// These timing constants are in seconds.
		/// </summary>
		private const float INTIAL_FADE_IN_TIME = 3f;
		private const float ZOOM_TIME = 6f;
		private const float MIN_PHOSPHENE_TIME = 5f;
		private const float PHOSPHENE_FADE_TIME = 2.5f;

		private WwRandom mRNG = new WwRandom();

		/// <summary>
		/// Seven letters. The index of each letter selects its column in the title texture.
		/// </summary>
		private Letter[] mTitleLetters = new Letter[7];

		/// <summary>
		/// Recomputed by UpdateSky from the sky hour. In each band at most two of the four are
		/// nonzero, and they sum to 1.
		/// </summary>
		private float mDayVol;
		private float mNightVol;
		private float mDawnVol;
		private float mDuskVol;

		/// <summary>
		/// Built by InitPossibleWorlds with exactly one entry, so mCurrentWorld stays at 0.
		/// </summary>
		private PossibleWorld[] mPossibleWorlds;

		private TextureHandle mTitleTexture;
		private GLSprite mTitleSprite;

		private Credits mCredits;
		private HelpScreen mHelp;

		private Animation mFlameStuff;
		private Animation mPointerImage;
		private float mIslandZoom;
		private const float initialTerrainDarkenFactor = 0.5f;
		private float mTerrainDarkenFactor;

		private int mCurrentWorld;
		/// <summary>
		/// Goes from 0 to 1. It sets the alpha of the black overlay in Render and the audio global
		/// volume, and the island hotspot works only once it reaches 1.
		/// </summary>
		private float mScreenBrightness = 0;
		/// <summary>
		/// Nothing shown assigns this after its initializer, so it multiplies the letter alpha and
		/// the palette colours by 1.
		/// </summary>
		private float mTempDummyErstwhileScreenBrightness = 1;
		private float mSubStateTimer;
		/// <summary>
		/// Sky time in hours, kept within 0..24 by UpdateSky.
		/// </summary>
		private float mCurrentSkyHour;
		private string mVersionString;

		/// <summary>
		/// Eased toward 1 while a UI page is active and toward 0 otherwise. Render skips the
		/// pointer at 0, and it scales both the blob sizes and the letter pad volume.
		/// </summary>
		private float mPointerScale = 0;

		/// <summary>
		/// Pixel width of the island's screen span, centred on the screen.
		/// </summary>
		private int mIslandIconSpacing = 164;
		/// <summary>
		/// Read at onEnter to choose post-completion mode, and cleared at onExit.
		/// </summary>
		public static bool GameWasJustCompleted = false;
		private bool mPostCompletionMode = false;
		private float mCurrentSkySpeedFactor;
		/// <summary>
		/// The current factor eases toward the target in UpdateSky. A factor of 0 freezes the sky,
		/// and the same factor fades the ambience layers against the frozen layer.
		/// </summary>
		private float mTargetSkySpeedFactor;

		private float mNormalStartHour;
		private float mNormalSkySpeed;
		/// <summary>
		/// Multiplier on sky speed at the start hour. It is lerped down to 1 by 18h, and
		/// mSpeedUpTilDusk switches it off once dusk is passed.
		/// </summary>
		private float mInitialSpeedUpTilDusk;
		private bool mSpeedUpTilDusk;
		private float mTwinklesPerSecond;

		private Manager mAudioManager;

		private ClutManager mClutManager;

		/// <summary>
		/// Shared throb source for the island zoom, sky object size, star scale and letter swirl
		/// speed.
		/// </summary>
		private Oscillator mSunThrobOscillator;

		Color mIslandCol;
		Color mSunCol;
		Color mMoonCol;
		Color mStarCol;
		ColorF mSkyColF;
		private float mTimeUntilNextLetterFade;
		private SubState mSubState;
		private PostcardRack mPostcardRack;
		/// <summary>
		/// (-1,-1) means no postcard was chosen. An X above -1 switches the status text to the
		/// recreating wording and stops the letters from swirling.
		/// </summary>
		Vector2i mPickedPostcard = new Vector2i(-1, -1);

		/// <summary>
		/// Set by the UI. Update reads it and nulls it, so each command acts in exactly one frame.
		/// </summary>
		public String PendingUiCommand;
		/// <summary>
		/// One entry is shown at a time, stepping every MLOADTICKTIME seconds.
		/// </summary>
		private string[] mMovingDotStrings = new string[]{ "..", "...", "..", "." };
		/// <summary>
		/// Filled by ParseSeedFileLine while GetFixedSeedsFromFile loads the seed file.
		/// </summary>
		private List<int> mSeeds;

		public VersionInfo mNewVersionInfo;

		private float mZoomProgress;
		/// <summary>
		/// Pixels per second added to the Y of every trail point. SetSubState sets it to -50 in
		/// Credits, so the trail rises there.
		/// </summary>
		private float mMouseTrailDrift;
		/// <summary>
		/// Once set, Update only fades the screen and audio to black, then saves the settings and
		/// quits.
		/// </summary>
		private bool mPendingQuit;
		private float mSwirlPhaseOffset;
		private ProteusUi mUI;
		#endregion

		#region init
		/// <summary>
		/// Spaces ten clouds evenly across normalised X from 0 to 0.9 at height 0. UpdateClouds
		/// later wraps them within 0..1.
		/// </summary>
		private void InitClouds()
		{
			mCloudHeight = 0;
			mCloudPositions = new Vector2f[10];

			float width = 1.0f;
			for (int i = 0; i < mCloudPositions.Length; i++)
			{
				mCloudPositions[i] = new Vector2f(width * i / mCloudPositions.Length, mCloudHeight);
			}
		}
		#endregion

		#region functions
		/// <summary>
		/// With a radius of 0.2 this gives 1.4.
		/// </summary>
		private float CloudSpread()
		{
			return 1f + mCloudRad * 2;
		}

		/// <summary>
		/// Moves each cloud by speed times timeDelta in normalised X and wraps it back into 0..1 at
		/// the edge it moves toward. With snapAllHeight every cloud takes the current height;
		/// otherwise only a cloud that has just wrapped does. Example: speed 0.2, timeDelta 0.1 and
		/// X 0.99 gives 1.01, which wraps to 0.01.
		/// </summary>
		private void UpdateClouds(float timeDelta, float speed, bool snapAllHeight)
		{
			// The height is evaluated once and shared by every cloud in this call.
			float cloudHeight = Utils.Sigmoid(mCloudHeight);

			for (int i = 0; i < mCloudPositions.Length; i++)
			{
				var curPos = mCloudPositions[i];
				curPos.X += timeDelta * speed;

				if (snapAllHeight)
				{
					curPos.Y = cloudHeight;
				}

                // The sign of speed picks which edge wraps: leftward motion re-enters from the
                // right, and rightward motion from the left.
                if (speed < 0f)
                {
                    if (curPos.X < 0)
                    {
                        curPos.X += 1.0f;
                        if (!snapAllHeight)
                        {
                            curPos.Y = cloudHeight;
                        }
                    }
                }
                else
                {
                    if (curPos.X > 1.0f)
                    {
                        curPos.X -= 1.0f;
                        if (!snapAllHeight)
                        {
                            curPos.Y = cloudHeight;
                        }
                    }
                }

				// The changed position is written back into the array here.
				mCloudPositions[i] = curPos;
			}
		}

		/// <summary>
		/// Draws one menublobs blob at the pointer in the island colour. Its scale is the screen
		/// width over 256, times mCloudHeight times 4: a width of 1024 at full height gives 16.
		/// </summary>
		private void DrawClouds()
		{
			Color clouds = mIslandCol;
			float tSize = (float)Screen.Width / 256 * mCloudHeight * 4;
			mFlameStuff.DrawScaledBatcher((int)mMousePointer.X, (int)mMousePointer.Y, 0, tSize, false, false, clouds);
		}
		#endregion

		#region properties
		/// <summary>
		/// The size is read from the live SDL screen on every access, so resized dimensions show up
		/// at once.
		/// </summary>
		private static SdlDotNet.Graphics.Surface Screen
		{
			get
			{
				return SdlDotNet.Graphics.Video.Screen;
			}
		}
		#endregion

		/// <summary>
		/// False whenever a debugger is attached.
		/// </summary>
		private bool EnableSounds
		{
			get
			{
				return !Debugger.IsAttached;
			}
		}

		public bool PostCompletionMode
		{
			get
			{
				return mPostCompletionMode;
			}
		}

		#region constructor
		#endregion

		#region framework stuff
		/// <summary>
		/// The version string and version info are built once, at construction, and not on each
		/// entry.
		/// </summary>
		public GameState_Title(Game game, ProteusGameStateId name)
			: base(game, name)
		{
			mVersionString = ProteusGame.ProteusInstance.GetVersionString();

			mNewVersionInfo = VersionInfo.BuildFromUri("http://versioncheck.example/currentversion.txt");
		}

		

		/// <summary>
		/// Rebuilds all the title state on each entry. Post-completion mode is decided first,
		/// because the sky and audio setup depend on it. SetSubState comes last because it calls
		/// mUI, mAudioManager and Update(0), which read the stars, palette, worlds, postcards and
		/// anims set up above.
		/// </summary>
		public override void onEnter()
		{
			// Holding LeftControl on entry also forces post-completion mode.
			mPostCompletionMode = GameState_Title.GameWasJustCompleted || Game.Keys.KeyHeld(SdlDotNet.Input.Key.LeftControl);
			
			if (mPostCompletionMode)
			{
				//don't care if there was a transient setting change, complete is complete.
				ProteusGame.ProteusInstance.Settings.Set(SettingKey.ExtrasUnlocked, true);
                //switches don't write out to file at other times to protect lack of finality but must do so here
                ProteusGame.ProteusInstance.Settings.Save(false);
			}

			mNormalStartHour = 15;
			mNormalSkySpeed = 0.02f;
			// 0.1 / 0.02 gives a five-fold sky speed at the start hour.
			mInitialSpeedUpTilDusk = 0.1f / mNormalSkySpeed;
			mTwinklesPerSecond = 0.0030f;

			// Post-completion freezes the sky at hour 0, so the night palette and volume hold, and
			// DayNightAudio plays only the frozen layer at full level.
			if (mPostCompletionMode)
			{
				//set frozen time
				mCurrentSkySpeedFactor = 0f; 
				mTargetSkySpeedFactor = 0f;
				mCurrentSkyHour = 0f;
			}
			else
			{
				mSpeedUpTilDusk = true;
				mCurrentSkySpeedFactor = 0f;
				mTargetSkySpeedFactor = 1f;
				mCurrentSkyHour = mNormalStartHour;
			}

			mZoomProgress = 0;

			// Fresh letters clear any fade left over from an earlier phosphene run.
			for (int i = 0; i < 7; i++)
			{
				mTitleLetters[i] = new Letter(i, 0);
			}
			SetTitlePosition();

			InitUi();
			// The page starts fully Up, with the horizon at HorizonYUp.
			mCurrentPageState = PageState.Up;
			mPageProgressLinear = 1;

			InitStars();

			InitClouds();

			mIslandZoom = initialIslandZoom;
			mTerrainDarkenFactor = initialTerrainDarkenFactor;

			// Post-completion mode passes a different value to the audio manager.
			int randomStates = mPostCompletionMode ? -2 : -1;
			mAudioManager = new Manager("soundFE", randomStates, mRNG, null);

			// Starts the state with the pointer counted as idle for longer than the hide time.
			mTimeSinceMouseMove = CURSORHIDETIME + 1f; //i.e. hide pointer

			base.onEnter();

			Gl.glClearColor(0, 0, 0, 1);

			// The system cursor is hidden; DrawPointer draws the pointer as blobs instead.
			Mouse.ShowCursor = false;

			InitAnims();

			mTitleTexture = TextureLoader.Instance.Load("resources/bitmaps/title.png");

			mTitleSprite = new GLSprite(TextureLoader.Instance.GetTexture(mTitleTexture));

			mCredits = new Credits();

            mHelp = new HelpScreen();

			InitPossibleWorlds(1);

			mSunThrobOscillator = new Oscillator(1f, 2.5833333f, -0.25f);

			SetColours();

			mPostcardRack = new PostcardRack();

			mPickedPostcard = new Vector2i(-1, -1);

			// This also runs Update(0), so every field above must already be set.
			SetSubState(SubState.WaitingBlack);

			ProteusGame.ProteusInstance.Settings.ApplyFullscreenSetting();
		}

		List<Star> mStars;

		float ySkyOffset;

		/// <summary>
		/// Builds 300 stars at random sky positions, each with a base brightness between 2 and 7
		/// that UpdateStars turns into a display size.
		/// </summary>
		private void InitStars()
		{
			mStars = new List<Star>();

			for (int i = 0; i < 300; i++)
			{
				mStars.Add(new Star(mRNG.RandomFloat(), mRNG.RandomFloat(), mRNG.RandomInRange(2f, 7f)));
			}
		}

		private void SetColours()
		{
			SetColConfig(0, "atmos_sky", "cel_sun", "terr_bare1");
		}

		/// <summary>
		/// Releases the island sprites and starts a 3.5 s audio fade. The manager is kept so
		/// UpdateAudioFadeOut can finish that fade after this state has been left.
		/// </summary>
		public override void onExit()
		{
			base.onExit();

			for (int i = 0; i < mPossibleWorlds.Length; i++)
			{
				mPossibleWorlds[i].DisposeSprite();
			}

			mAudioManager.BeginFade(3.5f);

			GameWasJustCompleted = false;
            //switches don't write out to file at other times to protect lack of finality but must do so here
            ProteusGame.ProteusInstance.Settings.Save(false);
		}

		/// <summary>
		/// Meant to be called repeatedly after onExit. When UpdateFade reports that no audio is
		/// left, the manager is disposed and nulled, so later calls do nothing.
		/// </summary>
		public void UpdateAudioFadeOut(float time)
		{
			if(mAudioManager != null)
			{
				bool noAudioLeft = mAudioManager.UpdateFade(time);
				if (noAudioLeft)
				{
					mAudioManager.Dispose();
					mAudioManager = null;
				}
			}
		}

		/// <summary>
		/// Builds exactly one world, whatever the argument. The seed is drawn from the list in
		/// seeds.txt when it has any entries; otherwise a fresh seed carries the wildness parity.
		/// Size is 48 in the debug test modes and 96 otherwise, and the island's screen span is
		/// placed afterwards.
		/// </summary>
		private void InitPossibleWorlds(int numWorlds)
		{
			numWorlds = 1;

			List<int> seeds = GetFixedSeedsFromFile(numWorlds);

			mPossibleWorlds = new PossibleWorld[numWorlds];
			for (int i = 0; i < numWorlds; i++)
			{
				int seed;
				int size = UseTestWorld() ? 48 : 96;

				if (seeds.Count == 0)
				{
					mPossibleWorlds[i] = new PossibleWorld(size, MakeNewSeedWithWildness(), "default");
				}
				else
				{
					seed = mRNG.PickFromList<Int32>(seeds, false);
					mPossibleWorlds[i] = new PossibleWorld(size, seed, "default");
				}
			}

			UpdateIslandIconPlacement();
		}

		/// <summary>
		/// Encodes the Wild setting in the parity of the seed. Wild 0 forces an even seed and wild
		/// 1 an odd one, and any other value keeps the random parity. Example: 7 with wild 0
		/// becomes 6, and 8 with wild 1 becomes 9. Wild is read only when extras are unlocked and
		/// is 0 otherwise.
		/// </summary>
		private int MakeNewSeedWithWildness()
		{
			int seed = mRNG.Next();
			int seedParity = seed % 2;

			int wildVal;
			if (ProteusGame.ProteusInstance.Settings.GetBool(SettingKey.ExtrasUnlocked))
			{
				wildVal = (int)ProteusGame.ProteusInstance.Settings.GetNumber(SettingKey.Wild);
			}
			else
			{
				wildVal = 0;
			}

			if (wildVal == 0)
			{
				if (seedParity == 1)
				{
					seed--;
				}
			}
			else
			if (wildVal == 1)
			{
				// Only even seeds are incremented, and int.MaxValue is odd, so this step cannot
				// overflow.
				if (seedParity == 0)
				{
					seed++;
				}
			}
			return seed;
		}

		/// <summary>
		/// True in the animal test mode or when a debug interest node type is chosen.
		/// </summary>
		private bool UseTestWorld()
		{
			return GameWorldRegion.AnimalTestHack || !(InterestNodeSystem.DebugNodeType == InterestNodeType.None);
		}

		/// <summary>
		/// mSeeds is reset on each call, then filled line by line through the ParseSeedFileLine
		/// callback.
		/// </summary>
		private List<int> GetFixedSeedsFromFile(int numWorlds)
		{
			mSeeds = new List<int>();

			Settings.LoadAndParseFile(ProteusGame.ProteusInstance.GameDataLocation + "/seeds.txt", new Settings.LineParserFn(this.ParseSeedFileLine));

			return mSeeds;
		}

		/// <summary>
		/// A line whose first word starts with "--" is skipped whole. On other lines every word
		/// that parses as an int becomes a seed, other words are passed over, and duplicates are
		/// kept.
		/// </summary>
		private void ParseSeedFileLine(String[] words)
		{
			if (words.Length > 0 && !words[0].StartsWith("--"))
			{
				for (int i = 0; i < words.Length; i++)
				{
					int seed;
					if (int.TryParse(words[i], out seed))
					{
						mSeeds.Add(seed);
					}
				}
			}
		}

		/// <summary>
		/// Frames left in the post-resize countdown. While it is positive, Render clears to black
		/// and draws nothing, and Update re-runs the current page's OnResize each frame.
		/// </summary>
		int postResizePendingHack;

		/// <summary>
		/// Screen size changes move the horizon, letters, island span and UI layout, so each is
		/// recomputed before the five-frame countdown starts.
		/// </summary>
		internal override void OnResize()
		{
			base.OnResize();


			UpdateHorizonY();
			SetTitlePosition();
			UpdateIslandIconPlacement();

			mUI.OnResize();

			postResizePendingHack = 5;
		}

		/// <summary>
		/// barOffset is 0, so the island spans the screen centre plus or minus half the spacing. A
		/// width of 1280 gives 558 to 722.
		/// </summary>
		private void UpdateIslandIconPlacement()
		{
			for (int i = 0; i < mPossibleWorlds.Length; i++)
			{
				int barOffset = 0;
				int barCentreX = ((Screen.Width / 2) + (barOffset * mIslandIconSpacing));
				mPossibleWorlds[i].SetScreenPos(barCentreX - (mIslandIconSpacing / 2), barCentreX + (mIslandIconSpacing / 2));
			}
		}

		/// <summary>
		/// menublobs uses the 256 px source size that the blob draws divide by. Both animations
		/// have centred handles, so draw positions are blob centres.
		/// </summary>
		private void InitAnims()
		{
			mFlameStuff = Animation.FromInitData(new AnimInitData("menublobs", sunSrcSize, 0, 0, 1, false, AnimInitData.HandlePos.Centred));
			mPointerImage = Animation.FromInitData(new AnimInitData("pointer", 32, 0, 0, 1, false, AnimInitData.HandlePos.Centred));
		}

		private string[] EnumeratePaletteFiles()
		{
			return EnumerateFiles("resources/bitmaps/palette", "*.png", false);
		}

		/// <summary>
		/// Makes sure the folder exists and lists the files that match. Without full paths each
		/// name is split on slashes and dots and the second-to-last piece is kept.
		/// "resources/bitmaps/palette/dawn.png" gives "dawn", and "a.b.png" gives "b".
		/// </summary>
		public static String[] EnumerateFiles(String path, string pattern, bool returnFullPaths)
		{
			Game.EstablishDirectory(path);

			char[] splitter = new char[]{ '/', '\\', '.' };
			String[] filenames = Directory.GetFiles(path, pattern);

			var leafnames = new List<String>();
			for (int i = 0; i < filenames.Length; i++)
			{
				if (returnFullPaths)
				{
					leafnames.Add(filenames[i]);
				}
				else
				{
					String[] temp = filenames[i].Split(splitter);
					String notPng = temp[temp.Length - 2];
					leafnames.Add(notPng);
				}
			}

			return leafnames.ToArray();
		}
		#endregion

		#region updatery and drawery
		/// <summary>
		/// paints the SCENE. no front ends.
		/// </summary>
		private void DrawScene()
		{
			// Each StartNextDrawLayer flushes the batch, so the sky and the ground below the
			// horizon are drawn before the island and the pointer-placed blob on top of them.
			DrawSky();
			DrawHorizon();

			float bass = mSunThrobOscillator.GetValue();

			float sf = Utils.Sigmoid(mCurrentMouseOverScale);

			int worldX = Screen.Width / 2;

			int worldY = mBaseY;
			// While the pointer is over the island, the zoom swells by up to a tenth of the throb
			// value.
			float zoomAmount = mIslandZoom + sf * 0.1f * bass;
			mPossibleWorlds[mCurrentWorld].Draw(mIslandCol, mIslandCol, worldX, worldY, zoomAmount);

			DrawClouds();

			StartNextDrawLayer();
		}

		float mCurrentMouseOverScale;
		float mMouseOverScaleTarget;

		/// <summary>
		/// The offset maps hour 6 to 0, hour 12 to 0.25 and hour 0 to -0.25. UpdateStars reads it
		/// later, so star positions use the offset from the last drawn frame. Stars are drawn at
		/// the screen positions UpdateStars last gave them, with a sun and two moons half a sky
		/// unit apart.
		/// </summary>
		private void DrawSky()
		{
			Gl.glClearColor(mSkyColF.R, mSkyColF.G, mSkyColF.B, 1.0f);

			ySkyOffset = mCurrentSkyHour / 24 - 0.25f;

			float bass = mSunThrobOscillator.GetValue();

			for (int i = 0; i < mStars.Count; i++)
			{
				Vector2i pos = mStars[i].ScreenPos;
				DrawSkyObjectScreenSpace(mStars[i].GetCurrentDisplaySize(), pos, Color.White);
			}

			float sf = Utils.Sigmoid(mCurrentMouseOverScale);

			float skySize = Screen.Height * (1 + sf * 0.01f * bass);

			DrawSkyObject(skySize, new Vector2f(0.5f, 0.0f), mSunCol);
			DrawSkyObject(skySize, new Vector2f(0.5f, 0.5f), mMoonCol);
			DrawSkyObject(skySize, new Vector2f(0.5f, -0.5f), mMoonCol);

			StartNextDrawLayer();
		}

		private void DrawSkyObject(float size, Vector2f skyPos, Color col)
		{
			Vector2i screenPos = SkyToScreen(ySkyOffset, mBaseY, skyPos);
			DrawSkyObjectScreenSpace(size, screenPos, col);
		}

		/// <summary>
		/// Maps normalised sky X across the screen width. Sky Y plus the offset is wrapped down
		/// once if above 1, and each sky unit is five screen heights above the horizon. Example:
		/// height 720, horizon 400, sky Y 0.1 and offset 0 give screen Y 400 - 360 = 40. Sums below
		/// 0 land below the horizon.
		/// </summary>
		public static Vector2i SkyToScreen(float skyoffset, int horizonY, Vector2f skyPos)
		{
			float yOffset = skyPos.Y + skyoffset;
			if (yOffset > 1)
			{
				yOffset -= 1;
			}

			return new Vector2i( (int)(skyPos.X * Screen.Width), horizonY - (int)(yOffset * 5 * Screen.Height));
		}

		/// <summary>
		/// Skips objects more than half a screen above the top or below the bottom edge. The size
		/// is divided by the 256 px source size to get the scale.
		/// </summary>
		private void DrawSkyObjectScreenSpace(float size, Vector2i screenPos, Color col)
		{
			if (screenPos.Y > -Screen.Height / 2
				&& screenPos.Y < Screen.Height)
			{
				mFlameStuff.DrawScaledBatcher(screenPos.X, screenPos.Y, 0, size / 256, false, false, col);
			}
		}

		/// <summary>
		/// Inside the 170 px zone the target lerps from 1 at 85 px to 0.75 at the zone's edge,
		/// clamped, so 127.5 px gives 0.875. The target is 0 unless the pointer is over the island
		/// in Title, and the current value eases toward it.
		/// </summary>
		private void UpdateMouseOverScale(float timeDelta)
		{
			float mouseDist = MouseToCentreDist();

			float bigVal;

			if (mouseDist < islandClickZoneRadius)
			{
				bigVal = Utils.Lerp(mouseDist, 85, islandClickZoneRadius, 1, 3.0f / 4, true);
			}
			else
			{
				bigVal = Utils.Lerp(mouseDist, islandClickZoneRadius, islandClickZoneRadius * 2, 3.0f/4, 0, true);
			}

			bool isOver = MouseOverIsland() && mSubState == SubState.Title;

			mMouseOverScaleTarget = isOver ? bigVal : 0;

			Utils.StepTowards(ref mCurrentMouseOverScale, mMouseOverScaleTarget, 1f, 1f, timeDelta);
		}

		/// <summary>
		/// input 0 to 1
		/// </summary>
		private float GetMouseOverFactor(float oscillatorVal)
		{
			return oscillatorVal * (0.02f + (Utils.Sigmoid(mCurrentMouseOverScale) * 0.05f));
		}

		/// <summary>
		/// draw just the foreground
		/// </summary>
		private void DrawHorizon()
		{
			Rectangle destRect = new Rectangle(0, mBaseY, Screen.Width, Screen.Height - mBaseY);

			GLSprite blank = ((ProteusGame)Owner).BlankSprite;
			blank.Draw(blank.Surface.Rectangle, destRect, mIslandCol, false, false);
		}

		/// <summary>
		/// Ninety pooled trail points. X and Y are the position and Z is the blob size, and a point
		/// with Z at or below mouseTrailMinSize is free and is not drawn.
		/// </summary>
		private Vector3f[] mMouseTrail = new Vector3f[90];
		private int mouseTrailMinSize = 2;
		private int mouseTrailMargin = 2;
		private Vector3f mMousePointer;

		/// <summary>
		/// A time accumulator adds timeDelta and places one point per 0.033 s. Starting at 0, a 0.1
		/// s frame places four points and carries -0.032 to the next frame. If every slot is live
		/// the loop stops and the accumulator keeps its remainder. Each point is scattered by a
		/// squared random radius that widens over the island. Its Z falls from 7.2 to 1.8 as the
		/// radius grows, so the widest points start already free.
		/// </summary>
		private void UpdateMouseTrail(float timeDelta)
		{
			float basePointerSize = 9;
			mMousePointer = new Vector3f((float)Mouse.MousePosition.X, (float)Mouse.MousePosition.Y, basePointerSize);

			mTimeSinceLastTrailPoint += timeDelta;

			while (mTimeSinceLastTrailPoint > 0)
			{
				mTimeSinceLastTrailPoint -= mTrailPointInterval;

				int trailIndex = FindFreeTrailPoint();
				if (trailIndex == -1)
				{
					break;
				}

				mLastPlacedTrailPoint = trailIndex;

				Vector3f mouseTravelVec = mMousePointer - mMouseTrail[mLastPlacedTrailPoint];
				mMouseTravel = mouseTravelVec.XY.Length;

				float osc = mMouseOverScaleTarget * 2.5f + 0.5f;
				float randomProgress = mRNG.RandomFloat();
				randomProgress *= randomProgress;
				Vector3f posVariation = (mRNG.RandomVec2fDir().XYZ * randomProgress) * basePointerSize * osc;
				posVariation.Z = Utils.Lerp(basePointerSize * 0.8f, basePointerSize * 0.2f, randomProgress);
				mMouseTrail[trailIndex] = mMousePointer + posVariation;
			}

			// Every point shrinks toward zero and, in Credits, drifts by mMouseTrailDrift.
			for (int i = 0; i < mMouseTrail.Length; i++)
			{
				float die = mMouseTrail[i].Z;
				Utils.DecayToZero(ref die, timeDelta, 1);
				if (mMouseTrailDrift != 0)
				{
					mMouseTrail[i].Y += mMouseTrailDrift * timeDelta;
				}
				mMouseTrail[i].Z = die;
			}

			Point mouseMove = Mouse.MousePositionChange;
			if (mouseMove.X != 0 || mouseMove.Y != 0)
			{
				mTimeSinceMouseMove = 0;
			}
			else
			{
				mTimeSinceMouseMove += timeDelta;
			}
		}

		float mTimeSinceLastTrailPoint;
		int mLastPlacedTrailPoint;
		float mMouseTravel;

		/// <summary>
		/// returns -1 on fail
		/// </summary>
		private int FindFreeTrailPoint()
		{
			for (int i = 0; i < mMouseTrail.Length; i++)
			{
				if (mMouseTrail[i].Z <= mouseTrailMinSize)
				{
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Draws a black pass two pixels wider per side, then a white pass on a fresh layer, which
		/// gives the trail a dark outline.
		/// </summary>
		private void DrawPointer()
		{
			DrawMouseTrail(Color.Black, mouseTrailMargin);
			StartNextDrawLayer();

			DrawMouseTrail(Color.White, 0);
			StartNextDrawLayer();
		}

		private void DrawMouseTrail(Color color, int margin)
		{
			DrawMouseTrailBlob(mMousePointer, color, margin);
			for (int i = 0; i < mMouseTrail.Length; i++)
			{
				DrawMouseTrailBlob(mMouseTrail[i], color, margin);
			}
		}

		/// <summary>
		/// The diameter is Z times 2 times mPointerScale, plus twice the margin. The live pointer
		/// (Z 9) at full scale with margin 2 gives 22 px.
		/// </summary>
		private void DrawMouseTrailBlob(Vector3f pos, Color col, int margin)
		{
			float unitToArtWorkDiameter = 2;
			float size = pos.Z * unitToArtWorkDiameter * mPointerScale + margin * 2;
			if (pos.Z > mouseTrailMinSize)
			{
				mFlameStuff.DrawScaledBatcher((int)pos.X, (int)pos.Y, 0, size / 256, false, false, col);
			}
		}

		/// <summary>
		/// credits text
		/// </summary>
		/// <param name="margin"></param>
		private void RenderCredits(int margin)
		{
			BitmapFont font = ProteusGame.ProteusInstance.Font;


			int indent = 32;
			// Two left-aligned lines at the margin plus 32 px, starting 48 px above the bottom
			// edge. The second line sits one line height plus 8 px lower.
			RectangleF creditRect = new RectangleF(margin + indent, Screen.Height - margin - 48, -1, -1);
			font.Draw("Robin Hale", creditRect, BitmapFont.HorizontalJustification.Left, BitmapFont.VerticalJustification.Top, 0, ColorF.White, 1.0f);
			creditRect.Y += font.LineHeight + 8;
			font.Draw("Jules Marlow", creditRect, BitmapFont.HorizontalJustification.Left, BitmapFont.VerticalJustification.Top, 0, ColorF.White, 1.0f);

		}

		private const float LOADINGSTATUSTEXTSCALE = 1f;

		/// <summary>
		/// Text appears only in PhosphenePlay; in other states an empty string is drawn. The x
		/// position is centred on the word without the dots, so the changing dots do not shift it.
		/// It is drawn as half-transparent white.
		/// </summary>
		private void RenderLoadingStatusText(int margin)
		{

			float textScale = LOADINGSTATUSTEXTSCALE;
			string str = "";
			string creatingOrRecreating = mPickedPostcard.X > -1 ? "recreating" : "creating";
			if (mSubState == SubState.PhosphenePlay)
			{
				str = creatingOrRecreating + mMovingDotStrings[mLoadTickerIndex];
			}

			BitmapFont fancyFont = ProteusGame.ProteusInstance.FontFancy;
			int xpos = (Screen.Width - ProteusGame.ProteusInstance.FontFancy.GetStringWidth(creatingOrRecreating, textScale)) / 2;
			int ypos = Screen.Height - margin - 40;
			RectangleF creditRect = new RectangleF(xpos, ypos, Screen.Width, -1);
			fancyFont.Draw(str, creditRect, BitmapFont.HorizontalJustification.Left, BitmapFont.VerticalJustification.Bottom, 0, new ColorF(1, 1, 1, 0.5f), textScale);
		}

		/// <summary>
		/// Draws the letters where they are, unlike PrintTitleString, which snaps them back to
		/// their rest positions. The phosphene states use this one so the letters' outward drift is
		/// kept.
		/// </summary>
		private void DrawTitleLetters()
		{
			for (int i = 0; i < 7; i++)
			{
				mTitleLetters[i].Draw(mTitleSprite, mTempDummyErstwhileScreenBrightness);
			}
		}

		private void PrintTitleString()
		{
			// The letters are hidden while the page is fully Down.
			if (mCurrentPageState == PageState.Down)
			{
				return;
			}

			SetTitlePosition();

			for (int i = 0; i < 7; i++)
			{
				mTitleLetters[i].Draw(mTitleSprite, mTempDummyErstwhileScreenBrightness);
			}
		}

		/// <summary>
		/// Sets each letter's centre. The first is 3 sizes and 3 gaps left of centre, so letter 3
		/// lands on the centre. Height 720 gives a size of 72, a gap of 21.6 and a step of 93.6; a
		/// 1280 width puts letter 0 at 359.2. Letter.destSize is set by Letter.Update, so this is
		/// re-run from OnResize and PrintTitleString.
		/// </summary>
		private void SetTitlePosition()
		{
			float centre = Game.Instance.ScreenWidth / 2;

			float widthGap = Letter.destSize * 0.3f;

			float x = centre - Letter.destSize * 3 - widthGap * 3;

			int titleGutter = Screen.Height / 6;
			float titleYBase = mHorizonY + titleGutter;

			for (int i = 0; i < 7; i++)
			{
				mTitleLetters[i].Init(x, titleYBase);

				x += Letter.destSize + widthGap;
			}
		}
		#endregion

		#region menu and misc
		float mLoadTickTime;
		int mLoadTickerIndex;

		private const float MLOADTICKTIME = 0.5f;

		/// <summary>
		/// Builds a new palette manager for the season and starts on the "dawn" palette;
		/// UpdateColors reselects the palette every frame.
		/// </summary>
		private void SetColConfig(int season, string skyColName, string sunColName, string islandColName)
		{
			mClutManager = new ClutManager(season, "default", -1);
			mClutManager.SetClut("dawn");
		}

		/// <summary>
		/// The island hotspot works only once the fade-in has reached full brightness.
		/// </summary>
		private bool MouseOverIsland()
		{
			if (mScreenBrightness >= 1)
			{
				float mouseDist = MouseToCentreDist();

				return mouseDist < islandClickZoneRadius;
			}

			return false;
		}
		const float islandClickZoneRadius = 170;

		/// <summary>
		/// Distance from the pointer to the screen centre on the horizon line. A pointer below that
		/// point has its vertical distance multiplied by 4, so the zone reaches 170 px above but
		/// only 42.5 px below. Example: 40 px below scores 160 and is inside; 50 px below scores
		/// 200 and is outside.
		/// </summary>
		private float MouseToCentreDist()
		{
			Vector2i centreOfScreen = new Vector2i(Screen.Width / 2, mHorizonY);
			Vector2i mouseToCentre = centreOfScreen - (Vector2i)Mouse.MousePosition;


			//hack: make hotspot bias towards bottom of screen a bit (because of 3D effect)
			if (mouseToCentre.Y < 0)
			{
				mouseToCentre.Y *= 4;
			}

			float mouseDist = mouseToCentre.Length;
			return mouseDist;
		}

		/// <summary>
		/// The island picks a postcard, the postcard makes the world, and the world goes to the
		/// game's generator.
		/// </summary>
		private void BeginWorldGen(PossibleWorld pw)
		{
			BeginWorldGen(pw.Pick());
		}

		private void BeginWorldGen(Postcard pc)
		{
			GameWorld world = pc.MakeWorld();

			BeginWorldGen(world);
		}

		/// <summary>
		/// After handing the world to the game, every possible world drops its world data.
		/// </summary>
		private void BeginWorldGen(GameWorld world)
		{
			((ProteusGame)Game.Instance).BeginWorldGeneration(world);

			//Worlds don't actually enter until game changes
			for (int i = 0; i < mPossibleWorlds.Length; i++)
			{
				mPossibleWorlds[i].DisposeWorld();
			}
		}

		/// <summary>
		/// Saves the old sub-state before switching, because some entry actions depend on where the
		/// screen came from. Options turns off save-on-change, so its edits wait for OK. Credits
		/// makes the trail drift up. Update(0) runs last so derived state is fresh before the next
		/// Render.
		/// </summary>
		private void SetSubState(SubState subState)
		{
			SubState oldSubState = mSubState;
			mSubState = subState;
			mSubStateTimer = 0;
			mUI.SetPage(mSubState);
			mUI.OnResize();

			if (mSubState == SubState.Options)
			{
				ProteusGame.ProteusInstance.Settings.SaveOnAnyChange = false;
			}
			else
			{
				ProteusGame.ProteusInstance.Settings.SaveOnAnyChange = true;
			}

			if (mSubState == SubState.Credits)
			{
				mMouseTrailDrift = -50;
			}
			else
			{
				mMouseTrailDrift = 0;
			}

			switch (subState)
			{
				case SubState.WaitingBlack:
					mAudioManager.GlobalVolume = 0;
					mScreenBrightness = 0;
					break;
				case SubState.Title:
					// Returning from Options rebuilds the island, since the Wild setting may have
					// changed. Leaving the black wait starts the audio and lays out the screen.
					if (oldSubState == SubState.Options)
					{
						OnWildChanged();

					}
					else if (oldSubState == SubState.WaitingBlack)
					{
						mAudioManager.Start();
						OnResize();
					}
					break;
				case SubState.Credits:
					break;
				case SubState.Options:
					break;
				case SubState.PhosphenePlay:
					// Post-completion mode plays the start cue at a quarter volume. The first
					// letter fade is scheduled 2 to 7 s ahead.
					mAudioManager.Cue("start", mPostCompletionMode ? 0.25f : 1);

                    mTimeUntilNextLetterFade = GenLetterFadeInterval();
					break;
				case SubState.PhospheneFade:
					break;
                case SubState.Help:
                    break;
				// A sub-state with no case here throws.
				default:
					throw new Exception();
			}

			Update(0);
		}

		#endregion

		/// <summary>
		/// Rebuilds the island, which rereads the Wild and ExtrasUnlocked settings for a new seed,
		/// and rebuilds the palette manager.
		/// </summary>
		public void OnWildChanged()
		{
			InitPossibleWorlds(1);
			SetColours();
		}

		#region callbacky
		/// <summary>
		/// The whole frame runs inside a try: any exception shows a message box with the type,
		/// message and stack, then quits the game.
		/// </summary>
		public override ProteusGameStateId Update(float timeDelta)
		{
			try
			{
				// Caps a frame at 0.1 s, so a long stall advances the timers and animations by at
				// most that much.
				if (timeDelta > 0.1f)
				{
					timeDelta = 0.1f;
				}

				mLoadTickTime += timeDelta;
				if (mLoadTickTime > MLOADTICKTIME)
				{
					mLoadTickTime = 0;
					mLoadTickerIndex++;
					mLoadTickerIndex %= mMovingDotStrings.Length;
				}

				mClutManager.Update(timeDelta, null);

				UpdateMouseOverScale(timeDelta);

				mUI.Update();

				float valueFormouseScaler = IsUiActive() ? 1 : 0;

				Utils.StepTowards(ref mPointerScale, valueFormouseScaler, 0.85f, timeDelta);

				// Keys are mapped onto the same command strings the UI sends, so one switch below
				// handles both.
				string menuAction = PendingUiCommand;
				PendingUiCommand = null;

				if (Game.Keys.KeyJustPressed(SdlDotNet.Input.Key.O))
				{
					menuAction = "options";
				}

				// The quit key means quit on the title and close on an overlay page; in the other
				// sub-states it is ignored.
				if (UserPressedQuitKey())
				{
					if (mSubState == SubState.Title)
					{
						menuAction = "quit";
					}
					else
					if (mSubState == SubState.Options || mSubState == SubState.Credits || mSubState == SubState.Help)
					{
						menuAction = "close";
					}
				}

				// pageUp and pageDown both act as the same toggle.
				bool pageTogglePressed = menuAction == "pageUp" || menuAction == "pageDown";

				UpdatePageState(timeDelta, pageTogglePressed);

				mSunThrobOscillator.Update(timeDelta);

				UpdateColors();

				mSubStateTimer += timeDelta;

				// While quitting nothing else updates. Brightness falls, UpdateAudio makes the
				// volume follow it, and at full black the settings are saved and the game quits.
				if (mPendingQuit)
				{
					Utils.StepTowards(ref mScreenBrightness, 0, 0.5f, timeDelta);

					UpdateAudio(timeDelta);

					if (mScreenBrightness <= 0)
					{
						ProteusGame.ProteusInstance.Settings.Save(false);
						Game.Instance.Quit();
					}

					return Name;
				}
				else
				{
					// The black wait and the phosphene fade manage brightness themselves; every
					// other state fades in over about three seconds.
					if (!(mSubState == SubState.PhospheneFade || mSubState == SubState.WaitingBlack))
					{
						Utils.StepTowards(ref mScreenBrightness, 1, 1f / INTIAL_FADE_IN_TIME, timeDelta);
					}
				}



				bool wantsQuit = false;
				bool wantsStartGen = false;

				// Postcards keep loading while any menu page is visible.
				if (mSubState == SubState.Title || mSubState == SubState.Options || mSubState == SubState.Credits || mSubState == SubState.Help)
				{
					mPostcardRack.UpdateLoad();
				}

				if (mSubState == SubState.Title)
				{
					((TSP_Home)mUI.CurrentPage).UpdateButtonStates(timeDelta);
				}

				if (mSubState == SubState.Options || mSubState == SubState.Credits || mSubState == SubState.Help)
				{
					Utils.StepTowards(ref mCloudHeight, 1, 1f, timeDelta);
				}
				else
				{
					Utils.StepTowards(ref mCloudHeight, 0, 1f, timeDelta);
				}

				switch (mSubState)
				{
					case SubState.WaitingBlack:
						// Holds black for one second before the title appears.
						if (mSubStateTimer > 1f)
						{
							SetSubState(SubState.Title);
						}
						break;

					case SubState.Title:

						// Cheat keys: F1 relocks the extras, F2 and F3 turn gallery mode on and
						// off. Each one rebuilds the island.
						if (ProteusGame.CheatKeyJustPressed(SdlDotNet.Input.Key.F1))
						{
							ProteusGame.ProteusInstance.Settings.Set(SettingKey.ExtrasUnlocked, false);
							OnWildChanged();
						}

						if (ProteusGame.CheatKeyJustPressed(SdlDotNet.Input.Key.F2))
						{
							GalleryMode = true;
							OnWildChanged();
						}
						if (ProteusGame.CheatKeyJustPressed(SdlDotNet.Input.Key.F3))
						{
							GalleryMode = false;
							OnWildChanged();
						}

						// Input is ignored for the first 0.1 s after entering Title, which
						// includes the Update(0) made by SetSubState. A postcard click wins, then
						// quit, options, help, credits, and last the island, space or start.
						if (mSubStateTimer > 0.1f)
						{
							Postcard pressedPostcard = UpdatePostcards(timeDelta, out mPickedPostcard);

							if (pressedPostcard != null)
							{
								BeginWorldGen(pressedPostcard);

								SetSubState(SubState.PhosphenePlay);
							}
							else if (menuAction == "quit")
							{
								wantsQuit = true;
							}
							else if (menuAction == "options")
							{
								SetSubState(SubState.Options);
							}
                            else if (menuAction == "help")
                            {
                                SetSubState(SubState.Help);
                            }
                            else if (menuAction == "credits")
                            {
                                SetSubState(SubState.Credits);
                            }
							else if (UserChoseNewIsland() || menuAction == "start")
							{
								BeginWorldGen(mPossibleWorlds[mCurrentWorld]);

								SetSubState(SubState.PhosphenePlay);
							}
						}
						break;

                    case SubState.Help:

                        mHelp.Update(timeDelta);
                        if (menuAction == "close" || menuAction == "ok")
                        {
                            SetSubState(SubState.Title);
                        }

                        break;
					case SubState.Credits:

						mCredits.Update(timeDelta);
						if (menuAction == "close" || menuAction == "ok")
						{
							SetSubState(SubState.Title);
						}

						break;

					case SubState.Options:

						// OK writes the menu values into the settings before returning, and close
						// returns without writing them. SetSubState then rebuilds the island.
						if (menuAction == "close" || menuAction == "ok")
						{
							if (menuAction == "ok")
							{
								((TSP_Options)mUI.CurrentPage).SaveMenuToSettings();
							}
							SetSubState(SubState.Title);

						}

						break;
					case SubState.PhosphenePlay:
						// Progress is the time over 6 s, capped at 1. At 3 s progress is 0.5, the
						// darken factor is 0.25 and the zoom is 17.5.
						mZoomProgress = mSubStateTimer / ZOOM_TIME;
						mZoomProgress = System.Math.Min(1.0f, mZoomProgress);
						mTerrainDarkenFactor = (1f - mZoomProgress) * 0.5f;
						mIslandZoom = 5f + mZoomProgress * mZoomProgress * 50;

						// The letter swirl runs only for a fresh island. Its progress is sqrt(t /
						// 5) times 0.7, capped at 0.7, so at 1.25 s it is 0.35 and brightness is
						// 0.65.
						if (mPickedPostcard.X < 0)
						{
							UpdatePhosphenes(timeDelta, 1f, System.Math.Min(1f, (float)System.Math.Sqrt(mSubStateTimer / MIN_PHOSPHENE_TIME)) * 0.7f);

						}

						// The screen leaves only after at least 5 s and once generation has
						// finished, so a fast generator still shows the full zoom.
						if (mSubStateTimer > MIN_PHOSPHENE_TIME && ProteusGame.ProteusInstance.World.IsFinished())
						{
							SetSubState(SubState.PhospheneFade);
						}
						break;
					case SubState.PhospheneFade:

						// Progress runs from 0.7 to 1 over 2.5 s, taking brightness from 0.3 to 0
						// before the state switch.
						UpdatePhosphenes(timeDelta, 1f, 0.7f + 0.3f * mSubStateTimer / PHOSPHENE_FADE_TIME);
						if (mSubStateTimer > PHOSPHENE_FADE_TIME)
						{
							//when fade is finished, tell Game.Update to switch state
							wantsStartGen = true;
						}
						break;
					default:
						throw new Exception();
				}

				// The M key re-runs the page layout on demand, like the resize countdown.
				if (postResizePendingHack > 0 || Game.Keys.KeyJustPressed(SdlDotNet.Input.Key.M))
				{
					postResizePendingHack--;
					if (mUI != null)
					{
						if (mUI.CurrentPage != null)
						{
							mUI.CurrentPage.OnResize();
						}
					}
				}

				UpdateMouseTrail(timeDelta);

				UpdateClouds(timeDelta, 0.2f, true);

				UpdateSky(timeDelta);

				UpdateAudio(timeDelta);

				if (mSubState == SubState.Title || mSubState == SubState.PhosphenePlay || mSubState == SubState.PhospheneFade)
				{
					UpdateLetters(timeDelta);
				}

				// Every frame sleeps 33 ms, which holds updates to at most about 30 per second.
				System.Threading.Thread.Sleep(33);

				if (wantsQuit)
				{
					if (mSubState != SubState.PhosphenePlay && mSubState != SubState.PhospheneFade)
					{
						mPendingQuit = true;
						return Name;
					}
				}
				else
				{
					if (wantsStartGen)
					{
						// Blocks until the generation thread ends, so the world state receives a
						// finished world.
						ProteusGame.ProteusInstance.JoinWorldGenThread();

						return ProteusGameStateId.RtWorld;
					}
				}


			}
			catch (Exception ex)
			{
				System.Windows.Forms.MessageBox.Show(ex.GetType().ToString() + "\n---\n" + ex.Message + "\n---\n" + ex.StackTrace, "Fatal Error");
				Game.Instance.Quit();
			}
			return Name;
		}

		/// <summary>
		/// During the phosphene states, every 2 to 7 s a random letter that has not started fading
		/// begins a 25 to 28 s fade. When none is left the timer stays negative and the pick is
		/// retried each frame. Every letter is then updated for hover. While the pointer shows, a
		/// newly entered letter picks a pad sound and cues a one-shot, and a hovered letter cues
		/// its pad at the pointer scale; post-completion mode silences both.
		/// </summary>
		private void UpdateLetters(float timeDelta)
		{
			if (mSubState == SubState.PhosphenePlay || mSubState == SubState.PhospheneFade)
			{
				mTimeUntilNextLetterFade -= timeDelta;
				if (mTimeUntilNextLetterFade < 0)
				{
					int l = PickUnfadedLetter();
					//fade letter
					if (l > -1)
					{
						float fadeTime = GenLetterFadeDuration();
						mTitleLetters[l].StartFading(fadeTime);
						mTimeUntilNextLetterFade = GenLetterFadeInterval();
					}
				}
			}
			
			mTimeSinceLastLetter += timeDelta;

			for (int l = 0; l < mTitleLetters.Length; l++)
			{
				{
					var letter = mTitleLetters[l];
					bool mouseJustEntered;
					bool mouseOver = letter.Update(timeDelta, mMousePointer.XY, out mouseJustEntered);

					if (mPointerScale > 0)
					{

						if (mouseJustEntered)
						{
							mTimeSinceLastLetter = 0;
							mLastTouchedLetter = l;
							// The pad number is mRNG.Next(7) plus one and stays with the letter
							// until the pointer next enters it.
							letter.CurrentPadSound = mRNG.Next(7) + 1;
							if (!mPostCompletionMode)
							{
								mAudioManager.Cue("letterEvent", 1);
							}
						}

						if (mouseOver)
						{
							if (!mPostCompletionMode)
							{
								mAudioManager.Cue("letterPad" + letter.CurrentPadSound, mPointerScale);
							}
						}
					}
				}
			}
		}

		private int mLastTouchedLetter = -1;

		private float mTimeSinceLastLetter = 999f;
		
		/// <summary>
		/// The global volume follows the screen brightness, so the audio fades with the picture.
		/// Each sub-state then cues its own layers.
		/// </summary>
		private void UpdateAudio(float timeDelta)
		{
			float overlayVol = 1f;


			mAudioManager.GlobalVolume = mScreenBrightness;
			mAudioManager.Update(timeDelta);

			if (mSubState == SubState.Help)
			{
				DayNightAudio(0.8f);
				mAudioManager.Cue("overlay", overlayVol);
			}
			else if (mSubState == SubState.Credits)
			{
				mAudioManager.Cue("crystal", 1);
			}
			else if (mSubState == SubState.Options)
			{
				DayNightAudio(0.8f);
				mAudioManager.Cue("overlay", overlayVol);

			}
			else
			{
				if (mSubState == SubState.PhosphenePlay)
				{
					mAudioManager.Cue("water tune", 1);
				}
				else if (mSubState == SubState.PhospheneFade)
				{
					mAudioManager.Cue("water tune", 1 - mSubStateTimer / PHOSPHENE_FADE_TIME);
				}
				else
				{
					if (mCurrentPageState == PageState.Down)
					{
						mAudioManager.Cue("pilgrim", 1);
					}
					else
					{
						DayNightAudio(1);

						if (MouseOverIsland())
						{
							if (!mPostCompletionMode)
							{
								mAudioManager.Cue("overisle", mMouseOverScaleTarget); //allow tail of fade but not triggers repeatedly
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Each ambience layer is scaled by the sky speed factor and the frozen layer by one minus
		/// it, so a stopped sky plays only the frozen layer. Dawn and dusk share one cue name.
		/// </summary>
		private void DayNightAudio(float dayNightVolScale)
		{
			mAudioManager.Cue("day", mDayVol * mCurrentSkySpeedFactor * dayNightVolScale);
			mAudioManager.Cue("dawndusk", mDawnVol * mCurrentSkySpeedFactor * dayNightVolScale);
			mAudioManager.Cue("dawndusk", mDuskVol * mCurrentSkySpeedFactor * dayNightVolScale);
			mAudioManager.Cue("night", mNightVol * mCurrentSkySpeedFactor * dayNightVolScale);
			mAudioManager.Cue("frozen", (1 - mCurrentSkySpeedFactor) * dayNightVolScale);
		}

		/// <summary>
		/// Returns the clamped fraction of the sky hour between start and end: hour 5 between 4 and
		/// 6 gives 0.5.
		/// </summary>
		private float TimeInSection(float start, float end)
		{
			return Utils.Lerp(mCurrentSkyHour, start, end, 0, 1, true);
		}

		/// <summary>
		/// True in the debug node or animal test modes unless LeftShift is held.
		/// </summary>
		private bool DebugSkipTitle()
		{
			return (InterestNodeType.None != InterestNodeSystem.DebugNodeType || GameWorldRegion.AnimalTestHack) && !Game.Keys.KeyHeld(SdlDotNet.Input.Key.LeftShift);
		}

		/// <summary>
		/// A toggle acts only when the page is settled, so presses during a move are ignored. A
		/// move at 1.5 per second takes about two thirds of a second, and an overshoot is snapped
		/// to the end on the next frame. The horizon is recomputed from the sigmoid of the
		/// progress.
		/// </summary>
		private void UpdatePageState(float timeDelta, bool pageTogglePressed)
		{
			switch (mCurrentPageState)
			{
				case PageState.Down:
					if (pageTogglePressed)
					{
						mCurrentPageState = PageState.MovingUp;
					}
					break;
				case PageState.Up:
					if (pageTogglePressed)
					{
						mCurrentPageState = PageState.MovingDown;
					}
					break;
				case PageState.MovingDown:
					if (mPageProgressLinear <= 0)
					{
						mCurrentPageState = PageState.Down;
						mPageProgressLinear = 0;
					}
					else
					{
						mPageProgressLinear -= (timeDelta * 1.5f);
					}
					break;
				case PageState.MovingUp:
					if (mPageProgressLinear >= 1)
					{
						mCurrentPageState = PageState.Up;
						mPageProgressLinear = 1;
					}
					else
					{
						mPageProgressLinear += (timeDelta * 1.5f);
					}
					break;
			}

			if (mUI.CurrentPage is TSP_Home)
			{
				((TSP_Home)mUI.CurrentPage).SetPageState(mCurrentPageState == PageState.Down, mCurrentPageState == PageState.Up);
			}

			mPageFactor = Utils.Sigmoid(mPageProgressLinear);
			Utils.Clamp(ref mPageFactor, 0, 1);

			UpdateHorizonY();
		}


		private void UpdateHorizonY()
		{
			// At a height of 720 the horizon runs from -296 (Down) to 400 (Up).
			mHorizonY = (int)Utils.Lerp(HorizonYDown, HorizonYUp, mPageFactor);
			mBaseY = mHorizonY - (int)(mZoomProgress * mZoomProgress * Screen.Height);
		}

		public static int HorizonYUp
		{
			get
			{
				// Integer maths: 720 / 9 * 5 gives 400.
				return Screen.Height / 9 * 5;
			}
		}


		public static int HorizonYDown
		{
			get
			{
				return -Screen.Height / 2 + 64;

			}
		}

		/// <summary>
		/// The effective speed is factor times 0.02 times brightness, in hours per second, so the
		/// sky stops while the screen is black. Before dusk the speed-up lerps from 5x at 15h to 1x
		/// at 18h: 0.1 h/s at the start, and 0.02 h/s later, which is twenty minutes per sky day.
		/// </summary>
		private void UpdateSky(float timeDelta)
		{
			Utils.StepTowards(ref mCurrentSkySpeedFactor, mTargetSkySpeedFactor, 0.5f, timeDelta);

			float skySpeed = mCurrentSkySpeedFactor * mNormalSkySpeed * mScreenBrightness;

			if (mSpeedUpTilDusk)
			{
				skySpeed *= Utils.Lerp(mCurrentSkyHour, mNormalStartHour, 18, mInitialSpeedUpTilDusk, 1, true);
			}

			mCurrentSkyHour += timeDelta * skySpeed;

			// Once dusk is passed, the speed-up stays off for the rest of this visit.
			if (mCurrentSkyHour > 18f)
			{
				mSpeedUpTilDusk = false;
			}

			if (mCurrentSkyHour > 24)
			{
				mCurrentSkyHour -= 24;
			}
			else if (mCurrentSkyHour < 0)
			{
				mCurrentSkyHour += 24;
			}

			//Determine ambience volumes for the time of day
			float midnightEnds = 4;
			float dawnEnds = 6;
			float noonBegins = 8;
			float noonEnds = 16;
			float duskBegins = 18;

			float midnightBegins = 20;

			mDayVol = 0;
			mNightVol = 0;
			mDawnVol = 0;
			mDuskVol = 0;

			// Bands: night up to 4h, night to dawn until 6h, dawn to day until 8h, day until 16h,
			// day to dusk until 18h, dusk to night until 20h, then night.
			if (mCurrentSkyHour > midnightBegins || mCurrentSkyHour <= midnightEnds)
			{
				mNightVol = 1;
			}
			else if (mCurrentSkyHour > midnightEnds && mCurrentSkyHour <= dawnEnds)
			{
				float dawnLerp = TimeInSection(midnightEnds, dawnEnds);

				mNightVol = 1 - dawnLerp;
				mDawnVol = dawnLerp;
			}
			else if (mCurrentSkyHour > dawnEnds && mCurrentSkyHour <= noonBegins)
			{
				float dayLerp = TimeInSection(dawnEnds, noonBegins);

				mDawnVol = 1 - dayLerp;
				mDayVol = dayLerp;
			}
			else if (mCurrentSkyHour > noonBegins && mCurrentSkyHour <= noonEnds)
			{
				mDayVol = 1;
			}
			else if (mCurrentSkyHour > noonEnds && mCurrentSkyHour <= duskBegins)
			{
				float duskLerp = TimeInSection(noonEnds, duskBegins);

				mDayVol = 1 - duskLerp;
				mDuskVol = duskLerp;
			}
			else if (mCurrentSkyHour > duskBegins && mCurrentSkyHour <= midnightBegins)
			{
				float nightLerp = TimeInSection(duskBegins, midnightBegins);

				mDuskVol = 1 - nightLerp;
				mNightVol = nightLerp;
			}

			// Star positions and twinkles update only on the title.
			if (mSubState == SubState.Title)
			{
				UpdateStars(timeDelta);
			}
		}

		/// <summary>
		/// The star scale is the red channel of the star palette colour times the throb, so the
		/// stars fade in and out with the palette. A twinkle is cued with its volume lerped from
		/// the star's size over 0 to 5.
		/// </summary>
		private void UpdateStars(float timeDelta)
		{
			float bass = mSunThrobOscillator.GetValue();
			float scale = 1 + Utils.Sigmoid(mCurrentMouseOverScale) * 0.3f * bass;

			float skyStarScaleFactor = 1f;
			float starScale = (mStarCol.R / 255f) * scale * skyStarScaleFactor;

			Vector2i mousePos = new Vector2i(Mouse.MousePosition.X, Mouse.MousePosition.Y);

			for (int i = 0; i < mStars.Count; i++)
			{
				bool twinkled = mStars[i].Update(timeDelta, mousePos, starScale, ySkyOffset, mBaseY, !mPostCompletionMode, false);
				if (twinkled)
				{
					mAudioManager.Cue("twinkle", Utils.Lerp(mStars[i].DisplaySize, 0, 5, 0, 1, true));
				}
			}
		}

		/// <summary>
		/// Starts at a random letter and scans forward with wrap-around; -1 means every letter has
		/// started fading. Example: start 5 with 5 and 6 fading gives 0.
		/// </summary>
		private int PickUnfadedLetter()
		{
			int startLetter = mRNG.Next(mTitleLetters.Length);
			int letter = startLetter;

			while (mTitleLetters[letter].IsFading())
			{
				letter = (letter + 1) % mTitleLetters.Length;
				if (letter == startLetter)
				{
					return -1;
				}
			}

			return letter;
		}

		private float GenLetterFadeDuration()
		{
			return mRNG.RandomInRange(25f, 28f);
		}

		private float GenLetterFadeInterval()
		{
			return mRNG.RandomInRange(2f, 7f);
		}

		/// <summary>
		/// The letter scale stays at 1, since the base of the power is 1. A letter moves outward
		/// from the screen centre at 10 plus 5 times the throb pixels per second, times one minus
		/// its brightness, so it moves only as it fades. The throb phase is offset by distance over
		/// 300 so letters at different radii pulse out of step. A letter exactly at the centre is
		/// skipped, since there is no direction to normalise. Brightness is then set to 1 minus the
		/// progress.
		/// </summary>
		private void UpdatePhosphenes(float timeDelta, float amount, float progress)
		{
			mSwirlPhaseOffset += timeDelta;

			for (int i = 0; i < 7; i++)
			{
				Vector2f letterPos = mTitleLetters[i].Pos;

				float letterScale = 1f;
				if (amount < 1f)
				{
					letterScale = (float)System.Math.Pow(letterScale, amount);
				}
				mTitleLetters[i].Scale = new Vector2f(letterScale, letterScale);

				Vector2f swirlCentre = new Vector2f(Screen.Width / 2, Screen.Height / 2);
				Vector2f swirl = GetSwirlVec(letterPos, swirlCentre);
				float swirlLength = swirl.Length;

				if (swirlLength > 0)
				{
					float speed = 10f + 5f * mSunThrobOscillator.GetValue(mSwirlPhaseOffset + swirlLength / 300f);

					Vector2f radial = GetRadialVec(letterPos, swirlCentre);
					radial *= speed * timeDelta * (1f - mTitleLetters[i].GetBrightness());
					mTitleLetters[i].Pos = letterPos + radial;
				}
			}

			mScreenBrightness = System.Math.Max(1f - progress, 0f);
		}

		private Vector2f GetRadialVec(Vector2f pos, Vector2f swirlCentre)
		{
			Vector2f radial = pos - swirlCentre;
			radial.Normalize();
			return radial;
		}

		/// <summary>
		/// The Z axis crossed with (dx, dy, 0) gives (-dy, dx): the offset turned a quarter turn,
		/// with the same length.
		/// </summary>
		private Vector2f GetSwirlVec(Vector2f pos, Vector2f swirlCentre)
		{
			Vector3f up = Vector3f.UnitZ;
			Vector3f swirl = up.CrossProduct((pos - swirlCentre).XYZ);
			return swirl.XY;
		}

		/// <summary>
		/// The source cells are 51 px wide and 102 tall, with the letter index picking the column.
		/// Fade fields at -1 mean not fading. Draw uses the rectangle from the last Update, so
		/// Update must run first.
		/// </summary>
		class Letter
		{
			private const int srcSize = 51;
			public int CurrentPadSound;

			public static float destSize;

			private Rectangle mSrcRect;
			private Rectangle dstRect;

			private Vector2f mPos;


			private Vector2f mScale;
			private float mFadeDuration;
			private float mFadeTimer;
			private int mLetter;
			private int mFrame;

			private bool mMouseOver;
			private float mMouseOverScale;

			public Vector2f Pos
			{
				get { return mPos; }
				set { mPos = value; }
			}
			public Vector2f Scale
			{
				get { return mScale; }
				set { mScale = value; }
			}

			public Letter(int l, int f)
			{
				mFadeDuration = mFadeTimer = -1;

				mLetter = l;
				mFrame = f;

				mSrcRect = new Rectangle(l * srcSize, 0, srcSize, 102);
				mScale = new Vector2f(1, 1);
				mPos = new Vector2f(0, 0);
			}

			internal void Init(float x, float y)
			{
				mPos.X = x;
				mPos.Y = y;
			}

			/// <summary>
			/// The drawn rectangle is twice the height and centred on mPos, so its bottom is mPos.Y
			/// plus one height. A height of 72 gives 72; the integer halving drops one pixel from
			/// an odd height.
			/// </summary>
			public int BottomEdge()
			{
				return (int)(mPos.Y + (CalcHeight() / 2 * 2 * mScale.Y));
			}

			internal void Draw(GLSprite titleSprite, float globalBrightness)
			{
				var col = ColorF.White;
				col.A = globalBrightness * GetBrightness();
				titleSprite.Draw(mSrcRect, dstRect, col.GetColor(), false, false);
			}

			/// <summary>
			/// Falls from 1 to 0 over the fade and holds at 0 once the timer reaches 0.
			/// </summary>
			public float GetBrightness()
			{
				if (mFadeDuration > 0)
				{
					return mFadeTimer / mFadeDuration;
				}
				return 1;
			}

			public void StartFading(float time)
			{
				mFadeTimer = mFadeDuration = time;
			}

			/// <summary>
			/// Sets the shared destSize to a tenth of the screen height. The rectangle is that size
			/// wide and twice as tall, grown by up to 10% on hover. Reports entry only on the frame
			/// the pointer first lands inside. The fade timer is clamped at 0.
			/// </summary>
			public bool Update(float deltaTime, Vector2f mousePos, out bool mouseJustEntered)
			{
				deltaTime = System.Math.Min(0.1f, deltaTime);

				destSize = CalcHeight();

				float width = destSize * mScale.X * (1 + mMouseOverScale * 0.1f);
				float height = destSize * 2 * mScale.Y * (1 + mMouseOverScale * 0.1f);


				dstRect = new Rectangle((int)(mPos.X - width * 0.5f), (int)(mPos.Y - (height * 0.5f)), (int)width, (int)height);

				bool mouseOldVal = mMouseOver;

				mMouseOver = dstRect.Contains((int)mousePos.X, (int)mousePos.Y);

				mouseJustEntered = !mouseOldVal && mMouseOver;

				if (mMouseOver)
				{
					Utils.StepTowards(ref mMouseOverScale, 1, deltaTime, 4);
				}
				else
				{
					Utils.DecayToZero(ref mMouseOverScale, deltaTime, 2);
				}

				if (mFadeDuration > 0)
				{
					mFadeTimer -= deltaTime;
					if (mFadeTimer < 0)
					{
						mFadeTimer = 0;
					}
				}

				return mMouseOver;
			}

			private static int CalcHeight()
			{
				return Screen.Height / 10;
			}

			internal void SetFrame(int f)
			{
				mFrame = f;
				mSrcRect.Y = mFrame * srcSize;
			}

			/// <summary>
			/// Stays true after a fade has finished, so a letter is faded only once per visit.
			/// </summary>
			internal bool IsFading()
			{
				return mFadeDuration >= 0;
			}
		}

		/// <summary>
		/// A sky-anchored star. Its screen position starts off screen until the first Update, and
		/// DisplaySize returns the brightness used as its size.
		/// </summary>
		private class Star
		{
			private Vector2f mSkyPos;
			private Vector2i mScreenPos;

			private float mBaseBrightness;
			private float mDisplayBrightness;

			private float mMouseOver;

			public Vector2i ScreenPos
			{
				get { return mScreenPos; }
				set { mScreenPos = value;  }
			}

			public float DisplaySize
			{
				get { return mDisplayBrightness; }
			}

			public Star(float x, float y, float baseBrightness)
			{
				mSkyPos = new Vector2f(x, y);

				mBaseBrightness = baseBrightness;

				mScreenPos = new Vector2i(-1000, -1000);

				mDisplayBrightness = 0;

				mMouseOver = 0;
			}

			/// <summary>
			/// A twinkle needs twinkles to be allowed, a star scale above 0.5, the star on screen
			/// above the horizon and the pointer above the horizon. A touch within the size plus 5
			/// px sets the glow to 3 and reports a twinkle only if the glow was below 1, so a star
			/// under a still pointer twinkles once. Size 4 gives a radius of 9, compared squared
			/// against 81.
			/// </summary>
			internal bool Update(float time, Vector2i mousePos, float starScale, float ySkyOffset, int horizonY, bool allowTwinkles, bool randomTwinkle)
			{
				mDisplayBrightness = mBaseBrightness * starScale;
				mScreenPos = GameState_Title.SkyToScreen(ySkyOffset, horizonY, mSkyPos);

				if(allowTwinkles && starScale > 0.5f && mScreenPos.Y >= 0 && mScreenPos.Y < horizonY)
				{
					if (mousePos.Y < horizonY)
					{
						if (randomTwinkle)
						{
							mMouseOver = 2;
							return true;
						}

						float displaySize = DisplaySize;
						float dist = (mousePos - mScreenPos).LengthSquared;
						float rad = displaySize + 5;
						if (dist <= rad * rad)
						{
							bool justTouched = mMouseOver < 1;
							mMouseOver = 3;
							return justTouched;
						}
					}
				}

				// Without a touch the glow decays, and GetCurrentDisplaySize grows by it, up to
				// four times the size just after a touch.
				Utils.DecayToZero(ref mMouseOver, time, 0.25f);
				return false;
			}

			internal float GetCurrentDisplaySize()
			{
				return mDisplayBrightness * (1 + mMouseOver);
			}
		}

		#endregion

		/// <summary>
		/// Layer order: the scene and sub-state extras, the UI, the pointer, then a black overlay
		/// whose alpha is 255 times one minus brightness, so 0.3 gives 178. The status text is
		/// drawn after the overlay and stays readable on black.
		/// </summary>
		public override void Render()
		{
			if (postResizePendingHack > 0)
			{
				Gl.glClearColor(0, 0, 0, 1); //keep it black
				return;
			}

			switch (mSubState)
			{
				case SubState.Title:
					DrawScene();
					PrintTitleString();
					StartNextDrawLayer();

					DrawPostcards();
					break;
				case SubState.Credits:
					DrawScene();
					DrawCredits();
					break;
				case SubState.Options:
					DrawScene();
					break;
				case SubState.Help:
					DrawScene();
					DrawHelp();
					break;
				case SubState.PhosphenePlay:
				case SubState.PhospheneFade:
					
					DrawScene();
					DrawPostcards();
					DrawTitleLetters();
					break;
				case SubState.WaitingBlack:
					break;
				default:
					throw new Exception();
			}

			if(IsUiActive())
			{
				StartNextDrawLayer();
				mUI.Draw();
			}

			if(mPointerScale > 0)
			{
				StartNextDrawLayer();
				DrawPointer();
			}

			StartNextDrawLayer();
			GLSprite blankSprite = (Owner as ProteusGame).BlankSprite;
			blankSprite.Draw(blankSprite.Surface.Rectangle, Screen.Rectangle, Color.FromArgb((int)(255 * (1 - mScreenBrightness)), 0, 0, 0), false, false);

			Batcher.Instance.Flush();

			StartNextDrawLayer();
			RenderLoadingStatusText(16);
		}

		private bool IsUiActive()
		{
			switch (mSubState)
			{
				case SubState.Title:
				case SubState.Options:
				case SubState.Help:
				case SubState.Credits:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Flushes the queued sprites so everything batched so far is drawn before the next layer
		/// starts, then calls glClear.
		/// </summary>
		private static void StartNextDrawLayer()
		{
			Batcher.Instance.Flush();
			Gl.glClear(256);
		}

		private void DrawCredits()
		{
			mCredits.Render();
		}

        private void DrawHelp()
        {
            mHelp.Render();
        }

		/// <summary>
		/// The rack's offset follows the page: at a height of 720, Up gives 400 + 296 + 90 = 786,
		/// below the screen, and Down gives 90.
		/// </summary>
		private void DrawPostcards()
		{
			if (mPostcardRack != null)
			{
				mPostcardRack.Draw(mHorizonY - HorizonYDown + Screen.Height / 8, mPickedPostcard, mZoomProgress, ((ProteusGame)Owner).BlankSprite);
			}
		}

		/// <summary>
		/// With no rack there is no postcard, and the index is (-1,-1).
		/// </summary>
		private Postcard UpdatePostcards(float timeDelta, out Vector2i clickedIndex)
		{
			if (mPostcardRack != null)
			{
				Postcard pressedPostcard = mPostcardRack.Update(timeDelta, out clickedIndex);

				return pressedPostcard;
			}

			clickedIndex = new Vector2i(-1, -1);

			return null;
		}



		/// <summary>
		/// The palette choice mirrors the ambient volumes: midnight or noon blended toward dawn or
		/// dusk by that volume, otherwise pure dusk or dawn. The cache is cleared before reading,
		/// and the island colour is also darkened by mTerrainDarkenFactor, which falls from 0.5 to
		/// 0 over the zoom.
		/// </summary>
		private void UpdateColors()
		{
			if (mNightVol > 0)
			{
				if (mDawnVol > 0)
				{
					mClutManager.SetLerpedClut("midnight", "dawn", mDawnVol);
				}
				else if (mDuskVol > 0)
				{
					mClutManager.SetLerpedClut("midnight", "dusk", mDuskVol);
				}
				else
				{
					mClutManager.SetClut("midnight");
				}
			}
			else if (mDayVol > 0)
			{
				if (mDawnVol > 0)
				{
					mClutManager.SetLerpedClut("noon", "dawn", mDawnVol);
				}
				else if (mDuskVol > 0)
				{
					mClutManager.SetLerpedClut("noon", "dusk", mDuskVol);
				}
				else
				{
					mClutManager.SetClut("noon");
				}
			}
			else if (mDuskVol > 0)
			{
				mClutManager.SetClut("dusk");
			}
			else
			{
				mClutManager.SetClut("dawn");
			}

			mClutManager.InvalidateColourCache();
			ColorF sunCol = mClutManager.GetColor("cel_sun");
			sunCol.MultiplyExceptAlpha(mTempDummyErstwhileScreenBrightness);
			mSunCol = sunCol.GetColor();
			ColorF moonCol = mClutManager.GetColor("cel_moon");
			moonCol.MultiplyExceptAlpha(mTempDummyErstwhileScreenBrightness);
			mMoonCol = moonCol.GetColor();
			ColorF starCol = mClutManager.GetColor("cel_star1");
			starCol.MultiplyExceptAlpha(mTempDummyErstwhileScreenBrightness);
			mStarCol = starCol.GetColor();
			mSkyColF = mClutManager.GetColor("atmos_sky");
			mSkyColF.MultiplyExceptAlpha(mTempDummyErstwhileScreenBrightness);
			ColorF islandCol = mClutManager.GetColor("built_Tower");
			islandCol.MultiplyExceptAlpha(mTerrainDarkenFactor);
			islandCol.MultiplyExceptAlpha(mTempDummyErstwhileScreenBrightness);
			mIslandCol = islandCol.GetColor();
		}

		private bool UserChoseNewIsland()
		{
			// Space, the A button, or a left-button release while over the island.
			return Game.Keys.KeyJustPressed(Key.Space) || (Game.Mouse.LButtonJustReleased && MouseOverIsland() || Game.ButtonAJustPressed);
		}

		/// <summary>
		/// Meta with Q counts on every frame both are held. Escape counts on its press unless
		/// gallery mode is on.
		/// </summary>
		private bool UserPressedQuitKey()
		{
			bool quitKeys = Game.Keys.KeyHeld(Key.LeftMeta) || Game.Keys.KeyHeld(Key.RightMeta);
			quitKeys = quitKeys && Game.Keys.KeyHeld(Key.Q);

			if (!GalleryMode && Game.Keys.KeyJustPressed(Key.Escape))
			{
				return true;
			}

			return quitKeys; 
		}

		/// <summary>
		/// Each entry builds a new UI bound to this state, starting on the title page.
		/// </summary>
		private void InitUi()
		{
			mUI = new ProteusUi(this);
			mUI.SetPage(SubState.Title);
		}

		/// <summary>
		/// Every letter shares the same Y after SetTitlePosition, so the first letter's bottom
		/// stands for the whole title.
		/// </summary>
		internal int GetLowerTitleEdge()
		{
			var yPos = mTitleLetters[0].BottomEdge();

			return yPos;
		}

		internal bool FoundAnyPostcards()
		{
			return mPostcardRack != null && mPostcardRack.FoundAnyPostcards();
		}
	}
}
