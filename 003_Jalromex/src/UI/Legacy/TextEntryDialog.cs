/*
 * A keyboard text prompt. Each frame the caller passes the key state to Update, which deletes or
 * appends characters until Return is pressed, and Draw shows the title and the text centred in a
 * box. The caller polls Finished, reads Result, then calls Reset to reuse the dialog. The three
 * constructor flags decide which character codes Update accepts.
 */
using System;
using System.Drawing;
using Jalromex.Input;
using Jalromex.Drawing;
using Jalromex.Core;
using System.Collections.Generic;

namespace Jalromex.UI.Legacy
{
    public class TextEntryDialog
    {
        private bool mFinished;
        private string mTitle;
        /// <summary>
        /// Null until the first accepted character and after Reset.
        /// </summary>
        private string mText;
        private bool mAllowNumbers;
        private bool mAllowLetters;
        private bool mAllowOther;
        /// <summary>
        /// Character codes from the allowed sets; Update compares key codes against these.
        /// </summary>
        private List<int> mValidChars = new List<int>();

        public TextEntryDialog(string title, bool allowChars, bool allowNumbers, bool allowOther)
        {
            mTitle = title;
            mText = null;
            mAllowOther = allowOther;
            mAllowLetters = allowChars;
            mAllowNumbers = allowNumbers;
            if (allowChars)
            {
                int[] chars = Array.ConvertAll<char, int>("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".ToCharArray(), c => c);
                mValidChars.AddRange(chars);
            }
            if (allowNumbers)
            {
                int[] numbers = Array.ConvertAll<char, int>("1234567890".ToCharArray(), c => c);
                mValidChars.AddRange(numbers);
            }
            if (allowOther)
            {
                int[] other = Array.ConvertAll<char, int>("_-[]{}.,()".ToCharArray(), c => c);
                mValidChars.AddRange(other);
            }
        }

        /// <summary>
        /// Edits only until finished, but the Return check sits outside that guard. Deleting
        /// removes the last character, and nothing happens when the text is null or empty.
        /// </summary>
        public void Update(KeyboardStateRecorder controllers)
        {
            if (!mFinished)
            {

                //delete
                if (controllers.KeyJustPressed(SdlDotNet.Input.Key.Delete)
                    || controllers.KeyJustPressed(SdlDotNet.Input.Key.Backspace))
                {

                    if (mText != null && mText.Length > 0)
                    {
                        mText = mText.Remove(mText.Length - 1);
                    }
                }
                //add other characters

                for (int idx = 0; idx < 323; idx++)
                {
                    // Scans every key code below 323 and appends the key's character when the
                    // key's numeric Key value appears in mValidChars. Several keys pressed in one
                    // frame are appended in code order.
                    if (controllers.KeyJustPressed((SdlDotNet.Input.Key)idx))
                    {

                        if (mValidChars.Contains(idx))
                        {
                            string temp = SdlDotNet.Input.Keyboard.KeyboardCharacter((SdlDotNet.Input.Key)idx);
                            // Either shift key upper-cases the character returned by
                            // KeyboardCharacter.
                            if (controllers.KeyHeld(SdlDotNet.Input.Key.LeftShift) || controllers.KeyHeld(SdlDotNet.Input.Key.RightShift)) 
                            {
                                temp = temp.ToUpper();
                            }
                            // The first character replaces the null text instead of being
                            // concatenated.
                            if (mText == null)
                            {
                                mText = temp;
                            }
                            else
                            {
                                mText += temp;
                            }
                        }
                        
                    }
                }
            }

            //finish off
            if (controllers.KeyJustPressed(SdlDotNet.Input.Key.Return))
            {
                // Stays true until Reset, and further Update calls no longer change the text.
                mFinished = true;
            }
        }

        public void Draw(GraphicBox box, BitmapFont font, Rectangle centreRect)
        {
            Draw(box, font, centreRect, new ColorF(1, 1, 1, 1));
        }


        /// <summary>
        /// Centres each string horizontally as X + Width/2 − textWidth/2 + 1; for example, rect X
        /// 100, width 200 and a 50-pixel string give 176. The title sits at the top edge and the
        /// text at the vertical middle, both in white, and color is passed only to the box.
        /// </summary>
        public void Draw(GraphicBox box, BitmapFont font, Rectangle centreRect, ColorF color)
        {
            box.Draw(centreRect, color);

            font.PrintString(mTitle, centreRect.X + (centreRect.Width / 2) - (font.GetStringWidth(mTitle) / 2) + 1, centreRect.Y + 1, System.Drawing.Color.White, true);
            if (mText != null)
            {
                font.PrintString(mText, centreRect.X + (centreRect.Width / 2) - (font.GetStringWidth(mText) / 2) + 1, centreRect.Y + (centreRect.Height / 2) + 1, System.Drawing.Color.White, true);
            }
        }

        public bool Finished
        {
            get
            {
                return mFinished;
            }
        }

        /// <summary>
        /// The setter lets the caller prefill or clear the text being edited.
        /// </summary>
        public String Result
        {
            get
            {
                return mText;
            }
            set
            {
                mText = value;
            }
        }

        public String Title
        {
            get
            {
                return mTitle;
            }
            set
            {
                mTitle = value;
            }
        }

        /// <summary>
        /// Clears the text and the finished flag, while the title and the allowed character sets
        /// stay.
        /// </summary>
        public void Reset()
        {
            mText = null;
            mFinished = false;
        }

    }
}
