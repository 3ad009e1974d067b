using System;

namespace Jalromex.Drawing
{
    /// <summary>
    /// Thrown when something has gone wrong in the drawing library.
    /// </summary>
    public class DrawingException : Exception
    {
        public DrawingException(string s) : base(s) { }
    }
}
