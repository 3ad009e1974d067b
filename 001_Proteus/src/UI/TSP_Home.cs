/*
 * Builds the title screen's home page: rotating byline texts that fade in and out, a centred row
 * of four menu buttons, a button that opens the postcard folder, and page up and down arrows
 * outside gallery mode. InitButtons leaves every button hidden, and SetPageState chooses which
 * group shows. UpdateButtonStates cross-fades the bylines on their timers and repositions bylines
 * and menu buttons to follow the title's lower edge. A "postcards" command opens the postcards
 * folder under the game data location.
 */
using System.Collections.Generic;
using Jalromex.UI;

namespace Proteus.UI
{
    public class TSP_Home : TitleScreenPage
    {
        int homeButtonWidth = 120;
        /// <summary>
        /// Time each byline stays shown, indexed in parallel with mBylineButtons.
        /// </summary>
        List<float> mBylineButtonTimers = new List<float>();
        List<Button> mBylineButtons = new List<Button>();
        List<Button> mHomeButtons = new List<Button>();
        /// <summary>
        /// Refreshed on each UpdateButtonStates call; SetPageState uses it to keep the down arrow
        /// hidden until some postcard has been found.
        /// </summary>
        bool mPostcardsAvailable;
        Jalromex.UI.Button mPageUpButton;
        Jalromex.UI.Button mPageDownButton;

        int mBylineButtonIdx;
        float mBylineTimer;
        Jalromex.UI.Button mPostcardFolderButton;

        public TSP_Home(Game.GameState_Title state, Jalromex.UI.UI ui)
            : base(state, ui)
        {
        }

        public override void OnResize()
        {
        }

        public override void InitButtons()
        {
            mBylineButtonIdx = 0;
            mBylineTimer = 0;
            // Bylines show in the order they are added: the credit line for 8, then one hint for
            // 4, then back to the credit line.
            AddBylineButton("by Alex Smith and Sam Jones", 8f);
            if (mState.PostCompletionMode)
            {
                AddBylineButton("Check the Options menu for new settings to play with", 4f);
            }
            else
            {
                AddBylineButton("Click on the island to begin", 4f);
            }

            AddHomeButton("Options", "options");
            AddHomeButton("Credits", "credits");
            AddHomeButton("Help", "help");
            AddHomeButton("Exit", "quit");
            mPostcardFolderButton = AddButtonText("Go to postcard folder...", "", "postcards", new System.Drawing.Rectangle(8 * 2, -8, 300, 32), AnchorH.Left, AnchorV.Bottom);
            mPostcardFolderButton.HorizTextJust = Jalromex.Drawing.BitmapFont.HorizontalJustification.Left;
            mPostcardFolderButton.VertTextJust = Jalromex.Drawing.BitmapFont.VerticalJustification.Bottom;

            if (!Game.GameState_Title.GalleryMode)
            {
                mPageUpButton = AddButton("button_up", "", "pageUp", new System.Drawing.Rectangle(base.Width / 2 - 16, 8, 32, 32), AnchorH.Centre, AnchorV.Top);
                mPageDownButton = AddButton("button_down", "", "pageDown", new System.Drawing.Rectangle(base.Width / 2 - 16, base.Height - 8 - 32, 32, 32), AnchorH.Centre, AnchorV.Bottom);
            }
            // Hides all buttons until SetPageState is called again.
            SetPageState(false, false);
            OnResize();
        }

        void AddBylineButton(string p, float time)
        {
            int width = 600;
            // All bylines share one spot below the title and overlap; only their alpha tells them
            // apart.
            Button b = AddButtonText(p, "", "", new System.Drawing.Rectangle(base.Width / 2 - width / 2, mState.GetLowerTitleEdge(), width, 32), AnchorH.Centre, AnchorV.None);
            b.Inert = true;
            mBylineButtons.Add(b);
            // Starts fully transparent; UpdateButtonStates fades it in when its turn comes.
            b.NeutralColor = new Jalromex.Core.ColorF(mButtonColor.R, mButtonColor.G, mButtonColor.B, 0f);
            mBylineButtonTimers.Add(time);
        }

