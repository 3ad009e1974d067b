/*
 * Holds a sequence of sprite frames cut from one texture and steps through them by elapsed time.
 * Frames come from a regular grid described by AnimInitData (FromInitData) or from an XML file
 * (Load), and Save writes the XML form back. Update adds elapsed milliseconds to mFrameTimer and
 * calls NextFrame once the current frame's duration is exceeded; NextFrame either wraps and counts
 * a loop or stops on the last frame. The Draw, DrawScaled and DrawScaledBatcher overloads all pass
 * through DrawPrepare, which turns a frame's rectangle and handle into destination and source
 * rectangles, and then hand those to the GLSprite or to the Batcher singleton.
 */
using System;
using System.Collections.Generic;

using System.Collections;
using System.Drawing;
using System.Xml;

using SdlDotNet.Graphics;




using Jalromex.Drawing;
using Jalromex.Maths;
using Jalromex.Filing;
using Jalromex.Core;




namespace Jalromex.Animationery
{
    public class Animation
    {
        private string mAnimationName;		
        /// <summary>
        /// Frame objects in playback order, cast back to Frame on every read; mCurrentFrame indexes
        /// into this list.
        /// </summary>
        private ArrayList mFrames = new ArrayList();
        /// <summary>
        /// Null until a texture is loaded; every drawing method returns without drawing while it is
        /// null.
        /// </summary>
        private Surface mSurface;
        private GLSprite mSprite;
        private TextureHandle mTextureHandle;
        public TextureHandle TextureHandle
        {
            get
            {
                return mTextureHandle;
            }
        }

        public enum PlaybackType
        {
            Stopped, 
            Paused,
            Forwards
        };

        /// <summary>
        /// Only Forwards lets Update advance frames; FromInitData switches new animations to
        /// Stopped.
        /// </summary>
        private PlaybackType mPlaybackType = PlaybackType.Forwards;

        /// <summary>
        /// Milliseconds spent on the current frame; Update subtracts the frame's duration when it
        /// advances, so the remainder carries into the next frame.
        /// </summary>
        private int mFrameTimer = 0;
        /// <summary>
        /// Sum of all frame durations, recomputed only by DevUpdate.
        /// </summary>
        private int mDuration;
        private bool mLooping = false;
        /// <summary>
        /// Counts wraps from the last frame back to the first; Load and Save read and write it as
        /// "numloops", and Reset zeroes it.
        /// </summary>
        private int mNumLoops = 0;
        private int mCurrentFrame = 0;
        /// <summary>
        /// Set by NextFrame and cleared at the start of each Update, so it reports whether the most
        /// recent Update moved to another frame.
        /// </summary>
        private bool mFreshFrame = false;
        public bool FreshFrame
        {
            get
            {
                return mFreshFrame;
            }
        }

        /// <summary>
        /// The frame list, surface, sprite and texture handle are assigned by reference, so both
        /// animations share one frame list; adding or deleting frames in either affects the other.
        /// </summary>
        public void CopyFrom(Animation animation)
        {
            mAnimationName = animation.mAnimationName;
            mFrames = animation.mFrames;
            mSurface = animation.mSurface;
            mSprite = animation.mSprite;
            mTextureHandle = animation.mTextureHandle;
            mFrameTimer = animation.mFrameTimer;
            mDuration = animation.mDuration;
            mLooping = animation.mLooping;
            mNumLoops = animation.mNumLoops;
            mCurrentFrame = animation.mCurrentFrame;
            mPlaybackType = animation.mPlaybackType;
            mFreshFrame = animation.mFreshFrame;
        }

