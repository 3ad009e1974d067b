using System;
using System.Drawing;
using Jalromex.Maths;
using Jalromex.Animationery;

namespace Proteus.World
{
    /// <summary>
    /// Steps frame-by-frame sprite animation with three rows of frames chosen by view angle: 0
    /// head-on, 1 angled, 2 side.
    /// </summary>
    public class DoomAnim
    {
        Vector2i[] mStartFrame = new Vector2i[3];
        int mCurrentAnimFrame;
        int mNumFrames;
        float mFrameTime;
        float mTimeUntilNextFrame;
        Vector2i mFrameSize;
        bool mLooping;
        bool mReversed;
        int[] mBeats;
        protected bool mVelocityBasedAnimSpeed;
        protected float mBaseSpeed;

        bool mStopped;
        public bool Stopped { get { return mStopped; } }

        /// <summary>
        /// Construct an animation where the frames have the same width and height and are laid out left-to-right, top-to-bottom in a grid
        /// </summary>
        /// <param name="numFrames">The total number of frames in , continuing onto the next row as necessary</param>
        /// <param name="frameSize">The width and height of a frame</param>
        /// <param name="frameTime">The time between frames in seconds</param>
        public DoomAnim(int numFrames, int frameSize, Vector2i sideFrame, float frameTime, bool looping = false)
            : this(numFrames, new Vector2i(frameSize, frameSize), sideFrame, sideFrame + new Vector2i(0, 1), sideFrame + new Vector2i(0, 2), frameTime, looping)
        {

        }

        /// <summary>
        /// The angled and head-on rows default to the one and two rows below the side row.
        /// </summary>
        public DoomAnim(int numFrames, Vector2i frameSize, Vector2i sideFrame, float frameTime, bool looping)
            : this(numFrames, frameSize, sideFrame, sideFrame + new Vector2i(0, 1), sideFrame + new Vector2i(0, 2), frameTime, looping)
        {

        }


        public DoomAnim(int numFrames, int frameSize, Vector2i sideFrame, Vector2i angledFrame, Vector2i headOnFrame, float frameTime, bool looping)
            : this(numFrames, new Vector2i(frameSize, frameSize), sideFrame, angledFrame, headOnFrame, frameTime, looping)
        {

        }
        /// <summary>
        /// Construct an animation where the frames have the same width and height and are laid out left-to-right, top-to-bottom in multiple grids
        /// </summary>
        /// <param name="numFrames">The total number of frames in one grid, continuing onto the next row as necessary</param>
        /// <param name="frameSize">The width and height of a frame</param>
        /// <param name="frameTime">The time between frames in seconds</param>
        public DoomAnim(int numFrames, Vector2i frameSize, Vector2i sideFrame, Vector2i angledFrame, Vector2i headOnFrame, float frameTime, bool looping)
        {
            mLooping = looping;
            mFrameSize = frameSize;
            mNumFrames = numFrames;
            mFrameTime = frameTime;
            mStartFrame[0] = headOnFrame;
            mStartFrame[1] = angledFrame;
            mStartFrame[2] = sideFrame;
            Reset();
        }

        public void Reset()
        {
            mTimeUntilNextFrame = 0.0f;
            // -1 means no frame shown yet; the first Update advances to frame 0 straight away
            // because the timer starts at zero.
            mCurrentAnimFrame = -1;
            mStopped = false;
        }

        public int Update(float timeDelta, float movementSpeed)
        {
            int evt = -1;

            if (!mStopped)
            {
                if (mVelocityBasedAnimSpeed)
                {
                    // The animation speeds up with movement, e.g. moving at twice mBaseSpeed plays
                    // twice as fast. mBaseSpeed must not be zero.
                    timeDelta = timeDelta * (movementSpeed / mBaseSpeed);
                }

                mTimeUntilNextFrame -= timeDelta;

                if (mTimeUntilNextFrame < 0)
                {
                    // Adds to the leftover time rather than resetting, so the timing error does
                    // not build up; at most one frame advances per call.
                    mTimeUntilNextFrame += mFrameTime;
                    mCurrentAnimFrame++;

                    if (mCurrentAnimFrame >= mNumFrames)
                    {
                        if (mLooping) { mCurrentAnimFrame = 0; }
                        else
                        {
                            // A non-looping animation holds its last frame and stops.
                            mCurrentAnimFrame = mNumFrames - 1;
                            mStopped = true;
                        }
                    }

                    if (mBeats != null && !mStopped)
                    {
                        // mBeats needs one entry per frame; returned as an event id for the new
                        // frame, -1 when no frame changed.
                        evt = mBeats[mCurrentAnimFrame];
                    }
                }
            }

            return evt;
        }

        public Rectangle GetFrame(int angle)
        {
            Vector2i frame = mStartFrame[angle];
            if (mReversed)
            {
                // Counts back from the end of the row, e.g. with 4 frames, frame 0 shows column
                // +3.
                frame.X = frame.X + (mNumFrames - Math.Max(0, mCurrentAnimFrame)) - 1;
            }
            else
            {
                // Max(0, ...) shows the first frame before the first Update.
                frame.X = frame.X + Math.Max(0, mCurrentAnimFrame);
            }

            return new Rectangle(frame.X * mFrameSize.X, frame.Y * mFrameSize.Y, mFrameSize.X, mFrameSize.Y);
        }

        internal DoomAnim Reverse()
        {
            mReversed = true;
            return this;
        }

        internal DoomAnim WithBeats(params int[] beats)
        {
            mBeats = beats;
            return this;
        }

        public DoomAnim WithVelocityBasedAnimSpeed(float baseMoveSpeed)
        {
            this.mVelocityBasedAnimSpeed = true;
            mBaseSpeed = baseMoveSpeed;
            return this;
        }
    }
}
