/*
 * Shows one game setting as a row: its name, its help text, and a value with arrow buttons to step
 * through it. A setting that is not boolean is treated as numeric, and its range is expanded into
 * a list of text labels, with optional display names replacing them index for index. Button
 * commands move the current index, which wraps around. SaveSetting turns the chosen index back
 * into a value on the setting.
 */
using System.Collections.Generic;
using System.Drawing;
using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.UI;
using System;
using Jalromex.Core;
using Proteus.Game;

namespace Proteus.UI
{
    public class SettingPanel : ProteusPanel
    {
        /// <summary>
        /// Null unless the numeric setting supplies value names.
        /// </summary>
        List<string> mDisplayItems = null;
        List<string> mItems;
        int mCurrentIndex;
        Label mNameLabel;
        Label mHelpLabel;
        Button mCurrentItemButton;
        Button mPrevButton;
        Button mNextButton;
        bool mLooped = true;
        SettingBool mBoolSetting;
        SettingNumber mNumericSetting;

        public SettingPanel(SettingKey key, Jalromex.UI.UI ui, Widget parent, Rectangle rect)
            : base(ui, parent, rect)
        {
            // The boolean lookup is tried first, and the numeric lookup runs only when it returns
            // null, so mNumericSetting stays null for a boolean setting.
            mBoolSetting = Game.ProteusGame.ProteusInstance.Settings.TryGetBoolSetting(key);
            string displayName;
            if (mBoolSetting == null)
            {
                mNumericSetting = Game.ProteusGame.ProteusInstance.Settings.TryGetNumericSetting(key);
                displayName = mNumericSetting.Display;
            }
            else
            {
                displayName = mBoolSetting.Display;
            }

            // The items must exist before the help text and the button width are worked out, since
            // both read the item lists.
            SetItems();

            string helpString;
            if (mBoolSetting == null)
            {
                helpString = mNumericSetting.Help;
            }
            else
            {
                helpString = mBoolSetting.Help;
            }
            // The help text's "$$$" marker is replaced with the label of the default value, not
            // the current one.
            string useHelpString = MakeHelpString(helpString, GetDefaultIndex());

            mNameLabel = MakeLabel(new Rectangle(0, 0, base.Width, base.Height / 2), displayName);
            mNameLabel.AlignH = BitmapFont.HorizontalJustification.Left;
            mNameLabel.AlignV = BitmapFont.VerticalJustification.Top;

            mHelpLabel = MakeLabel(new Rectangle(0, base.Height / 3, base.Width, base.Height / 2), useHelpString);
            mHelpLabel.AlignH = BitmapFont.HorizontalJustification.Left;
            mHelpLabel.AlignV = BitmapFont.VerticalJustification.Middle;
            mHelpLabel.MyFont = Game.ProteusGame.ProteusInstance.Font;

            // Buttons are laid out from the right edge: each arrow is 32 pixels wide, and the
            // value button is as wide as the widest label plus 32. With a 400-wide panel and a
            // widest label of 50, itemWidth is 82, so next sits at x 368, the value button at 286
            // and previous at 254.
            int spacing = 32;
            int buttonHeight = 0;
            int itemWidth = FindMaxStringWidth(mDisplayItems != null ? mDisplayItems : mItems);
            itemWidth += spacing;

            // Clicking the value itself sends "next", just as the right arrow does.
            mCurrentItemButton = AddButtonText("", "", "next", new Rectangle(base.Width - itemWidth - spacing, buttonHeight, itemWidth, base.Height / 2), AnchorH.Right, AnchorV.Top);
            mCurrentItemButton.VertTextJust = BitmapFont.VerticalJustification.Middle;

            mPrevButton = AddButtonText("<", "", "previous", new Rectangle(base.Width - itemWidth - spacing * 2, buttonHeight, spacing, base.Height / 2), AnchorH.Right, AnchorV.Top);
            mPrevButton.VertTextJust = BitmapFont.VerticalJustification.Middle;

            mNextButton = AddButtonText(">", "", "next", new Rectangle(base.Width - spacing, buttonHeight, spacing, base.Height / 2), AnchorH.Right, AnchorV.Top);
            mNextButton.VertTextJust = BitmapFont.VerticalJustification.Middle;

            // This is set after the buttons exist because UpdateDisplay hides arrows only when
            // wrapping is off.
            mLooped = WrapValues();

            UpdateDisplay();
        }

        public void SetToDefault()
        {
            // Only the shown choice changes here; the setting keeps its value until SaveSetting.
            mCurrentIndex = GetDefaultIndex();
            UpdateDisplay();
        }

        int GetDefaultIndex()
        {
            // Boolean index 0 is false ("No" or "Off") and index 1 is true; a numeric default goes
            // to the nearest item.
            if (mBoolSetting == null)
            {
                return FindMatchingValue(mNumericSetting.Default);
            }
            else if (!mBoolSetting.Default)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }

        string MakeHelpString(string helpStr, int itemIndex)
        {
            // Display names take precedence over the numeric labels.
            string content = mDisplayItems != null ? mDisplayItems[itemIndex] : mItems[itemIndex];
            return helpStr.Replace("$$$", content);
        }

