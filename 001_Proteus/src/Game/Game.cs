/*
 * Defines the screen states that the game's state machine switches between; each state renders and
 * updates once per frame and returns the id of the state to run next. The battle tester builds a
 * 12×12 odds grid on entry, computes one cell per frame, and copies the grid to the clipboard on
 * key presses. The real-time state takes the world from its owning game on entry, advances it
 * every frame, draws the world and then HUD overlays on top, and disposes of the world on exit. A
 * helper in it trains a character Markov chain on text files and copies capitalised generated
 * words to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MonoSource;
using SdlDotNet.Core;
using SdlDotNet.Graphics;
using Tao.OpenGl;
using Jalromex;
using Jalromex.AI;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.UI;
using Proteus.World;
using Proteus.UI;
using System.Drawing;
using SdlDotNet.Input;
using WinFormsClipboard = System.Windows.Forms.Clipboard;


namespace Proteus.Game
{
    /// <summary>
    /// Superclass for the game states. 
    /// </summary>
    public abstract class GameState : FiniteState<ProteusGameStateId>
    {
        private Jalromex.Core.Game mOwner;

        public GameState(Jalromex.Core.Game game, ProteusGameStateId name)
            : base(name)
        {
            // Kept so that subclasses can reach the shared game objects (world, sprites) through
            // Owner.
            mOwner = game;
        }

        internal virtual void OnResize()
        {}

        protected Jalromex.Core.Game Owner
        {
            get { return mOwner; }
        }

        public abstract void Render();
    }

    public class GameState_BattleTester : GameState
    {
        BattleTestGrid mBteGrid;

        public GameState_BattleTester(Jalromex.Core.Game game, ProteusGameStateId name)
            : base(game, name)
        {}

        public override void onEnter()
        {
            InitGrid();
            base.onEnter();
        }

        private void InitGrid()
        {
            // This is rebuilt on every entry, so leaving and coming back starts the whole grid
            // again.
            mBteGrid = new BattleTestGrid(12, "MostHeadsTossed");
        }

        public override void onExit()
        {
            // nothing
        }

        public override void Render()
        {
            int left = 10;
            int top = 10;
            int x_spacing = 60;
            int y_spacing = 20;
            mBteGrid.Draw(left, top, x_spacing, y_spacing);
        }

        public override ProteusGameStateId Update(float TimeInterval)
        {
            // One uncalculated cell is done per frame, each with 10000 trials, so the 144 cells
            // fill in over about 144 frames while the screen keeps drawing.
            mBteGrid.Update(true, mRandom, 10000);
            if (Jalromex.Core.Game.Keys.KeyJustPressed(SdlDotNet.Input.Key.T))
            {
                // T copies the calculated odds and R copies the experimental odds. Escape leaves
                // for the title screen.
                string csvLine = mBteGrid.GetValsAsCSV(true);
                WinFormsClipboard.SetDataObject(csvLine, true);
            }
            else if (Jalromex.Core.Game.Keys.KeyJustPressed(SdlDotNet.Input.Key.R))
            {
                string csvLine = mBteGrid.GetValsAsCSV(false);
                WinFormsClipboard.SetDataObject(csvLine, true);
            }
            else if(Jalromex.Core.Game.Keys.KeyJustPressed(SdlDotNet.Input.Key.Escape))
            {
                return ProteusGameStateId.Title;
            }
            // Returning this state's own id keeps the machine in this state.
            return Name;
        }

        public WwRandom RNG { get { return mRandom; } }

        WwRandom mRandom = new WwRandom();
    }


    internal class GameState_RtGame : GameState
    {
        public GameState_RtGame(Jalromex.Core.Game game, ProteusGameStateId name)
            : base(game, name)
        {}

        public GLSprite BlankSprite
        {
            get { return (Owner as ProteusGame).BlankSprite; }
        }

        public override void onEnter()
        {
            base.onEnter();

            // The world belongs to the owning game. This state only holds it between onEnter and
            // onExit.
            mRtWorld = (Owner as ProteusGame).World;

            ProteusGame.ProteusInstance.Settings.SaveOnAnyChange = true;

            // Advances the world by a tiny step at once, so it has been updated before it is first
            // drawn.
            Update(0.001f);
        }

        private static void MarkovNameTest()
        {
            int gramLength = 2;
            // Each prediction uses the preceding 2 characters.
            MarkovChain<char> markovGenerator = new MarkovChain<char>(gramLength);
            TrainMarkov(markovGenerator, "jabberwocky.txt", false);
            TrainMarkov(markovGenerator, "warhammer.txt", true);
            TrainMarkov(markovGenerator, "countries.txt", true);
            TrainMarkov(markovGenerator, "tuvan.txt", false);
            TrainMarkov(markovGenerator, "legendbeast-min.txt", true);

            char[] separators = new char[] { ' ' };
            List<string> generatedWordsFilter = new List<string>();
            for (int j = 0; j < 500; j++)
            {
                // Makes 500 runs of 79 characters and keeps only the space-separated pieces that
                // are 4 to 12 characters long and start with an ASCII capital.
                string generatedText = WriteMarkov(markovGenerator, 79);
                string[] words = generatedText.Split(separators);
                foreach (string word in words)
                {
                    if (word.Length > 3 && word.Length < 13 && word[0] >= 'A' && word[0] <= 'Z')
                    {
                        generatedWordsFilter.Add(word);
                    }
                }
            }
            string wordList = "";
            foreach (string fs in generatedWordsFilter)
            {
                Console.WriteLine(fs);
                wordList += fs + "\r\n";
            }
            WinFormsClipboard.SetDataObject(wordList, true);
        }

        private static string WriteMarkov(MarkovChain<char> markovGenerator, int len)
        {
            char[] generatedChars = markovGenerator.Generate(len).ToArray();

            string text = "";
            foreach (char c in generatedChars)
            {
                text += c;
            }
            return text;
        }

        private static void TrainMarkov(MarkovChain<char> markovGenerator, string filename, bool capitalisedOnly)
        {
            string fileText = File.ReadAllText(filename);

            // Splitting on whitespace and punctuation, then joining the non-empty words with
            // single spaces, teaches the chain that a space ends a word. Runs of separators give
            // empty strings, which are skipped.
            char[] separators = new char[] { ' ', '\n', '\r', '\t', '*', '[', ']', '(', ')', '.', ',', '\'', ';', ':', '!', '?' };

            string[] words = fileText.Split(separators);

            List<char> allChars = new List<char>();
            foreach (string word in words)
            {
                if (word.Length > 0)
                {
                    foreach (char c in word.ToCharArray())
                    {
                        allChars.Add(c);
                    }
                    allChars.Add(' ');
                }
            }

            markovGenerator.Train(allChars.ToArray());
        }

        public override void onExit()
        {
            // After this, mRtWorld is null. OnResize checks for that.
            mRtWorld.Dispose();
            mRtWorld = null;
            ProteusGame.ProteusInstance.Settings.Save(false);
            // Clears, swaps and clears again, so both the shown buffer and the next one to be
            // drawn are black when the next state starts.
            Tao.OpenGl.Gl.glClearColor(0, 0, 0, 1);
            Tao.OpenGl.Gl.glClear(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);
            SdlDotNet.Graphics.Video.GLSwapBuffers();
            Tao.OpenGl.Gl.glClearColor(0, 0, 0, 1);
            Tao.OpenGl.Gl.glClear(Tao.OpenGl.Gl.GL_COLOR_BUFFER_BIT);
        }

        public override void Render()
        {
            // Draw the world first - it's the ground
            mRtWorld.Render();

            // Clear depth buffer for HUD stuff
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);

            // draw stuff on top
            DrawCrosshair();
            DrawBlackout();

            // Clear depth buffer for grafitti stuff #dev
            Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);

            var paintedImage = mRtWorld.Player.AbstractStripePainting;
            if (paintedImage != null)
            {
                paintedImage.Draw();
            }
        }

        void DrawCrosshair()
        {
            // 0 draws nothing, 1 draws a translucent crosshair with alpha 120, and 2 or any other
            // value draws an opaque one.
            int crosshair = (int)ProteusGame.ProteusInstance.Settings.GetNumber(SettingKey.Crosshair);
            if (crosshair != 0)
            {
                Color color;
                switch (crosshair)
                {
                    case 1: 
                        color = Color.FromArgb(120, 255, 255, 255);
                        break;

                    case 2:
                    default:
                        color = Color.FromArgb(255, 255, 255, 255);
                        break;
                }

                int size = 8;
                // An 8-pixel square centred on the screen. On an 800-pixel-wide screen it starts
                // at x = (800 − 8) / 2 = 396.
                Rectangle rct = new Rectangle((SdlDotNet.Graphics.Video.Screen.Width - size) / 2, (SdlDotNet.Graphics.Video.Screen.Height - size) / 2, size, size);
                BlankSprite.Draw(BlankSprite.Surface.Rectangle, rct, color, false, false, 0);

                Gl.glClear(Gl.GL_DEPTH_BUFFER_BIT);
            }
        }

        void DrawPlayerItem()
        {
            // CarriedPackage indexes Towns, and -1 means nothing is carried.
            if (mRtWorld.Player.CarriedPackage > -1)
            {
                float height = SdlDotNet.Graphics.Video.Screen.Height;
                // CarriedItemScreenPos moves the top edge between the screen bottom and two thirds
                // of the way down, so the item rises into the bottom third.
                int yStart = (int)Utils.Lerp(height, height * 0.66f, mRtWorld.Player.CarriedItemScreenPos);
                int widthItem = SdlDotNet.Graphics.Video.Screen.Width / 3;

                Rectangle rct = new Rectangle(16, yStart, widthItem, SdlDotNet.Graphics.Video.Screen.Height - yStart);

                // The town's tint is multiplied by the world's current general tint.
                ColorF packageTint = mRtWorld.Towns[mRtWorld.Player.CarriedPackage].GetTint() * mRtWorld.CurrentGeneralTintColor;

                BlankSprite.Draw(BlankSprite.Surface.Rectangle, rct, packageTint.GetColor(), false, false, 0);
            }
        }

        void DrawBlackout()
        {
            // ordinary blackout or whiteout:
            float blackout = mRtWorld.Player.BlackoutLevel;
            // Alpha runs from fully clear at 0 to opaque black at 1. The whiteout below does the
            // same in white.
            blackout = Jalromex.Core.Utils.Clamp<float>(blackout, 0, 1);
            blackout = System.Math.Min(blackout, 1);
            Color color = Color.FromArgb((int)(255 * blackout), 0, 0, 0);
            BlankSprite.Draw(BlankSprite.Surface.Rectangle, SdlDotNet.Graphics.Video.Screen.Rectangle, color, false, false, 0);
            float whiteout = mRtWorld.Player.WhiteoutLevel;
            whiteout = Jalromex.Core.Utils.Clamp<float>(whiteout, 0, 1);
            whiteout = System.Math.Min(whiteout, 1);
            Color white = Color.FromArgb((int)(255 * whiteout), 255, 255, 255);
            BlankSprite.Draw(BlankSprite.Surface.Rectangle, SdlDotNet.Graphics.Video.Screen.Rectangle, white, false, false, 0);

            // eyes close:
            float quick_eff = mRtWorld.DivineAdministrator.GetEffect(DivEff.EyesCloseQuick);
            float slow_eff = mRtWorld.DivineAdministrator.GetEffect(DivEff.EyesCloseSlow);
            float ec_eff = System.Math.Max(quick_eff, slow_eff);
            // Squaring eases the effect in, so 0.5 gives 0.25.
            ec_eff = ec_eff * ec_eff;

            float level = System.Math.Max(mRtWorld.Player.EyesClosedBlackoutLevel, ec_eff);

            // At level 1 the top and bottom lids each reach half the screen, so they meet.
            float max_eyelid_height = (SdlDotNet.Graphics.Video.Screen.Height / 2) * level;
            int num_chasms = 17;
            // The extra pixel makes 17 strips cover the whole width despite integer division: 800
            // / 17 = 47, plus 1 is 48, and 17 × 48 = 816.
            Rectangle rct = new Rectangle(0, 0, (SdlDotNet.Graphics.Video.Screen.Width / num_chasms) + 1, 0);

            for (int c = 0; c < num_chasms; c++)
            {
                rct.Location = new Point(c * rct.Width, 0);
                // Maps the strip's centre to roughly -1..1 across the screen. 1 − cos of that is 0
                // in the middle and about 0.46 at the edges.
                float stripCentreX = 2f * ((rct.Left + rct.Width / 2) - SdlDotNet.Graphics.Video.Screen.Width / 2) / SdlDotNet.Graphics.Video.Screen.Width;
                float chasm_scale = (1.0f - (float)System.Math.Cos(stripCentreX));
                // While level is below 1, edge strips hang lower than central ones, giving a
                // curved lid. The final term jitters each strip by up to 16 pixels times the
                // player's eyes-closed level.
                rct.Height = (int)(chasm_scale * (1f - level) * max_eyelid_height + max_eyelid_height
                    + 16 * mRtWorld.RNG.RandomInRange(-mRtWorld.Player.EyesClosedBlackoutLevel, mRtWorld.Player.EyesClosedBlackoutLevel));
                
                BlankSprite.Draw(BlankSprite.Surface.Rectangle, rct, Color.FromArgb(255, 0, 0, 0), false, false, 0);
                // The same strip is mirrored from the bottom edge to form the lower lid.
                rct.Location = new Point(rct.Left, SdlDotNet.Graphics.Video.Screen.Height - rct.Height);
                BlankSprite.Draw(BlankSprite.Surface.Rectangle, rct, Color.FromArgb(255, 0, 0, 0), false, false, 0);
            }
        }

        public override ProteusGameStateId Update(float time)
        {
            // A frame longer than a second, such as after a stall, is treated as 0.02 s so the
            // world does not jump.
            if (time > 1.0f)
                time = 0.02f;
            
            mRtWorld.Update(time);

            if (Jalromex.Core.Game.Keys.KeyJustPressed(SdlDotNet.Input.Key.C))
            {
                mRtWorld.WorldInitData.CopySeed();
            }

            if (mRtWorld.Player.QuitRequest)
            {
                return ProteusGameStateId.Title;
            }

            return Name;
        }

        private Proteus.World.GameWorld mRtWorld;

        internal override void OnResize()
        {
            // The world only exists between onEnter and onExit, and a resize can arrive outside
            // that.
            if (mRtWorld != null)
            {
                mRtWorld.OnResize();
            }
        }
    }
}
