/*
 * AuroraElement is a mutable struct, so copies carry separate fields; EndingEvent fixes three
 * values.
 */
using Jalromex.Maths;
using System.Xml.XPath;

namespace Proteus.World
{
    struct AuroraElement
    {
        public Vector3f mPos;
        public float mX;
        public float mHeight;
        public float mEndFade;
    }

    internal enum EndingEvent
    {
        Stars = 0,
        Aurora = 1,
        Meteors = 2
    }
}
