/*
 * Builds the title screen's options page. Setting keys are grouped into three tab columns:
 * controls, graphics, and a sound column that gains a secrets section when extras are unlocked.
 * InitButtons turns each key into either a separator label or a SettingPanel. Only one column is
 * visible at a time: RepositionRows lays out every row, then SetPage hides the rows of the other
 * columns. Scrolling shifts all rows by whole rows through mScrollLine, and SetAndUpdateScroll
 * eases between lines; Reset restores panel defaults and SaveMenuToSettings writes every panel
 * back and saves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Proteus.World;
using SdlDotNet.Core;
using SdlDotNet.Input;
using SdlDotNet.Graphics;
using SdlDotNet.Audio;
using Tao.Sdl;
using Tao.OpenGl;
using Jalromex.UI;
using Jalromex;
using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.Core;
using Jalromex.Animationery;
using Jalromex.Audio;
using Jalromex.Input;
using MonoSource;
using Proteus.Game;
using Proteus.UI;

namespace Proteus.UI
{
    public class TSP_Options : TitleScreenPage
    {
        /// <summary>
        /// The margins start at 90 but SetMargins recomputes them to centre the tallest column
        /// vertically; settingBoxHeight is the vertical spacing of rows.
        /// </summary>
        int topMargin = 90;
        int bottomMargin = 90;
        int settingBoxHeight = 80;
        /// <summary>
        /// Keyed by SettingKey.ToString() and holding only real setting panels, not separator
        /// labels, so reset and save skip separators; a repeated key would replace the earlier
        /// panel here.
        /// </summary>
        Dictionary<string, SettingPanel> mSettingPanels;

        /// <summary>
        /// One tab of rows; mX holds the column index given at construction.
        /// </summary>
        class OptionColumn
        {
            public int mX;
            public OptionRow[] mRows;

            public OptionColumn(int x, SettingKey[] keys)
            {
                mX = x;
                mRows = new OptionRow[keys.Length];
                for(int i =0;i<mRows.Length;++i)
                {
                    mRows[i] = new OptionRow(keys[i]);
                }
            }
        }

        #region Scrolling
        /// <summary>
        /// Pairs a setting key with its widget; mWidget stays null until InitButtons runs, so every
        /// layout method needs InitButtons first.
        /// </summary>
        class OptionRow
        {
            public SettingKey mKey;
            public Widget mWidget;

            public OptionRow(SettingKey key)
            {
                mKey = key;
            }
        };

        /// <summary>
        /// The index into this array is the page number used by the page0 to page2 commands and by
        /// mCurrentPage.
        /// </summary>
        OptionColumn[] mPagesOfRows;

        /// <summary>
        /// mScrollInterp runs from 0 to 1 during one row step, mScrollState is 0 when idle and
        /// otherwise the step direction (-1 or +1), and mScrollLine is the committed row offset,
        /// kept between GetMaxScroll() and 0.
        /// </summary>
        float mScrollInterp;
        /// <summary>
        /// At 4.0, a full row step completes once the timeDelta values passed in add up to 0.25.
        /// </summary>
        float scrollSpeed = 4.0f;
        int mScrollLine;
        int mScrollState;
        /// <summary>
        /// Row count of the longest column, set in InitButtons; it drives the margins and the
        /// scroll limit.
        /// </summary>
        int mMaxRows;
        /// <summary>
        /// Static, so the last selected tab is kept when a new options page is constructed.
        /// </summary>
        static int mCurrentPage = 0;

        public TSP_Options(GameState_Title state, Jalromex.UI.UI ui)
            : base(state, ui)
        {
            // The third column is built as a list because the secrets rows are added only when
            // ExtrasUnlocked is set at the time this page is constructed.
            List<SettingKey> page2 = new List<SettingKey> ();
            page2.Add(SettingKey.Separator_Sound);
            page2.Add(SettingKey.Volume);
            if (ProteusGame.ProteusInstance.Settings.GetBool(SettingKey.ExtrasUnlocked))
            {
                page2.Add(SettingKey.Separator_Secrets);
                page2.Add(SettingKey.Wild);
                page2.Add(SettingKey.DayLength);
                page2.Add(SettingKey.HideCircleVortex);
            }

            mPagesOfRows = new OptionColumn[]
            {
                new OptionColumn(0, new SettingKey[] {
                    SettingKey.InvertY,
                    SettingKey.Mouselook,
                    SettingKey.MouseSensitivity,
                    SettingKey.MovementKeys,
                    SettingKey.RotateKeys,
                }),
                new OptionColumn(1, new SettingKey[] {
                    SettingKey.Fullscreen,
                    SettingKey.FullscreenRes,
                    SettingKey.FOV,
                    SettingKey.VeryLongDrawDist,
                    SettingKey.Crosshair,
                }),
                new OptionColumn(2, page2.ToArray()),
            };
        }

        //*************** input output ***************//

        public override bool HandleInput(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            return base.HandleInput(keys, mouse);
        }

        void RepositionRows()
        {
            SetMargins();
            
            // Brings mScrollLine back between GetMaxScroll() and 0, since a resize can change the
            // limit.
            Utils.Clamp(ref mScrollLine, GetMaxScroll(), 0);

            // pos is the eased part of the current step, negated when stepping down, and is added
            // to mScrollLine. Example with pos left out: topMargin 100, mScrollLine -1 and row 2
            // give y = 100 + (-1 + 2) * 80 = 180.
            float pos = Utils.Sigmoid(mScrollInterp);
            if (mScrollState < 0) { pos = -pos; }

            for (int xi = 0; xi < mPagesOfRows.Length; ++xi)
            {
                for (int i = 0; i < mPagesOfRows[xi].mRows.Length; ++i)
                {
                    int newY = (int)(this.topMargin + (pos + mScrollLine + i) * settingBoxHeight);
                    ReposWidget(mPagesOfRows[xi].mRows[i].mWidget, newY);
                }
            }
            // ReposWidget has just shown or hidden the rows of every column by position; SetPage
            // then hides all but the current column, so it must run last.
            SetPage(mCurrentPage);
        }

        /// <summary>
        /// Returns the lowest allowed mScrollLine: the whole rows that fit between the margins
        /// after one row is reserved, minus mMaxRows. Example: Height 600, 5 rows, margins 100 each
        /// gives (400 - 80) / 80 = 4, so the limit is -5 + 4 = -1.
        /// </summary>
        int GetMaxScroll()
        {
            int margins = this.Height - this.topMargin - this.bottomMargin;
            int roomForItems = margins - this.settingBoxHeight;
            int rows = roomForItems / this.settingBoxHeight;
            return -mMaxRows + rows;
        }

        private void ReposWidget(Widget widget, int newY)
        {
            int width = GetSettingPanelWidth();
            int leftMargin = GetLeftMargin();

            widget.LocalPosition = new Vector2i(leftMargin, newY);
            widget.Width = width;

            // A row is shown only when it lies entirely between the top and bottom margins; rows
            // scrolled past either edge are hidden.
            if (newY < topMargin) { widget.Hide(); }
            else if (newY > this.Height - settingBoxHeight - bottomMargin) { widget.Hide(); }
            else { widget.Show(); }

            widget.Update();
        }

        #endregion Scrolling
        
        //*************** Menu Management ***************//

        public override void InitButtons()
        {
            // mMaxRows must be known before SetMargins, which centres the longest column.
            mMaxRows = 0;
            for (int i = 0; i < mPagesOfRows.Length; ++i)
            {
                mMaxRows = Math.Max(mPagesOfRows[i].mRows.Length, mMaxRows);
            }

            SetMargins();
            int width = GetSettingPanelWidth();
            int x = GetLeftMargin();

            mSettingPanels = new Dictionary<string, SettingPanel>();

            for (int xi = 0; xi < mPagesOfRows.Length; ++xi)
            {
                for (int i = 0; i < mPagesOfRows[xi].mRows.Length; ++i)
                {
                    // Rows of every column are created at the same positions; which column shows
                    // is decided later by SetPage.
                    mPagesOfRows[xi].mRows[i].mWidget = AddSettingPanel(xi, i, mPagesOfRows[xi].mRows[i].mKey);
                }
            }

            // The tab and bottom buttons split the panel width into thirds. Example: Width 1024
            // gives panel width 768, x 128 and partWidth (1024 - 256) / 3 = 256.
            int partWidth = (this.Width - x*2) / 3;
            Button but;
			int left = x;
			int mid =  x + partWidth;
			int right =  x + partWidth * 2;
            // The tabs sit just above the first row; their command strings page0 to page2 are
            // parsed in ReceiveMessage.
            int y = this.topMargin - 16;
            but = AddButtonText(Settings.GetSeparatorText(SettingKey.Separator_Controls), "", "page0", 
                new Rectangle(left, y, partWidth, 32), AnchorH.None, AnchorV.Bottom);
            but.VertTextJust = BitmapFont.VerticalJustification.Center; 
            but = AddButtonText(Settings.GetSeparatorText(SettingKey.Separator_Graphics), "", "page1", 
                new Rectangle(mid, y, partWidth, 32), AnchorH.None, AnchorV.Bottom);
            but.VertTextJust = BitmapFont.VerticalJustification.Center; 
            but = AddButtonText("Other", "", "page2", 
                new Rectangle(right, y, partWidth, 32), AnchorH.None, AnchorV.Bottom);
            but.VertTextJust = BitmapFont.VerticalJustification.Center; 



            // Cancel, Reset and Accept sit in the bottom margin area; only reset is acted on in
            // this class, while close and ok are left to the base ReceiveMessage.
            int butY = this.Height - (this.bottomMargin + 32) / 2;
            but = AddButtonText("Cancel", "", "close", new Rectangle(left, butY, partWidth, 32), AnchorH.None, AnchorV.Top);
            but = AddButtonText("Reset", "", "reset", new Rectangle(mid, butY, partWidth, 32), AnchorH.None, AnchorV.Top);
            but = AddButtonText("Accept", "", "ok", new Rectangle(right, butY, partWidth, 32), AnchorH.None, AnchorV.Top);



            RepositionRows();
            SetPage(mCurrentPage);
        }

        void SetMargins()
        {
            // Centres the tallest column: Height 600 and 5 rows of 80 give (600 - 400) / 2 = 100
            // for both margins, and the margins go negative when the rows exceed the height.
            topMargin = bottomMargin = (this.Height - mMaxRows * this.settingBoxHeight) / 2;
        }

        public override void OnResize()
        {
            base.OnResize();
            // Margins, widths and visibility all depend on Width and Height, so every row is laid
            // out again.
            RepositionRows();
        }

        int GetLeftMargin()
        {
            return (this.Width - GetSettingPanelWidth()) / 2;
        }

        int GetSettingPanelWidth()
        {
            // Three quarters of the width, capped at 1000; the division happens first, so a width
            // of 1023 gives 255 * 3 = 765.
            return Math.Min(1000, this.Width / 4 * 3);
        }

        //*************** Scrolling ***************//

        /// <summary>
        /// Pass in -1 to scroll down, +1 to scroll up, 0 to cointinue.
        /// DeltaTime is seconds, linear progress towards next/previous line.
        /// </summary>
        /// <param name="scrollInput"></param>
        /// <param name="timeDelta"></param>
        internal void SetAndUpdateScroll(int scrollInput, float timeDelta)
        {
            // A new step starts only when idle, and only if it keeps mScrollLine between
            // GetMaxScroll() and 0; input during a step is ignored until the step completes.
            if (mScrollState == 0 && scrollInput != 0)
            {
                if (scrollInput < 0)
                {
                    if (mScrollLine > GetMaxScroll()) { mScrollState = scrollInput; mScrollInterp = 0; }
                }
                else
                {
                    if (mScrollLine < 0) { mScrollState = scrollInput; mScrollInterp = 0; }
                }
            }

            if (mScrollState != 0)
            {
                // Example: a timeDelta of 0.1 adds 0.4 per call, so the step completes on the
                // third call (1.2 > 1), moving mScrollLine by mScrollState and returning to idle.
                mScrollInterp += timeDelta * scrollSpeed ;
                if (mScrollInterp > 1)
                {
                    mScrollInterp = 0;
                    mScrollLine += mScrollState;
                    mScrollState = 0;
                }
                RepositionRows();
            }
        }

        public void SetAllToDefaults()
        {
            foreach (KeyValuePair<string, SettingPanel> panel in mSettingPanels)
            {
                panel.Value.SetToDefault();
            }
        }

        /// <summary>
        /// Interrogate all the widgets and copy their values to settings.
        /// </summary>
        public void SaveMenuToSettings()
        {
            foreach (KeyValuePair<string, SettingPanel> panel in mSettingPanels)
            {
                panel.Value.SaveSetting();
            }
            // Panels write their values first, then Save(true) stores the whole settings object.
            ProteusGame.ProteusInstance.Settings.Save(true);
        }



        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            if (message is InterfaceCommandEventArgs)
            {
                string cmd = ((InterfaceCommandEventArgs)message).mCmd;
                if (cmd.StartsWith("page"))
                {
                    // Takes the single digit after "page"; the tab buttons send page0 to page2,
                    // which match the mPagesOfRows indices.
                    SetPage(int.Parse(cmd.Substring(4,1)));
                }
                else if (cmd == "reset")
                {
                    SetAllToDefaults();
                }
            }
            

            // Handled commands still reach the base class, which receives every message.
            return base.ReceiveMessage(SourceWidget, message);
        }

        void SetPage(int newPage)
        {
            // Uses the same offset formula as RepositionRows, so the shown column lines up with
            // the current scroll step.
            float pos = Utils.Sigmoid(mScrollInterp);
            if (mScrollState < 0) { pos = -pos; }
            mCurrentPage = newPage; 
            for (int xi = 0; xi < mPagesOfRows.Length; ++xi)
            {
                for (int i = 0; i < mPagesOfRows[xi].mRows.Length; ++i)
                {
                    Widget wid = mPagesOfRows[xi].mRows[i].mWidget;
                    if (mCurrentPage == xi) { ReposWidget(wid, (int)(this.topMargin + (pos + mScrollLine + i) * settingBoxHeight)); }
                    else { wid.Hide(); }
                }
            }
        }

        #region Widget stuff

        /// <summary>
        /// y is the row index; rows start at topMargin with settingBoxHeight spacing and are moved
        /// later by RepositionRows.
        /// </summary>
        Widget AddSettingPanel(int x, int y, SettingKey k)
        {
            int width = GetSettingPanelWidth();
            int leftMargin = GetLeftMargin();
            int rightMargin = this.Width - leftMargin;
            Rectangle panelRect = new Rectangle(leftMargin, topMargin + y * settingBoxHeight, width, settingBoxHeight);
            
            // Separator keys have negative enum values and become plain labels, shifted 16 left of
            // the panels, with a colon appended.
            if ((int) k < 0)
            {
                //its a title
                panelRect.Location = new Point(panelRect.Location.X - 16, panelRect.Location.Y);
                Label lab = MakeLabel(panelRect, Settings.GetSeparatorText(k) + ":");
                lab.AlignH = BitmapFont.HorizontalJustification.Left;
                lab.AlignV = BitmapFont.VerticalJustification.Top;
                return lab;
            }
            else
            {
                SettingPanel panel;
                panel = new SettingPanel(k, this.Manager, this.Pane, panelRect);
                panel.Moveable = false;
                Pane.AddWidget(panel);
                panel.AnchorH = AnchorH.Middle;
                mSettingPanels[k.ToString()] = panel;

                return panel;
            }
        }

        #endregion Widget stuff
    }
}