        public static Animation FromInitData(AnimInitData initData)
        {
            if (initData != null)
            {
                return FromInitData(
                   initData.mTextureName, initData.mSize, initData.mStartX, initData.mStartY,
                    initData.mNumFrames, initData.mLooping, initData.mHandlePos);
            }
            return null;
        }
		/// <summary>
		/// Cuts numFrames equal-sized cells from a texture, reading left to right and wrapping to
		/// the next row when a cell would start past the texture's width.
		/// </summary>
		public static Animation FromInitData(
            string textureName, Size size, 
            int startX, int startY, int numFrames, bool looping, AnimInitData.HandlePos handlePos
            )
		{
			// For example, textureName "Hero" gives "Resources/bitmaps/hero.png".
			string texfilename = "Resources/bitmaps/" + textureName.ToLower() + ".png";
			Animation anim = new Animation();
            anim.LoadTexture(texfilename);

			// startX and startY count cells, not pixels: with 32x32 cells, startX 2 and startY 1
			// give a first cell at pixel (64, 32).
			int x = startX * size.Width;
			int y = startY * size.Height;

			// The surface is fetched here only to learn the texture width used for row wrapping
			// below.
			TextureHandle th = TextureLoader.Instance.Load(texfilename);
			Surface bmp = TextureLoader.Instance.GetTexture(th);
			int width = bmp.Width;
			for (int f = 0; f < numFrames; ++f)
			{
				Frame frame = new Frame();
				anim.AddFrame(frame);
				// Integer division gives 66 ms per frame, about 15 frames per second.
				frame.duration = 1000 / 15;
				frame.frame = new Rectangle(x, y, size.Width, size.Height);
                // Handle X is minus half the width so the frame centres horizontally on the draw
                // point; DrawPrepare puts the frame's top at y + (handle.Y - height), so Y 0 puts
                // the bottom on the point, height/2 centres it and height puts the top on it.
                switch (handlePos)
                {
                    case AnimInitData.HandlePos.BottomCentre:
                        frame.handle = new Vector2i(-size.Width / 2, 0); break;
                    case AnimInitData.HandlePos.LowerCentre:
                        frame.handle = new Vector2i(-size.Width / 2, size.Height / 4); break;
                    case AnimInitData.HandlePos.Centre:
                        frame.handle = new Vector2i(-size.Width / 2, size.Height / 2); break;
                    case AnimInitData.HandlePos.TopCentre:
                        frame.handle = new Vector2i(-size.Width / 2, size.Height); break;
                }
				frame.movement = new Rectangle(0, 0, 0, 0);
				x += size.Width;
				// With 32-pixel cells on a 128-pixel texture, x goes 64, 96, then 128 wraps to 0
				// on the next row.
				if (x >= width)
				{
					y += size.Height;
					x -= width;
				}
			}
			anim.SetLooping(looping);
            // AddFrame left the current frame on the last cell, so callers normally reset the
            // frame and call Play before use.
            anim.Playback = Animation.PlaybackType.Stopped;
			return anim;
		}
        public void Load(string FileNameRelativePath)
        {            
            // Clears only the frames; name, texture and settings keep their old values when the
            // file lacks those elements.
            mFrames.Clear();
            if (!FileNameRelativePath.EndsWith(".xml"))
                FileNameRelativePath += ".xml";

            XmlDocument doc = new XmlDocument();
            // A null resolver stops the XML loader from fetching external DTDs or entities.
            doc.XmlResolver = null;
            doc.Load(FileNameRelativePath);

            { // load attributes for animation
                XmlNodeList elemList = doc.GetElementsByTagName("animation");
                // If several matching elements exist, the last one's value wins; the same holds
                // for texture and settings below.
                foreach (XmlElement elem in elemList)
                {
                    mAnimationName = elem.GetAttribute("name");
                }
            }
            { // load attributes for texture
                XmlNodeList elemList = doc.GetElementsByTagName("texture");
                foreach (XmlElement elem in elemList)
                {
                    string name = elem.GetAttribute("name");
                    mTextureHandle = TextureLoader.Instance.Load(name);
                    mSurface = TextureLoader.Instance.GetTexture(mTextureHandle);
                    mSprite = TextureLoader.Instance.GetSprite(mTextureHandle);
                }
            }
            { // load attributes for settings
                XmlNodeList elemList = doc.GetElementsByTagName("settings");
                foreach (XmlElement elem in elemList)
                {
                    // Parse throws FormatException when the attribute is absent or not a valid
                    // value, aborting the load after frames were cleared.
                    mLooping = Boolean.Parse(elem.GetAttribute("looping"));
                    mNumLoops = Int32.Parse(elem.GetAttribute("numloops"));
                }
            }


            { // load each frame
                // Frames are added in document order and each AddFrame moves the current frame, so
                // it ends on the last frame loaded.
                XmlNodeList elemList = doc.GetElementsByTagName("frame");
                foreach (XmlElement elem in elemList)
                {
                    Frame frame = new Frame();
                    frame.Deserialise(elem);
                    AddFrame(frame);
                }
            }
        }
        /// <summary>
        /// Writes the animation element with its name, the frames, a texture element and a settings
        /// element, then saves to the given path with ".xml" ensured.
        /// </summary>
        public void Save(string FileNameRelativePath)
        {
            if (FileNameRelativePath.EndsWith(".xml"))
            {
                // For "anims\\walk.xml" the extension is stripped to "anims\\walk", the name
                // attribute becomes "walk", and ".xml" is added back before saving.
                FileNameRelativePath = FileNameRelativePath.Remove(FileNameRelativePath.Length - 4);
            }
            XmlDocument doc = new XmlDocument();
            XmlAttribute attr = null;

            doc.AppendChild(doc.CreateXmlDeclaration("1.0", "", ""));
            XmlElement animationElem = doc.CreateElement("animation");
            doc.AppendChild(animationElem);
            { // animation name attribute
                attr = doc.CreateAttribute("name");
                string str1 = FileNameRelativePath;
                // Only backslashes separate folders here; a path with forward slashes keeps its
                // folders in the name.
                string[] strarr1 = str1.Split('\\');
                attr.Value = strarr1[strarr1.Length - 1];
                doc.DocumentElement.Attributes.Append(attr);
                {
                    FileNameRelativePath += ".xml";
                }
            }
            // frames
            foreach (Frame frame in mFrames)
            {
                frame.Serialise(doc);
            }
            { // texture
                XmlElement texture = doc.CreateElement("texture");
                animationElem.AppendChild(texture);
                { // texture name
                    attr = doc.CreateAttribute("name");
                    attr.Value = mTextureHandle.filename;
                    texture.Attributes.Append(attr);
                }
                { // settings
                    XmlElement settings = doc.CreateElement("settings");
                    animationElem.AppendChild(settings);
                    { // looping
                        attr = doc.CreateAttribute("looping");
                        attr.Value = mLooping.ToString();
                        settings.Attributes.Append(attr);
                    }
                    { // numloops
                        attr = doc.CreateAttribute("numloops");
                        attr.Value = mNumLoops.ToString();
                        settings.Attributes.Append(attr);
                    }

                    { // save to xml file
                        doc.Save(FileNameRelativePath);
                    }
                }
            }
        }