        void SetItems()
        {
            mItems = new List<string>();

            if (mBoolSetting != null)
            {
                if (mBoolSetting.DisplayType == BoolDisplay.YesNo)
                {
                    mItems.Add("No");
                    mItems.Add("Yes");
                }
                else
                {
                    mItems.Add("Off");
                    mItems.Add("On");
                }

                mCurrentIndex = mBoolSetting.Current ? 1 : 0;
            }
            else
            {
                string stepFormat = DetermineFormatString(mNumericSetting.Step);

                // Steps from Min up to but not including Max, then adds Max itself. Min 0, Max 1,
                // Step 0.25 gives "0","0.25","0.5","0.75","1" with the F2 format. The float sum
                // can drift, so a step whose label matches that of Max is left out in favour of
                // Max itself.
                for (float value = mNumericSetting.Min; value < mNumericSetting.Max && value.ToString(stepFormat) != mNumericSetting.Max.ToString(stepFormat); value += mNumericSetting.Step)
                {
                    mItems.Add(value.ToString(stepFormat));
                }
                mItems.Add(mNumericSetting.Max.ToString(stepFormat));

                MakeDisplayItems();

                // The current value maps to the nearest label, so a value between steps shows as
                // the closer one.
                mCurrentIndex = FindMatchingValue(mNumericSetting.Current);
            }
        }

        /// <summary>
        /// Picks decimal places from the step size: 5 gives "F0", 0.5 gives "F1", 0.05 gives "F2",
        /// and anything under 0.01 gives "F3".
        /// </summary>
        string DetermineFormatString(float step)
        {
            if (step >= 1f)
                return "F0";
            else if (step >= 0.1f)
                return "F1";
            else if (step >= 0.01f)
                return "F2";
            return "F3";
        }

        void MakeDisplayItems()
        {
            // ValueNames are matched to items by index, so mDisplayItems[i] names mItems[i]; with
            // no names, the labels themselves are shown.
            if (mNumericSetting.ValueNames != null)
            {
                mDisplayItems = new List<string>();
                mDisplayItems.AddRange(mNumericSetting.ValueNames);
            }
        }

        int FindMatchingValue(float val)
        {
            // Parses each label back to a number and keeps the closest one. On a tie the earlier
            // item wins, and an empty list gives -1. For 0.6 among "0", "0.25", "0.5", "0.75" and
            // "1", the differences 0.1 and 0.15 pick index 2.
            float closestDiff = float.MaxValue;
            int closestIdx = -1;
            for (int i = 0; i < mItems.Count; ++i)
            {
                float iVal = float.Parse(mItems[i]);
                float diff = Math.Abs(val - iVal);
                if (diff < closestDiff)
                {
                    closestDiff = diff;
                    closestIdx = i;
                }
            }
            return closestIdx;
        }

        int FindMaxStringWidth(List<string> items)
        {
            // An empty list measures 0.
            int maxWidth = 0;
            foreach (string i in items)
            {
                maxWidth = Math.Max(MeasureStringWidth(i), maxWidth);
            }
            return maxWidth;
        }

        int MeasureStringWidth(string label)
        {
            return Manager.Font.GetStringWidth(label);
        }

        void NextItem()
        {
            SetCurrent(mCurrentIndex + 1);
        }

        void PreviousItem()
        {
            SetCurrent(mCurrentIndex - 1);
        }

        bool WrapValues()
        {
            if (mBoolSetting != null)
                return true;
            else
                return mNumericSetting.WrapValues;
        }

        public void SetCurrent(string item)
        {
            // A string not in the list gives -1, which SetCurrent(int) turns into the last index.
            int index = mItems.IndexOf(item);
            SetCurrent(index);
        }

        public void SetCurrent(int index)
        {
            // Wraps by one lap only: with 5 items, 5 becomes 0 and -1 becomes 4. This wrap applies
            // whether or not mLooped is set.
            if (index >= mItems.Count)
                index -= mItems.Count;
            if (index < 0)
                index += mItems.Count;
            mCurrentIndex = index;
            UpdateDisplay();
        }

        void UpdateDisplay()
        {
            if (mDisplayItems != null)
                mCurrentItemButton.Text = mDisplayItems[mCurrentIndex];
            else
                mCurrentItemButton.Text = mItems[mCurrentIndex];

            // With wrapping on, the arrows' Hidden flags are left as they are; otherwise each
            // arrow hides at its own end of the list.
            if (!mLooped)
            {
                mPrevButton.Hidden = mCurrentIndex == 0;
                mNextButton.Hidden = mCurrentIndex == mItems.Count - 1;
            }
        }

        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            if (message is InterfaceCommandEventArgs)
            {
                InterfaceCommandEventArgs ie = message as InterfaceCommandEventArgs;
                // Every interface command is consumed here and not passed to the base, including
                // commands other than "previous" and "next".
                switch (ie.mCmd)
                {
                    case "previous":
                        PreviousItem();
                        break;

                    case "next":
                        NextItem();
                        break;
                }
                return true;
            }

            return base.ReceiveMessage(SourceWidget, message);
        }

        internal int GetCurrentItemIndex()
        {
            return mCurrentIndex;
        }

        internal string GetCurrentItemString()
        {
            // Returns the numeric or boolean label, not the display name.
            return mItems[mCurrentIndex];
        }

        internal void SaveSetting()
        {
            if (mBoolSetting != null)
            {
                // Index 1 ("Yes" or "On") saves true.
                mBoolSetting.Current = mCurrentIndex == 1;
            }
            else if (mNumericSetting != null)
            {
                // The value is rebuilt from the index rather than parsed from the label, then
                // capped at Max. With Min 0, Max 1 and Step 0.3 the items are 0, 0.3, 0.6, 0.9 and
                // 1; the last index, 4, gives 1.2, which is capped to 1.
                mNumericSetting.Current = Math.Min(mNumericSetting.Max, mNumericSetting.Min + (mNumericSetting.Step * mCurrentIndex));
            }
        }
    }
}
