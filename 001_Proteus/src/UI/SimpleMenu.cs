/*
 * Draws a vertical list of clickable text items centred on an origin the caller gives, and reports
 * clicks on them. Each item is either a plain label or a label with a cycling list of states,
 * shown as label and state side by side. Update, fed the elapsed time, advances one hover pulse
 * shared by every item and handles left and right mouse releases over items. Update and Draw each
 * take the origin, and both use it to make the mouse position relative to the menu.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using SdlDotNet.Input;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;

namespace Proteus.UI
{
    public class SimpleMenuItem
    {
        int middleGap = 20;
        string mKey;
        string mLabelText;
        /// <summary>
        /// Relative to the menu origin; set by SimpleMenu.AddItem.
        /// </summary>
        System.Drawing.Rectangle mRect;
        int mCurrentState = 0;
        string[] mStateTexts;

        public string Key
        {
            get { return mKey; }
        }

        public System.Drawing.Rectangle Rect
        {
            get { return mRect; }
            set { mRect = value; }
        }

        public int CurrentState
        {
            get { return mCurrentState; }
        }

        public SimpleMenuItem(string key, string label)
        {
            mKey = key;
            mLabelText = label;
        }

        public SimpleMenuItem(string key, string label, int initialState, string[] stateTexts)
        {
            mKey = key;
            mLabelText = label;
            mCurrentState = initialState;
            mStateTexts = stateTexts;
        }

        public bool Contains(Vector2i pos)
        {
            // The position must already be relative to the menu origin, as Draw and
            // SimpleMenu.Update make it.
            return mRect.Contains((System.Drawing.Point)pos);
        }

        public void Draw(BitmapFont font, Vector2i origin, float fade)
        {
            Vector2i mouse = SdlDotNet.Input.Mouse.MousePosition - origin;
            ColorF col;
            if (Contains(mouse))
            {
                col = MakePulsedColour(fade);
            }
            else
            {
                col = ColorF.White;
            }
            float textZoom = 2;
            if (mStateTexts != null)
            {
                // The label is right-justified in the left half and the state left-justified in
                // the right half, with middleGap between them. For a width of 300, each half is
                // (300 - 20) / 2 = 140, and the state starts 160 pixels in.
                RectangleF leftRect = new System.Drawing.RectangleF(mRect.Left + origin.X, mRect.Top + origin.Y, (mRect.Width - middleGap) / 2, mRect.Height);
                font.Draw(mLabelText, leftRect, BitmapFont.HorizontalJustification.Right, BitmapFont.VerticalJustification.Middle, 0f, col, textZoom, false);
                leftRect.Offset(leftRect.Width + middleGap, 0);
                font.Draw(mStateTexts[mCurrentState], leftRect, BitmapFont.HorizontalJustification.Left, BitmapFont.VerticalJustification.Middle, 0f, col, textZoom, false);
            }
            else
            {
                RectangleF centreRect = new RectangleF(mRect.Left + origin.X, mRect.Top + origin.Y, mRect.Width, mRect.Height);
                font.Draw(mLabelText, centreRect, BitmapFont.HorizontalJustification.Middle, BitmapFont.VerticalJustification.Middle, 0f, col, textZoom, false);
            }
        }

        public static ColorF MakePulsedColour(float fade)
        {
            ColorF White;
            // fade runs from -1 to 1, so alpha goes from 0.5 at fade 1 to 1.5 at fade -1.
            float alpha = 1f - ((fade * 0.5f));
            White = new ColorF(1f, 1f, 1f, alpha);
            return White;
        }

        internal void HandleClick(bool rmb)
        {
            // Plain items ignore clicks here; they matter only through Update's return value.
            if (mStateTexts != null)
            {
                if (rmb)
                {
                    // A right-click steps back with wrap: with 3 states, 0 goes to 2.
                    mCurrentState--;
                    if (mCurrentState < 0)
                    {
                        mCurrentState += mStateTexts.Length;
                    }
                }
                else
                {
                    // A left-click steps forward with wrap: with 3 states, 2 goes to 0.
                    mCurrentState = (mCurrentState + 1) % mStateTexts.Length;
                }
            }
        }

        internal string GetCurrentStateString()
        {
            // Only valid for items built with state texts.
            return mStateTexts[mCurrentState];
        }
    }

    public class SimpleMenu
    {
        /// <summary>
        /// Length of one pulse cycle, in the units of timeElapsed.
        /// </summary>
        const float mColourCyclePeriod = 0.5f;
        public const float mColourRange = 0.5f;
        private BitmapFont mFont;
        private List<SimpleMenuItem> mItems = new List<SimpleMenuItem>();
        int mItemWidth;
        int mItemHeight;
        int mItemGap;
        float mCurrentColourCycleTime = 0f;

        public SimpleMenu(BitmapFont font, int itemWidth, int itemHeight, int gap)
        {
            mFont = font;
            mItemWidth = itemWidth;
            mItemHeight = itemHeight;
            mItemGap = gap;
        }

        public void AddItem(SimpleMenuItem item)
        {
            mItems.Add(item);
            // The item is added before its rect is computed, so Count already includes it and the
            // first item sits one row down. With height 40 and gap 10, the first item's y is 50
            // and the second's is 100.
            item.Rect = ComputeNextItemRect();
        }

        System.Drawing.Rectangle ComputeNextItemRect()
        {
            // Items are centred horizontally on the origin.
            int x = -mItemWidth / 2;
            int y = mItems.Count * (mItemHeight + mItemGap);
            return new System.Drawing.Rectangle(x, y, mItemWidth, mItemHeight);
        }

        public SimpleMenuItem Update(Vector2i origin, float timeElapsed)
        {
            mCurrentColourCycleTime += timeElapsed;
            SimpleMenuItem res = null;
            Vector2i mouse = SdlDotNet.Input.Mouse.MousePosition - origin;
            for (int i = 0; i < mItems.Count; ++i)
            {
                // Only the item under the mouse reacts. A left release advances its state and
                // returns it; a right release steps its state back but returns null. If items
                // overlap, the last one hit is returned.
                if (mItems[i].Contains(mouse))
                {
                    if (Jalromex.Core.Game.Mouse.LButtonJustReleased)
                    {
                        res = mItems[i];
                        res.HandleClick(false);
                    }
                    else if (Jalromex.Core.Game.Mouse.RButtonJustReleased)
                    {
                        mItems[i].HandleClick(true);
                    }
                }
            }
            return res;
        }

        public void Draw(Vector2i origin)
        {
            for (int i = 0; i < mItems.Count; ++i)
            {
                // All items share one pulse value; only the hovered item uses it.
                float fade = GetCurrentPulseVal();
                mItems[i].Draw(mFont, origin, fade);
            }
        }

        public float GetCurrentPulseVal()
        {
            // Cosine of the accumulated time, repeating every 0.5 units: 1 at time 0 and -1 at
            // 0.25.
            return (float)Math.Cos(mCurrentColourCycleTime / mColourCyclePeriod * Math.PI * 2);
        }

        internal string GetItemStateString(string itemKey)
        {
            return GetItem(itemKey).GetCurrentStateString();
        }

        internal int GetItemState(string itemKey)
        {
            return GetItem(itemKey).CurrentState;
        }

        internal SimpleMenuItem GetItem(string itemKey)
        {
            // The first item with the key wins; an unknown key gives null.
            foreach (SimpleMenuItem item in mItems)
            {
                if (item.Key == itemKey)
                    return item;
            }
            return null;
        }
    }
}
