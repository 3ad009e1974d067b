using System.Collections.Generic;
using System.Drawing;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;

namespace Jalromex.Debugging
{
    /// <summary>
    /// Debug strings asked for during Update, kept until Render draws them and forgets them. They
    /// are kept only while the game shows its debug graphics, the only time Render runs.
    /// </summary>
    public static class DebugText
    {
        private struct Line
        {
            public string mText;
            public int mX, mY;
            public Color mColor;
        }

        private static BitmapFont mFont;
        private static List<Line> mLines = new List<Line>();

        public static void Init(BitmapFont font)
        {
            mFont = font;
        }

        public static void DrawString(string text, int x, int y)
        {
            DrawString(text, new Point(x, y), Color.White);
        }

        public static void DrawString(string text, Vector2i pos, Color color)
        {
            DrawString(text, new Point(pos.X, pos.Y), color);
        }

        public static void DrawString(string text, Point pos, Color color)
        {
            if (!Game.Instance.ShowDebugGraphics)
                return;
            Line line;
            line.mText = text;
            line.mX = pos.X;
            line.mY = pos.Y;
            line.mColor = color;
            mLines.Add(line);
        }

        public static void Render()
        {
            if (mFont != null)
            {
                foreach (Line line in mLines)
                    mFont.PrintString(line.mText, line.mX, line.mY, line.mColor);
            }
            mLines.Clear();
        }
    }
}
