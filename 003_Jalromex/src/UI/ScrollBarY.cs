/*
 * A vertical scroll bar widget that keeps a handle offset, mYPos, in pixels inside the track
 * between an up button and a down button, each a square of side Width. Recalibrate sizes the
 * handle from the ratio of visible height to DataHeight, CheckYPos clamps the offset after every
 * change, and StartY turns the offset into a data offset for whatever reads it. HandleInput turns
 * button clicks into 10-pixel steps and handle drags into direct offsets. Draw paints the buttons,
 * a darkened track and the handle, and picks pressed images from the flags that input sets.
 */
namespace Jalromex.UI
{
    using System;
    using System.Linq;
    using System.Drawing;
    using Tao.OpenGl;
    using Jalromex.Core;
    using Jalromex.Input;

    /// <summary>
    /// Scroll bar widget which controls another widget.
    /// </summary>
    public class ScrollBarY : Widget
    {
        /// <summary>
        /// Total height of the scrolled content; it starts as the track height and changes through
        /// DataHeight.
        /// </summary>
        private int mDataHeight;
        /// <summary>
        /// Set by the first left click inside the bar and cleared only once the left button is up,
        /// so one press is acted on once and input stays claimed until release.
        /// </summary>
        private bool mDebounce;
        /// <summary>
        /// Handle length in pixels: at least 6 when content is taller than the view, otherwise the
        /// whole track.
        /// </summary>
        private int mScrollButtonSize;
        /// <summary>
        /// Handle offset from the top of the track, kept by CheckYPos between 0 and track height
        /// minus handle size.
        /// </summary>
        private int mYPos;
        /// <summary>
        /// Gap between the handle offset and the mouse Y at grab time, so a drag keeps the grab
        /// point under the cursor.
        /// </summary>
        private int mYGrabRecord = 0;
        /// <summary>
        /// These pressed flags select the pressed images in Draw, and all of them reset when the
        /// left button is released.
        /// </summary>
        private bool mUpPressed;
        private bool mDownPressed;
        private bool mScrollerPressed;


        /// <summary>
        /// Constructor for a scrollbar that controls the widgets below it in the hierachy
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="parent"></param>
        /// <param name="localRect"></param>
        public ScrollBarY(UI manager, Widget parent, Rectangle localRect)
            : base(manager, parent, localRect)
        {
            // Width is set first because the default data height subtracts two button squares of
            // that width; with a local height of 200 and an element size of 16, DataHeight starts
            // at 168.
            base.Width = manager.GeneralElementSize;
            this.mDataHeight = localRect.Height - this.Width * 2;
            this.Recalibrate();
            base.Name = "ScrollBarY";
        }


        /// <summary>
        /// Gets or sets the data height
        /// </summary>
        public int DataHeight
        {
            get { return this.mDataHeight; }
            set
            {
                this.mDataHeight = value;
                // The handle length depends on DataHeight, so the handle is resized and re-clamped
                // right away.
                this.Recalibrate();
            }
        }


        /// <summary>
        /// Gets the current scroll position
        /// </summary>
        public int StartY
        {
            // Maps the handle offset to a data offset. For example, with a 168-pixel track and an
            // 84-pixel handle, a handle at 42 gives 50%, and 50% of DataHeight 400 plus 10 minus
            // visible height 200 gives 105.
            get
            {
                // Travel is how far the handle can move; zero or less means the handle fills the
                // track and nothing can scroll.
                int travel = this.ScrollBarRegionHeight - this.mScrollButtonSize;
                if (travel <= 0)
                {
                    return 0;
                }
                float percent = (float)this.mYPos / (float)travel;
                // Adds 10 pixels to the scrollable range, so at full travel the result is
                // DataHeight + 10 minus the visible height.
                float maxDataVisible = this.DataHeight + 10 - this.VisibleHeight;
                return (int)(maxDataVisible * percent);
            }
        }

        private int ScrollBarRegionHeight
        {
            // The track is the visible height minus the two square buttons at its ends.
            get { return this.VisibleHeight - 2 * this.Width; }
        }


        private int VisibleHeight
        {
            get { return this.LocalRect.Height; }
        }


        /// <summary>
        /// These rectangles are local to the widget; input and drawing shift them by WorldPosition
        /// before use.
        /// </summary>
        private Rectangle mUpButtonRect
        {
            get { return new Rectangle(0, 0, this.Width, this.Width); }
        }