        /// <summary>
        /// Leaves the playback state and FreshFrame untouched, so a stopped animation stays stopped
        /// after Reset.
        /// </summary>
        public void Reset()
        {
            mFrameTimer = 0;
            mCurrentFrame = 0;
            mNumLoops = 0;
        }
        public void Update(int durationInMs)
        {
            mFreshFrame = false;
            if (mPlaybackType == PlaybackType.Paused)
                return;

            if (mPlaybackType == PlaybackType.Stopped)
                return;
            // Both checks run only while playing, so an empty or out-of-range animation can sit
            // paused or stopped without error.
            if (mFrames.Count == 0)
            {
                throw new Exception(String.Format("Zero frames in animation {0}", mAnimationName));
            }
            if (mCurrentFrame >= mFrames.Count)
            {
                throw new Exception(String.Format("Referencing non-existent frame #{0} in animation {1}", mCurrentFrame, mAnimationName));
            }
            // With a 66 ms frame and 60 ms already accumulated, a 16 ms update gives 76, which
            // exceeds 66, leaving 10 ms and moving to the next frame.
            mFrameTimer += durationInMs;
            Frame thisFrame = (Frame)mFrames[mCurrentFrame];
			// The test is strict and advances at most one frame per call, so an update longer than
			// several frame durations still moves only one frame.
			if (mFrameTimer > thisFrame.duration)
			{
				mFrameTimer -= thisFrame.duration;
				NextFrame(false);
			}
        }

