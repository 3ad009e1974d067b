/*
 * A single-line text entry widget that edits mText at a cursor position while it holds the
 * manager's focus. HandleInput has two paths. With mAllowAny set, typed characters come from a
 * KeyboardUnicodeListener and are filtered only by the disallowed list; otherwise key codes just
 * pressed this frame are matched against the allowed list and turned into strings. Enter hands
 * focus to the parent, if any, and sets Finished, which stays set until Reset. ReceiveMessage
 * takes focus on a left click and tracks hover, and Draw renders the frame, the text and a
 * blinking cursor driven by the timer that Update advances.
 */
namespace Jalromex.UI
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using Jalromex.Core;
    using Jalromex.Input;
    using Jalromex.Maths;

    /// <summary>
    /// Basic text entry widget.
    /// </summary>
    public class TextEntryWidget : Widget
    {
        /// <summary>
        /// On the key-code path, a key just pressed is accepted only if its integer Key value is in
        /// this list.
        /// </summary>
        private List<int> mValidChars = new List<int>();
        /// <summary>
        /// Rejected codes are checked on both input paths and override the allowed list.
        /// </summary>
        private List<int> mInvalidChars = new List<int>();
        /// <summary>
        /// Every constructor sets this to null, and HandleInput, Draw and backspace treat null
        /// separately from an empty string.
        /// </summary>
        private string mText = "";
        private bool mFinished;
        private bool mAllowNumbers;
        private bool mAllowLetters;
        private bool mAllowOther;
        /// <summary>
        /// Selects the listener-based input path; only the constructor without filter arguments
        /// sets it.
        /// </summary>
        private bool mAllowAny;
        private float mTextScale = 1.0f;
        private bool mHighlighted;
        /// <summary>
        /// Insertion index into mText, from 0 to its length; HandleInput clamps it both before and
        /// after editing.
        /// </summary>
        private int mCursorPos;
        /// <summary>
        /// Grows by 0.016 per Update and wraps from above 0.8 to -0.5, giving about 32 updates with
        /// the cursor hidden and then about 51 with it shown.
        /// </summary>
        private float mFlashTimer;
        private ColorF mTextColour = new ColorF(0.0f, 0.0f, 0.0f, 1.0f);
        /// <summary>
        /// Queues typed characters between calls; the queue is drained even when the widget has no
        /// focus.
        /// </summary>
        private KeyboardUnicodeListener mKeyboard = new KeyboardUnicodeListener();


        /// <summary>
        /// Gets or sets the TextScale.
        /// </summary>
        public float TextScale
        {
            get { return this.mTextScale; }
            set { this.mTextScale = value; }
        }


        public ColorF TextColour
        {
            get { return this.mTextColour; }
            set { this.mTextColour = value; }
        }


        /// <summary>
        /// Accepts any typed character that has not been disallowed.
        /// </summary>
        public TextEntryWidget(UI ui, Widget parent, Rectangle localRect)
            : base(ui, parent, localRect)
        {
            this.mText = null;
            this.mAllowAny = true;
        }


        /// <summary>
        /// Input goes through the key-code path, with the given list as the allowed codes.
        /// </summary>
        public TextEntryWidget(UI ui, Widget parent, Rectangle localRect, List<int> validChars)
            :base(ui, parent, localRect)
        {
            this.mText = null;
            this.mAllowOther = true;
            this.mAllowLetters = true;
            this.mAllowNumbers = true;

            this.SetValidChars(validChars);
        }


        /// <summary>
        /// Overwrites any existing valid chars with the given list.
        /// </summary>
        /// <param name="validChars"></param>
        public void SetValidChars(List<int> validChars)
        {
            // Replaces the list; only the items of validChars are copied in, and the passed list
            // itself is not kept.
            this.mValidChars.Clear();
            this.AddValidChars(validChars);
        }
        /// <summary>
        /// Adds additional valid chars to the existing list
        /// </summary>
        /// <param name="validChars"></param>
        public void AddValidChars(List<int> validChars)
        {
            this.mValidChars.AddRange(validChars);
        }
        /// <summary>
        /// Adds a valid char to the existing list
        /// </summary>
        public void AddValidChar(int validChar)
        {
            this.mValidChars.Add(validChar);
        }

        /// <summary>
        /// disallows any existing named chars to get through the filter
        /// </summary>
        /// <param name="invalidChar"></param>
        public void DisallowChar(int invalidChar)
        {
            this.mInvalidChars.Add(invalidChar);
        }

        /// <summary>
        /// disallows any existing named chars to get through the filter
        /// </summary>
        /// <param name="invalidChars"></param>
        public void DisallowChars(List<int> invalidChars)
        {
            this.mInvalidChars.AddRange(invalidChars);
        }

        /// <summary>
        /// Overwrites any existing invalid chars with this list
        /// </summary>
        /// <param name="invalidChars"></param>
        public void SetDisallowedChars(List<int> invalidChars)
        {
            // Clears the disallowed codes before adding the new ones, so earlier calls to
            // DisallowChar no longer apply.
            this.mInvalidChars.Clear();
            this.DisallowChars(invalidChars);
        }


        /// <summary>
        /// Builds the allowed list from up to three fixed character sets chosen by the flags;
        /// mAllowAny stays false, so input uses the key-code path.
        /// </summary>
        public TextEntryWidget(UI ui, Widget parent, Rectangle localRect, bool allowChars, bool allowNumbers, bool allowOther)
            : base(ui, parent, localRect)
        {
            this.mText = null;
            this.mAllowOther = allowOther;
            this.mAllowLetters = allowChars;
            this.mAllowNumbers = allowNumbers;

            if (allowChars)
            {
                char[] array = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz".ToCharArray();
                int[] intArray = new int[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    // Each character is stored as its integer code, the form HandleInput compares
                    // with Key values.
                    intArray[i] = array[i];
                }
                this.mValidChars.AddRange(intArray);
            }

            if (allowNumbers)
            {
                char[] array = "1234567890".ToCharArray();
                int[] intArray = new int[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    intArray[i] = array[i];
                }
                this.mValidChars.AddRange(intArray);
            }

            if (allowOther)
            {
                char[] array = "_-[]{}.,() ;:<>/+=\"'#~?$%^&*!£".ToCharArray();
                int[] intArray = new int[array.Length];
                for (int i = 0; i < array.Length; i++)
                {
                    intArray[i] = array[i];
                }
                this.mValidChars.AddRange(intArray);
            }
        }


        public override void Update()
        {
            // Advances the listener by a fixed 1/60-second step, not by measured time.
            this.mKeyboard.Update(1.0f/60.0f);

            this.mFlashTimer += 0.016f;
            if (this.mFlashTimer > 0.8f)
            {
                this.mFlashTimer = -0.5f;
            }
            base.Update();
        }


        public override bool HandleInput(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            // Clamps the cursor first because Text can be set from outside, to a shorter string or
            // to null, between calls.
            if (this.mText != null)
            {
                if (this.mCursorPos > this.mText.Length)
                {
                    this.mCursorPos = this.mText.Length;
                }
            }
            else
            {
                this.mCursorPos = 0;
            }

            // Check for keypresses
            if (Manager.FocusWidget == this)
            {
                if (keys.KeyJustPressed(SdlDotNet.Input.Key.LeftArrow))
                {
                    if (this.mCursorPos > 0)
                    {
                        this.mCursorPos--;
                    }
                }
                if (keys.KeyJustPressed(SdlDotNet.Input.Key.RightArrow))
                {
                    // With no text the cursor must stay at 0, so Right Arrow does nothing then.
                    if (this.mText != null)
                    {
                        this.mCursorPos++;
                        if (this.mCursorPos > this.mText.Length)
                        {
                            this.mCursorPos = this.mText.Length;
                        }
                    }
                }
                if (keys.KeyJustPressed(SdlDotNet.Input.Key.Home))
                {
                    this.mCursorPos = 0;
                }
                if (keys.KeyJustPressed(SdlDotNet.Input.Key.End))
                {
                    if (this.mText != null)
                    {
                        this.mCursorPos = this.mText.Length;
                    }
                }

                // Listener path: reads every character queued since the last read.
                if (this.mAllowAny)
                {
                    char c = '.';
                    while (this.mKeyboard.Read(ref c))
                    {
                        switch (c)
                        {
                            // Control characters with no editing meaning are dropped.
                            case '\0':
                            case '\a':
                            case '\t':
                            case '\v':
                                break;
                            case '\b':
                                this.OnBackspacePressed();
                                break;
                            // Line feed, form feed and carriage return all finish the entry just
                            // as Enter does.
                            case '\n':
                            case '\f':
                            case '\r':
                                this.OnEnterPressed();
                                break;
                            default:
                                // Only the disallowed list applies here; mValidChars is not
                                // consulted on this path.
                                if (this.mInvalidChars.Contains(c))
                                {
                                    break;
                                }
                                // The first character turns null text into a one-character string
                                // with the cursor after it; "ac" with the cursor at 1 and 'b'
                                // typed gives "abc" with the cursor at 2.
                                if (this.mText == null)
                                {
                                    this.mText = c.ToString();
                                    this.mCursorPos = 1;
                                }
                                else
                                {
                                    this.mText = this.mText.Insert(this.mCursorPos, c.ToString());
                                    this.mCursorPos++;
                                }
                                break;
                        }
                    }
                }
                else
                {
                    // blind backspace
                    if(keys.KeyJustPressed(SdlDotNet.Input.Key.Delete) || keys.KeyJustPressed(SdlDotNet.Input.Key.Backspace))
                    {
                        // Delete and Backspace both remove the character before the cursor on this
                        // path.
                        this.OnBackspacePressed();
                    }

                    // Scans every key code each frame, so keys first pressed in the same frame are
                    // inserted in ascending key-code order.
                    for (int i = 0; i < (int)SdlDotNet.Input.Key.LastKey; i++)
                    {
                        if (keys.KeyJustPressed((SdlDotNet.Input.Key)i))
                        {
                            // Is the character a member of our accepted list?
                            if (this.mValidChars.Contains(i))
                            {
                                // The string SDL gives for the key becomes the inserted text;
                                // Space is then forced to a literal space.
                                string s = SdlDotNet.Input.Keyboard.KeyboardCharacter((SdlDotNet.Input.Key)i);

                                // preserve spaces
                                if (i == (int)SdlDotNet.Input.Key.Space)
                                {
                                    s = " ";
                                }

                                // check for capital letters
                                if (keys.KeyHeld(SdlDotNet.Input.Key.LeftShift) ||
                                    keys.KeyHeld(SdlDotNet.Input.Key.RightShift))
                                {
                                    // Either Shift key uppercases the string, which changes
                                    // letters only; digits and symbols stay as they are.
                                    s = s.ToUpper();
                                }

                                if (!this.mInvalidChars.Contains(i))
                                {
                                    if (this.mText == null)
                                    {
                                        this.mText = s;
                                        this.mCursorPos = 1;
                                    }
                                    else
                                    {
                                        this.mText = this.mText.Insert(this.mCursorPos, s);
                                        this.mCursorPos++;
                                    }
                                }
                            }
                        }
                    }
                }

                // Return is also checked by key code on both paths.
                if (keys.KeyJustPressed(SdlDotNet.Input.Key.Return))
                {
                    this.OnEnterPressed();
                }
            }
            else
            {
                char c = ' ';

                // While unfocused, queued characters are read and thrown away so they are not
                // inserted when focus returns.
                do
                {
                    // Just empty out the queue since we aren't focused
                }
                while (this.mKeyboard.Read(ref c));
            }

            // Clamps again after editing so Draw always sees a valid cursor.
            if (this.mText != null)
            {
                if (this.mCursorPos > this.mText.Length)
                {
                    this.mCursorPos = this.mText.Length;
                }
            }
            else
            {
                this.mCursorPos = 0;
            }

            // Base input handling runs only after all editing is done.
            return base.HandleInput(keys, mouse);
        }


        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            // Mouse messages are consumed here and never reach the base class; other messages are
            // forwarded to it.
            if (message is OnMouseEventArgs)
            {
                OnMouseEventArgs mouseMessage = (OnMouseEventArgs)message;
                // A left click makes this the focus widget, which HandleInput requires before it
                // edits anything.
                if (message is OnMouseClickArgs && mouseMessage.State.LButtonJustPressed)
                {
                    // This text entry is now active
                    Manager.FocusWidget = this;
                }

                // The hover highlight turns on with enter or move events and off with exit; Draw
                // shows it only while unfocused.
                if (message is OnMouseEnterArgs || message is OnMouseMoveArgs)
                {
                    this.mHighlighted = true;
                }

                if (message is OnMouseExitArgs)
                {
                    this.mHighlighted = false;
                }

                return true;
            }

            return base.ReceiveMessage(SourceWidget, message);
        }


        private void OnBackspacePressed()
        {
            if (this.mText == null)
            {
                return;
            }

            // Removes the character before the cursor and steps back; "abc" with the cursor at 2
            // becomes "ac" with the cursor at 1. Nothing happens at position 0.
            if (this.mText.Length > 0 && this.mCursorPos > 0)
            {
                this.mCursorPos--;
                this.mText = this.mText.Remove(this.mCursorPos, 1);
            }
        }


        private void OnEnterPressed()
        {
            // Focus passes to the parent widget when there is one, and the text stays as typed.
            if (this.Parent != null)
            {
                Manager.FocusWidget = this.Parent;
            }

            this.mFinished = true;
        }


        public bool Finished
        {
            get { return this.mFinished; }
        }

        public string Text
        {
            get { return this.mText; }
            set { this.mText = value; }
        }

        public void Reset()
        {
            // Clears the text and the finished flag; the cursor drops to 0 on the next
            // HandleInput.
            this.mText = null;
            this.mFinished = false;
        }


        public override void Draw()
        {
            base.Draw();

            ColorF col = Manager.WindowColour;
            col.A *= this.DrawAlpha;
            // The frame image shows the state: pressed when focused, highlighted when hovered,
            // plain otherwise.
            if (Manager.FocusWidget == this)
            {
                Manager.BaseButtonPressedImage.DrawInside(this.WorldRect, col);
            }
            else
            {
                if (this.mHighlighted)
                {
                    Manager.BaseButtonHighlightImage.DrawInside(this.WorldRect, col);
                }
                else
                {
                    Manager.BaseButtonImage.DrawInside(this.WorldRect, col);
                }
            }

            if (this.Text != null)
            {
                Vector2i pos = this.WorldPosition;
                col = this.TextColour;
                col.A *= this.DrawAlpha;
                // Text starts one image border in from the top-left, in TextColour scaled by the
                // widget's alpha.
                Manager.Font.PrintString(this.Text, pos.X + Manager.BaseButtonPressedImage.Border, pos.Y + Manager.BaseButtonPressedImage.Border, col.GetColor(), this.mTextScale);
            }

            // Draw fade-in-fade-out text cursor
            float cursorXOffset = 0.0f;
            if (this.mText != null)
            {
                // Measures the width of the first mCursorPos characters of Font.Deformat's result;
                // if that result is shorter than the cursor position, the cursor stays at the left
                // edge.
                string t = Manager.Font.Deformat(this.mText);
                if (t.Length >= this.mCursorPos)
                {
                    cursorXOffset += Manager.Font.GetStringWidth(t.Substring(0, this.mCursorPos), this.mTextScale);
                }
            }
            Rectangle cursorRect = this.WorldRect;
            // The cursor is a one-pixel-wide bar inset by the border at top and bottom.
            cursorRect = new Rectangle(cursorRect.Left + Manager.BaseButtonPressedImage.Border + (int)cursorXOffset, 
                this.WorldRect.Top + Manager.BaseButtonPressedImage.Border, 
                1, 
                this.WorldRect.Height - Manager.BaseButtonPressedImage.Border * 2);
            ColorF cursorCol = this.mTextColour;
            // A negative timer makes the cursor fully transparent, which gives the blink; the
            // cursor is drawn whether or not the widget has focus.
            if (this.mFlashTimer < 0.0f)
            {
                cursorCol.A = 0.0f;
            }
            Manager.BaseButtonImage.Draw(cursorRect, cursorCol, 0.1f);
        }
    }
}