        private Rectangle mDownButtonRect
        {
            get { return new Rectangle(0, this.LocalRect.Height - this.Width, this.Width, this.Width); }
        }


        private Rectangle mScrollerButtonRect
        {
            // The handle starts just below the up button and is moved down by mYPos.
            get { return new Rectangle(0, this.Width + this.mYPos, this.Width, this.mScrollButtonSize); }
        }


        private Rectangle mScrollerRegion
        {
            // The track background reaches one pixel into each button: it starts at Width - 1 and
            // is 2 pixels taller than the track.
            get { return new Rectangle(0, this.Width - 1, this.Width, this.ScrollBarRegionHeight + 2); }
        }


        /// <summary>
        /// Scrolls to the given percentage
        /// </summary>
        /// <param name="percent"></param>
        public void Scroll(float percent)
        {
            // Maps a 0 to 1 fraction onto the handle's travel; with a track of 168 and a handle of
            // 84, percent 0.5 gives an offset of 42. Fractions outside the range are clamped by
            // CheckYPos.
            this.mYPos = (int)(((float)this.ScrollBarRegionHeight - (float)this.mScrollButtonSize) * percent);
            this.CheckYPos();
        }


        /// <summary>
        /// Sets the data to the specified scroll position
        /// </summary>
        /// <param name="pixels"></param>
        public void Scroll(int pixels)
        {
            // Takes a handle offset in track pixels, not a data offset, and then clamps it.
            this.mYPos = pixels;
            this.CheckYPos();
        }


        public void Recalibrate()
        {
            if (this.DataHeight > this.VisibleHeight)
            {
                // The handle length is the visible share of the content times the track; visible
                // 200, DataHeight 400 and track 168 give 84.
                this.mScrollButtonSize = (int)((float)this.VisibleHeight / (float)this.DataHeight * (float)this.ScrollBarRegionHeight);
                // Keeps the handle at least 6 pixels long when the content is very tall.
                if (this.mScrollButtonSize < 6)
                {
                    this.mScrollButtonSize = 6;
                }
                // Pulls the handle back up if its new length would push its bottom past the end of
                // the track.
                if (this.mYPos + this.mScrollButtonSize > this.ScrollBarRegionHeight)
                {
                    this.mYPos = this.ScrollBarRegionHeight - this.mScrollButtonSize;
                }
            }
            else
            {
                // When all content fits, the handle fills the track and sits at the top, so StartY
                // returns 0.
                this.mYPos = 0;
                this.mScrollButtonSize = this.ScrollBarRegionHeight;
            }
        }

        
        public override bool HandleInput(KeyboardStateRecorder keys, MouseStateRecorder mouse)
        {
            // The mouse is handled here only when the base class has not already claimed the
            // input.
            bool result = base.HandleInput(keys, mouse);
            if (!result)
            {
                // Handle Y mouse scrolling input
                if (!mouse.LButtonHeld)
                {
                    // Releasing the left button ends any button press or drag and rearms the
                    // debounce for the next click.
                    this.mUpPressed = false;
                    this.mDownPressed = false;
                    this.mScrollerPressed = false;
                    this.mDebounce = false;
                }

                if (mouse.LButtonJustPressed && this.Contains(mouse.Position))
                {
                    if (!this.mDebounce)
                    {
                        this.mDebounce = true;

                        // Each button rectangle is shifted into world space before it is
                        // hit-tested against the mouse position.
                        Rectangle upButtonRect = this.mUpButtonRect;
                        upButtonRect.X += this.WorldPosition.X;
                        upButtonRect.Y += this.WorldPosition.Y;
                        if (upButtonRect.Contains((Point)mouse.Position))
                        {
                            this.mUpPressed = true;

                            this.ScrollUp();
                        }

                        Rectangle downButtonRect = this.mDownButtonRect;
                        downButtonRect.X += this.WorldPosition.X;
                        downButtonRect.Y += this.WorldPosition.Y;
                        if (downButtonRect.Contains((Point)mouse.Position))
                        {
                            this.mDownPressed = true;

                            this.ScrollDown();
                        }

                        Rectangle scrollerRect = this.mScrollerButtonRect;
                        scrollerRect.X += this.WorldPosition.X;
                        scrollerRect.Y += this.WorldPosition.Y;
                        if (scrollerRect.Contains((Point)mouse.Position))
                        {
                            this.mScrollerPressed = true;
                            // Offset 40 grabbed at mouse Y 300 stores -260, so a mouse at Y 310
                            // then puts the handle at 50.
                            this.mYGrabRecord = this.mYPos - mouse.Y;
                        }
                    }
                    // Any click inside the bar counts as handled, even one outside the buttons and
                    // the handle.
                    result = true;
                }

                if (this.mScrollerPressed)
                {
                    // During a drag the handle follows the mouse on every call, even outside the
                    // bar, until the button is released.
                    this.mYPos = mouse.Y + this.mYGrabRecord;
                    this.CheckYPos();
                }

                if (this.mDebounce)
                {
                    // Keeps input claimed for the whole press that started with a click in the
                    // bar.
                    result = true;
                }
            }

            return result;
        }