        /// <summary>
        /// True after a non-looping animation passes its last frame, after Stop, and for fresh
        /// FromInitData animations that have not been played.
        /// </summary>
        public bool IsFinished()
        {
            return ((int)mPlaybackType == (int)PlaybackType.Stopped);
        }
        public PlaybackType Playback
        {
            set
            {
                mPlaybackType = value;
            }
            get
            {
                return mPlaybackType;
            }
        }
        public void SetLooping(bool looping)
        {
            mLooping = looping;
        }
        public bool IsLooping()
        {
            return mLooping;
        }
        public int GetNumLoopsPlayed()
        {
            return mNumLoops;
        }
        public int CurrentFrame
        {
            get
            {
                return mCurrentFrame;
            }
            // Clamps to 0..Count-1; with no frames the value becomes 0 and then -1.
            set
            {
                mCurrentFrame = value;
                if (mCurrentFrame < 0)
                    mCurrentFrame = 0;
                if (mCurrentFrame >= mFrames.Count)
                    mCurrentFrame = mFrames.Count - 1;
            }
        }
        /// <summary>
        /// Wraps from the first to the last frame only when looping; it never changes the loop
        /// count or FreshFrame.
        /// </summary>
        public void PrevFrame(bool updateTimer)
        {
            if (mCurrentFrame == 0 && mLooping)
            {
                mCurrentFrame = mFrames.Count - 1;
            }
            else if (mCurrentFrame > 0)
                --mCurrentFrame;
            if (updateTimer)
                mFrameTimer = 0;
        }
        /// <summary>
        /// With three frames and looping, index 2 becomes 3, equals Count, so it wraps to 0 and the
        /// loop count rises; without looping playback stops and the index returns to 2.
        /// </summary>
        public void NextFrame(bool updateTimer)
        {
            if (mCurrentFrame < mFrames.Count)
                ++mCurrentFrame;
            if (mCurrentFrame == mFrames.Count)
            {
                if (mLooping)
                { // loop
                    mNumLoops++;
                    mCurrentFrame = 0;
                }
                else
                {   // just stop
                    mPlaybackType = PlaybackType.Stopped;
                    mCurrentFrame = mFrames.Count - 1;
                }
            }
            // Set even when playback has just stopped on the last frame.
            mFreshFrame = true;
            if (updateTimer)
                mFrameTimer = 0;
        }

        public void Play()
        {
            mPlaybackType = PlaybackType.Forwards;
        }

        public void Stop()
        {
            mPlaybackType = PlaybackType.Stopped;
        }

        public bool IsPaused()
        {
            return mPlaybackType == PlaybackType.Paused;
        }
        public void Pause()
        {
            mPlaybackType = PlaybackType.Paused;
        }
        /// <summary>
        /// Does nothing unless paused, so it never restarts a stopped animation; Play does that.
        /// </summary>
        public void Unpause()
        {
            if (mPlaybackType == PlaybackType.Paused)
                mPlaybackType = PlaybackType.Forwards;
        }

        /// <summary>
        /// The ArrayList indexer throws ArgumentOutOfRangeException when the list is empty or the
        /// index is out of range.
        /// </summary>
        public Frame GetCurrentFrame()
        {
            return (Frame)mFrames[mCurrentFrame];
        }
        public Frame GetFrame(int index)
        {
            return (Frame)mFrames[index];
        }
        public int GetNumFrames()
        {
            return mFrames.Count;
        }
        public void LoadTexture(string RelativePath)
        {
            string absPath = RelativePath;
            mTextureHandle = TextureLoader.Instance.Load(absPath);
            mSurface = TextureLoader.Instance.GetTexture(mTextureHandle);
            mSprite = TextureLoader.Instance.GetSprite(mTextureHandle);
        }
        public string GetTextureName()
        {
            return mTextureHandle.filename;
        }
        public void AddFrame(Frame frame)
        {
            mFrames.Add(frame);
            // Adding a frame makes it the current one.
            mCurrentFrame = mFrames.Count - 1;
        }
        /// <summary>
        /// Keeps the current index on the same frame where possible: with current 3, deleting index
        /// 1 gives 2; deleting the current frame itself moves to the one before it, clamped to 0.
        /// </summary>
        public void DeleteFrame(int index)
        {
            mFrames.RemoveAt(index);
            if (mCurrentFrame >= index)
                --mCurrentFrame;
            if (mCurrentFrame < 0)
                mCurrentFrame = 0;
        }
        /// <summary>
        /// An out-of-range index is clamped to 0..Count, so a large index appends; the inserted
        /// frame becomes current.
        /// </summary>
        public void InsertFrameBefore(int index, Frame frameToInsert)
        {
            if (index > mFrames.Count)
                index = mFrames.Count;
            if (index < 0)
                index = 0;
            mFrames.Insert(index, frameToInsert);
            mCurrentFrame = index;
        }