        public void UpdateButtonStates(float timeDelta)
        {
            mPostcardsAvailable = mState.FoundAnyPostcards();
            mBylineTimer += timeDelta;
            for (int i = 0; i < mBylineButtons.Count; ++i)
            {
                Button b = mBylineButtons[i];
                float val = b.NeutralColor.A;
                // StepTowards moves the alpha toward 1 for the active byline and toward 0 for the
                // others, so one fades out while the next fades in.
                Jalromex.Core.Utils.StepTowards(ref val, (mBylineButtonIdx == i) ? 1 : 0, 1f, timeDelta);
                b.NeutralColor = new Jalromex.Core.ColorF(mButtonColor.R, mButtonColor.G, mButtonColor.B, val);
            }
            // On timeout the timer restarts at 0 rather than carrying the excess, and the index
            // wraps to the first byline after the last.
            if (mBylineTimer > mBylineButtonTimers[mBylineButtonIdx])
            {
                mBylineTimer = 0;
                mBylineButtonIdx = (mBylineButtonIdx + 1) % mBylineButtons.Count;
            }

            // Bylines and menu buttons are repositioned on every call so they follow whatever
            // GetLowerTitleEdge returns.
            for (int i = 0; i < mBylineButtons.Count; ++i)
            {
                mBylineButtons[i].Y = mState.GetLowerTitleEdge();
            }

            int ySpacing = GetHomeButtonY();
            for (int i = 0; i < mHomeButtons.Count; ++i)
            {
                Button b = mHomeButtons[i];
                b.X = GetHomeButtonX(i);
                b.Y = ySpacing;
            }
        }


        void AddHomeButton(string displayText, string cmd)
        {
            Button b = AddButtonText(displayText, "", cmd, new System.Drawing.Rectangle(GetHomeButtonX(mHomeButtons.Count), GetHomeButtonY(), homeButtonWidth, 32), AnchorH.None, AnchorV.None);
            b.HorizTextJust = Jalromex.Drawing.BitmapFont.HorizontalJustification.Middle;
            b.VertTextJust = Jalromex.Drawing.BitmapFont.VerticalJustification.Middle;
            mHomeButtons.Add(b);
        }

        int GetHomeButtonY()
        {
            // 48 pixels below the title's lower edge.
            return mState.GetLowerTitleEdge() + 48;
        }

        int GetHomeButtonX(int index)
        {
            // Offsets of -1.5, -0.5, 0.5 and 1.5 for indexes 0 to 3 centre four touching buttons.
            // On an 800-wide page, index 0 gets x = 400 - 60 - 180 = 160 and index 3 gets 520, so
            // the row spans 160 to 640.
            float offset = index - 1.5f;
            return base.Width / 2 - homeButtonWidth / 2 + (int)(offset * homeButtonWidth);
        }

        public void SetPageState(bool showUp, bool showDown)
        {
            // showUp reveals the up arrow and the postcard folder button; showDown reveals the
            // down arrow, the menu buttons and the bylines. The null checks cover gallery mode,
            // where the arrows are never made.
            if (mPageUpButton != null)
                mPageUpButton.Hidden = !showUp;
            if (mPageDownButton != null)
                mPageDownButton.Hidden = !showDown || !mPostcardsAvailable;
            mPostcardFolderButton.Hidden = !showUp;
            foreach (Button b in mHomeButtons)
            {
                b.Hidden = !showDown;
            }
            foreach (Button b in mBylineButtons)
            {
                b.Hidden = !showDown;
            }
        }

        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            if (message is InterfaceCommandEventArgs)
            {
                if ((message as InterfaceCommandEventArgs).mCmd == "postcards")
                {
                    // Every interface command, postcards included, still goes on to the base
                    // handler below.
                    string folder = Game.ProteusGame.ProteusInstance.GameDataLocation + "/Postcards";
                    // Mono's shell execute hands no folder to the desktop's opener: name it (xdg-open, from xdg-utils)
                    if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                        System.Diagnostics.Process.Start("xdg-open", folder);
                    else
                        System.Diagnostics.Process.Start(folder);
                }
            }
            return base.ReceiveMessage(SourceWidget, message);
        }
    }
}