        /// <summary>
        /// Scrolls 10 units down
        /// </summary>
        public void ScrollDown()
        {
            this.ScrollDown(10);
        }


        /// <summary>
        /// Scrolls y unit down
        /// </summary>
        /// <param name="amount">The amount to scroll in pixels.</param>
        public void ScrollDown(int amount)
        {
            // Steps move the handle in track pixels, so the content moves by amount times
            // (DataHeight + 10 minus visible height) divided by the travel.
            this.mYPos += amount;
            this.CheckYPos();
        }


        /// <summary>
        /// Scrolls 10 units up
        /// </summary>
        public void ScrollUp()
        {
            this.ScrollUp(10);
        }


        /// <summary>
        /// Scrolls y unit up
        /// </summary>
        /// <param name="amount"></param>
        public void ScrollUp(int amount)
        {
            this.mYPos -= amount;
            this.CheckYPos();
        }


        private void CheckYPos()
        {
            // Keeps the handle inside the track: its offset is not below 0 and its bottom is not
            // past the end of the track.
            if (this.mYPos < 0)
            {
                this.mYPos = 0;
            }

            if (this.mYPos + this.mScrollButtonSize > this.ScrollBarRegionHeight)
            {
                this.mYPos = this.ScrollBarRegionHeight - this.mScrollButtonSize;
            }
        }

        
        public override void Update()
        {
            base.Update();
            // Re-clamps every frame so a size change since the last call cannot leave the handle
            // outside the track.
            this.CheckYPos();
        }


        public override void Draw()
        {
            base.Draw();

            // Our scroll bar button images perfectly fit an exact integer area so non-exact resizing causes bleeding
            Gl.glDisable(Gl.GL_DEPTH_TEST);
            // The window colour's alpha is scaled by DrawAlpha, so fading the widget fades the
            // whole bar.
            ColorF col = Manager.WindowColour;
            col.A *= this.DrawAlpha;

            Rectangle rect = this.mUpButtonRect;
            rect.X += this.WorldPosition.X;
            rect.Y += this.WorldPosition.Y;
            if (!this.mUpPressed)
            {
                Manager.BaseButtonImage.DrawInside(rect, col);
            }
            else
            {
                Manager.BaseButtonPressedImage.DrawInside(rect, col);
            }

            rect = this.mDownButtonRect;
            rect.X += this.WorldPosition.X;
            rect.Y += this.WorldPosition.Y;
            if (!this.mDownPressed)
            {
                Manager.BaseButtonImage.DrawInside(rect, col);
            }
            else
            {
                Manager.BaseButtonPressedImage.DrawInside(rect, col);
            }

            rect = this.mScrollerRegion;
            rect.X += this.WorldPosition.X;
            rect.Y += this.WorldPosition.Y;
            // The track uses the pressed image at a quarter of the RGB with the same alpha, so it
            // looks darker than the buttons.
            Manager.BaseButtonPressedImage.DrawInside(rect, new ColorF(col.R / 4.0f, col.G / 4.0f, col.B / 4.0f, col.A));

            // Drawn after the track so the handle appears on top of it.
            rect = this.mScrollerButtonRect;
            rect.X += this.WorldPosition.X;
            rect.Y += this.WorldPosition.Y;
            if (!this.mScrollerPressed)
            {
                Manager.BaseButtonImage.DrawInside(rect, col);
            }
            else
            {
                Manager.BaseButtonPressedImage.DrawInside(rect, col);
            }
        }

        
        public override bool ReceiveMessage(Widget SourceWidget, UiEventArgs message)
        {
            bool result = base.ReceiveMessage(SourceWidget, message);
            // Recalibrates after every message of any type, so the handle length follows whatever
            // the message changed.
            this.Recalibrate();
            return result;
        }
    }
}
