using System.Drawing;

namespace Jalromex.Animationery
{
    /// <summary>
    /// What Animation.FromInitData needs to cut an animation from a sheet of equal cells. Lua
    /// scripts build these too, and Lua cannot leave out optional parameters, so each form is
    /// its own constructor.
    /// </summary>
    public class AnimInitData
    {
        public enum HandlePos
        {
            BottomCentre,
            LowerCentre,
            Centre,
            TopCentre,
            Centred = Centre
        }

        public string mTextureName;
        public Size mSize;
        public int mStartX;
        public int mStartY;
        public int mNumFrames;
        public bool mLooping;
        public HandlePos mHandlePos;

        public AnimInitData(string textureName, Size size, int startX, int startY, int numFrames, bool looping, HandlePos handlePos)
        {
            mTextureName = textureName;
            mSize = size;
            mStartX = startX;
            mStartY = startY;
            mNumFrames = numFrames;
            mLooping = looping;
            mHandlePos = handlePos;
        }

        public AnimInitData(string textureName, Size size, int startX, int startY, int numFrames, bool looping)
            : this(textureName, size, startX, startY, numFrames, looping, HandlePos.BottomCentre)
        {
        }

        /// <summary>
        /// Square cells, size pixels wide and high.
        /// </summary>
        public AnimInitData(string textureName, int size, int startX, int startY, int numFrames, bool looping, HandlePos handlePos)
            : this(textureName, new Size(size, size), startX, startY, numFrames, looping, handlePos)
        {
        }

        public AnimInitData(string textureName, int size, int startX, int startY, int numFrames, bool looping)
            : this(textureName, new Size(size, size), startX, startY, numFrames, looping, HandlePos.BottomCentre)
        {
        }
    }
}