        /// <summary>
        /// These overloads fill in the current frame, no destination and scale 1, ending in the
        /// full DrawScaled.
        /// </summary>
        public void Draw(int x, int y, bool flipX, System.Drawing.Color color)
        {
            Draw(x, y, null, flipX, color);
        }
        public void Draw(int x, int y, Surface destination, bool flipX, Color color)
        {
            Draw(x, y, mCurrentFrame, destination, flipX, color);
        }
        public void Draw(int x, int y, int frameNumber, bool flipX, Color color)
        {
            Draw(x, y, frameNumber, null, flipX, color);
        }
        public void Draw(int x, int y, int frameNumber, Surface destination, bool flipX, Color color)
        {
            DrawScaled(x, y, frameNumber, destination, 1.0f, flipX, color);
        }
        public void DrawScaled(int x, int y, float scale, bool flipX, Color color)
        {
            DrawScaled(x, y, null, scale, flipX, color);
        }
        public void DrawScaled(int x, int y, Surface destination, float scale, bool flipX, Color color)
        {
            DrawScaled(x, y, CurrentFrame, destination, scale, flipX, color);
        }
        public void DrawScaled(int x, int y, int frameNumber, float scale, bool flipX, Color color)
        {
            DrawScaled(x, y, frameNumber, null, scale, flipX, color);
        }
        public void DrawScaled(int x, int y, int frameNumber, Surface destination, float scale, bool flipX, Color color)
        {
            if (mSurface == null)
                return;
            Rectangle destrect, sourcerect;
            DrawPrepare(x, y, frameNumber, scale, flipX, out destrect, out sourcerect);

			// Horizontal flipping is already encoded in sourcerect by DrawPrepare, so the sprite
			// is given no flip flags.
			mSprite.Draw(sourcerect, destrect, color, false, false, 0);
        }

        /// <summary>
        ///   Apply to your batcher.
        /// </summary>
        public void DrawScaledBatcher(int x, int y, float z, float scale, bool flipX, bool flipY, Color color)
        {
            DrawScaledBatcher(x, y, z, mCurrentFrame, scale, flipX, flipY, color);
        }
        /// <summary>
        ///   Apply to your batcher.
        /// </summary>
        public void DrawScaledBatcher(int x, int y, float z, int frameNumber, float scale, bool flipX, bool flipY, Color color)
        {
            if (mSurface == null)
                return;
            Rectangle destrect, sourcerect;
            DrawPrepare(x, y, frameNumber, scale, flipX, out destrect, out sourcerect);
            // flipX travels in the negative-width source rectangle, while flipY is passed to the
            // batcher as a flag.
            Batcher.Instance.Blit(mTextureHandle, sourcerect, destrect, z, color, scale, false, flipY, 0);

        }

        /// <summary>
        ///   Warning: due to a bug in SDL, do not use this for opengl.
        /// </summary>
        public void DrawScaledBatcher(int x, int y, int frameNumber, Surface destination, float scale, bool flipX, bool flipY, Color color)
        {
            // Draws at z 1 through the batcher; the destination argument is not passed on.
            DrawScaledBatcher(x, y, 1f, frameNumber, scale, flipX, flipY, color);
        }

        /// <summary>
        /// A 32x32 frame with handle (-16, 0) drawn at (100, 200) scale 1 gets destrect (84, 168,
        /// 32, 32), so its bottom-centre sits on the point; flipped, left is 100 + 16 - 32 = 84,
        /// mirroring the handle about x.
        /// </summary>
        public void DrawPrepare(int x, int y, int frameNumber, float scale, bool flipX, out Rectangle destrect, out Rectangle sourcerect)
        {
            Frame thisFrame = GetFrame(frameNumber);
            if (flipX)
                destrect = new Rectangle(x - (int)(thisFrame.handle.X * scale) - (int)(thisFrame.frame.Width * scale), y + (int)((thisFrame.handle.Y - thisFrame.frame.Height) * scale), (int)(thisFrame.frame.Width*scale), (int)(thisFrame.frame.Height * scale));
            else
                destrect = new Rectangle(x + (int)(thisFrame.handle.X * scale), y + (int)((thisFrame.handle.Y - thisFrame.frame.Height) * scale), (int)(thisFrame.frame.Width*scale),(int)( thisFrame.frame.Height * scale));
            sourcerect = thisFrame.frame;
            if (flipX)
            {
                // Starting at the right edge with negative width makes the source be read right to
                // left, for example (64, 0, 32, 32) becoming (96, 0, -32, 32).
                sourcerect.X += sourcerect.Width;
                sourcerect.Width = -sourcerect.Width;
            }
        }
        /// <summary>
        /// Three frames of 66 ms give mDuration 198.
        /// </summary>
        public void DevUpdate()
        {
            mDuration = 0;
            foreach (Frame frame in mFrames)
            {
                mDuration += frame.duration;
            }
        }
        public void SetRandomFrame(WwRandom rng)
        {
            // Whatever the generator returns passes through the CurrentFrame setter, which clamps
            // it to a valid index.
            this.CurrentFrame = rng.Next(this.GetNumFrames());
        }

    }
}
