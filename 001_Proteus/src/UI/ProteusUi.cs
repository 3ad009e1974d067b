/*
 * Owns the title screen's UI instance and shows one page at a time, built for the title state's
 * current sub-state. SetPage swaps pages, Update feeds keyboard and mouse input to the UI, and
 * Draw renders the UI and then overlays the hovered widget's tooltip beside the cursor. OnResize
 * keeps the UI's bounds matched to the screen.
 */
using SdlDotNet.Graphics;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.UI;
using Color = System.Drawing.Color;

namespace Proteus.UI
{
    public class ProteusUi
    {
        Game.GameState_Title mState;
        Jalromex.UI.UI mUI;
        TitleScreenPage mCurrentPage = null;

        public ProteusUi(Game.GameState_Title state)
        {
            mState = state;
            mUI = new Jalromex.UI.UI(Video.Screen.Rectangle, Game.ProteusGame.ProteusInstance.FontFancy);
            mUI.FadeSpeed = 0.3f;
            mUI.PressedOffsetY = 0;
        }

        public TitleScreenPage CurrentPage
        {
            get { return mCurrentPage; }
        }

        public void SetPage(Game.GameState_Title.SubState substate)
        {
            // The old page is taken out of the UI before its replacement is built, so this method
            // leaves at most one page window registered.
            if (mCurrentPage != null)
            {
                mUI.RemoveWindow(mCurrentPage);
                mCurrentPage = null;
            }

            // A sub-state with no case here leaves the screen with no page.
            switch (substate)
            {
                case Game.GameState_Title.SubState.Title:
                    mCurrentPage = new TSP_Home(mState, mUI);
                    break;
                case Game.GameState_Title.SubState.Options:
                    mCurrentPage = new TSP_Options(mState, mUI);
                    break;
                case Game.GameState_Title.SubState.Help:
                    mCurrentPage = new TSP_Help(mState, mUI);
                    break;
                case Game.GameState_Title.SubState.Credits:
                    mCurrentPage = new TSP_Credits(mState, mUI);
                    break;
            }
            // The page's buttons are created before the page joins the UI.
            if (mCurrentPage != null)
            {
                mCurrentPage.InitButtons();
                mUI.AddWindow(mCurrentPage);
            }
        }

        internal void Draw()
        {
            mUI.Draw();
            DrawTooltip();
        }

        void DrawTooltip()
        {
            // The tooltip sits 20 pixels right of and below the cursor, and flips to the left or
            // above when it would pass the UI's right or bottom edge. For a 200-pixel-wide tip
            // with the mouse at x 700 on an 800-wide UI, 700 + 200 + 20 exceeds 800, so x becomes
            // 700 - 200 - 20 = 480.
            if (mUI.Tooltip != null && mUI.Tooltip != "")
            {
                Vector2i mouse = SdlDotNet.Input.Mouse.MousePosition;
                ColorF col = new ColorF(Color.White);
                int width = Game.ProteusGame.ProteusInstance.Font.GetStringWidthNoFormatting(mUI.Tooltip);
                bool outsideRight = (mouse.X + width + 20 > mUI.Rect.Width);
                BitmapFont.HorizontalJustification justH = BitmapFont.HorizontalJustification.Left;
                int x = outsideRight ? (mouse.X - width - 20) : (mouse.X + 20);
                int height = (int)Game.ProteusGame.ProteusInstance.Font.GetLineHeight(CountLines(mUI.Tooltip));
                bool outsideBottom = (mouse.Y + height + 20 > mUI.Rect.Height);
                BitmapFont.VerticalJustification justV = BitmapFont.VerticalJustification.Top;
                int y = outsideBottom ? (mouse.Y - height - 20) : (mouse.Y + 20);
                System.Drawing.RectangleF textRect = new System.Drawing.RectangleF(x, y, width, height);
                // The half-transparent black backing extends 4 pixels past the text on every side.
                System.Drawing.Rectangle backRect = new System.Drawing.Rectangle((int)textRect.X - 4, (int)textRect.Y - 4, (int)textRect.Width + 8, (int)textRect.Height + 8);
                GLSprite blankSprite = Game.ProteusGame.ProteusInstance.BlankSprite;
                blankSprite.Draw(blankSprite.Surface.Rectangle, backRect, Color.FromArgb(128, 0, 0, 0), false, false, 0);
                Game.ProteusGame.ProteusInstance.Font.Draw(mUI.Tooltip, textRect, justH, justV, 0f, col, 1f, true);
                Batcher.Instance.Flush();
            }
        }

        float CountLines(string text)
        {
            // Counts newline-separated pieces, so "a\nb" gives 2 lines and text with no newline
            // gives 1.
            return text.Split(new char[] { '\n' }).Length;
        }

        internal void OnResize()
        {
            mUI.Rect = Video.Screen.Rectangle;
        }

        internal void Update()
        {
            mUI.Update(Jalromex.Core.Game.Keys, Jalromex.Core.Game.Mouse);
        }
    }
}
