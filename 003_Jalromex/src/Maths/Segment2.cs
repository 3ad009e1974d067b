/*
 * Provides a 2D line segment value type with length, direction, and intersection tests against
 * segments, rectangles and circles, plus an exception type for the maths code. The rectangle test
 * is built from the segment test. The circle test, DistanceTo and ClosestPointTo all project a
 * point onto the segment and clamp the result to its ends. The Delta and Direction setters keep
 * Start fixed and move End.
 */
using System;
using System.Drawing;

namespace Jalromex.Maths
{
    /// <summary>
    /// Exception object thrown when something's gone wrong in the Maths
    /// library.
    /// </summary>
    public class MathsException : Exception
    {
        public MathsException(string s) : base(s) { }
    }


    /// <summary>
    /// A 2D Segment class. 
    /// </summary>
    public struct Segment2f
    {
        Vector2f mStart;
        Vector2f mEnd;

        public Vector2f Start
        {
            get
            {
                return mStart;
            }
            set { mStart = value; }
        }

        public Vector2f End
        {
            get { return mEnd; }
            set { mEnd = value; }
        }

        public Segment2f(Vector2f start, Vector2f end)
        {
            mStart = start;
            mEnd = end;
        }

        public Segment2f(Segment2f rhs)
        {
            mStart = rhs.mStart;
            mEnd = rhs.mEnd;
        }

        public float Length
        {
            get
            {
                return (float)Math.Sqrt(LengthSquared);
            }
        }

        public float LengthSquared
        {
            get
            {
                float dx = mEnd.X - mStart.X;
                float dy = mEnd.Y - mStart.Y;
                return dx * dx + dy * dy;
            }
        }

        /// <summary>
        /// Gets the delta between this segment's start to its end point.
        /// </summary>
        public Vector2f Delta
        {
            get
            {
                return mEnd - mStart;
            }
            set
            {
                mEnd = mStart + value;
            }
        }

        /// <summary>
        /// Gets the direction that this segment is pointing in.
        /// </summary>
        public Vector2f Direction
        {
            get
            {
                return (mEnd - mStart).NormalizedVersion();
            }
            set
            {
                // Length is read from the old End before the assignment, so the length is kept; a
                // zero-length segment leaves End on Start.
                mEnd = mStart + value.NormalizedVersion() * Length;
            }
        }

        public bool Intersects(Segment2f segment)
        {
            float x, y, d;

            // d is the 2D cross product of the two direction vectors. It is zero for parallel or
            // collinear segments, so overlapping collinear segments also return false. The 0.0001
            // bound is absolute, not scaled to segment length.
            d = (End.X - Start.X) * (segment.End.Y - segment.Start.Y) -
                (End.Y - Start.Y) * (segment.End.X - segment.Start.X);
            
            // Lines are parallel.
            if ((float)Math.Abs(d) < 0.0001)
            {
                return false;
            }

            // x is the fraction along this segment and y the fraction along the other; both inside
            // 0..1 means the crossing lies on both. For (0,0)-(2,0) against (1,-1)-(1,1), d is 4,
            // x is 0.5 and y is 0.5.
            x = ((Start.Y - segment.Start.Y) * (segment.End.X - segment.Start.X) -
                 (Start.X - segment.Start.X) * (segment.End.Y - segment.Start.Y)) / d;

            y = ((Start.Y - segment.Start.Y) * (End.X - Start.X) -
                 (Start.X - segment.Start.X) * (End.Y - Start.Y)) / d;

            if ((x >= 0) && (x <= 1) && (y >= 0) && (y <= 1))
            {
                return true;
            }

            return false;
        }

        public bool Intersects(Segment2f segment, ref Vector2f intersectionPoint)
        {
            float x, y, d;

            d = (End.X - Start.X) * (segment.End.Y - segment.Start.Y) -
                (End.Y - Start.Y) * (segment.End.X - segment.Start.X);
            
            // Lines are parallel.
            if ((float)Math.Abs(d) < 0.0001)
            {
                return false;
            }

            x = ((Start.Y - segment.Start.Y) * (segment.End.X - segment.Start.X) -
                 (Start.X - segment.Start.X) * (segment.End.Y - segment.Start.Y)) / d;

            y = ((Start.Y - segment.Start.Y) * (End.X - Start.X) -
                 (Start.X - segment.Start.X) * (End.Y - Start.Y)) / d;

            if ((x >= 0) && (x <= 1) && (y >= 0) && (y <= 1))
            {
                // Built from x alone, giving (1, 0) for the example above; on false the point is
                // left untouched.
                intersectionPoint.X = Start.X + x * (End.X - Start.X);
                intersectionPoint.Y = Start.Y + x * (End.Y - Start.Y);
                return true;
            }

            return false;
        }

        /// <summary>
        /// The ends are tested first, using casts that truncate and Rectangle.Contains, which
        /// excludes the right and bottom edges. A segment with both ends outside is then found only
        /// if it crosses one of the four edge segments.
        /// </summary>
        public bool Intersects(Rectangle rect)
        {
            // This is horrendously clunky; but performance is not a big issue.

            // If either end is within the rectangle, we've collided.
            if (rect.Contains((int)Start.X, (int)Start.Y) || rect.Contains((int)End.X, (int)End.Y))
            {
                return true;
            }

            // Now check for line intersection with the sides.
            // Top
            Segment2f l = new Segment2f(new Vector2f(rect.Left, rect.Top), new Vector2f(rect.Right, rect.Top));
            if (Intersects(l))
            {
                return true;
            }

            // Bottom
            l = new Segment2f(new Vector2f(rect.Left, rect.Bottom), new Vector2f(rect.Right, rect.Bottom));
            if (Intersects(l))
            {
                return true;
            }

            // Left
            l = new Segment2f(new Vector2f(rect.Left, rect.Top), new Vector2f(rect.Left, rect.Bottom));
            if (Intersects(l))
            {
                return true;
            }

            // Right
            l = new Segment2f(new Vector2f(rect.Right, rect.Top), new Vector2f(rect.Right, rect.Bottom));
            if (Intersects(l))
            {
                return true;
            }

            return false;
        }

        public bool Intersects(Circle c)
        {
            Vector2f CollisionPoint = new Vector2f(0f, 0f);
            return Intersects(c, ref CollisionPoint);
        }

        public bool Intersects(Circle c, ref Vector2f CollisionPoint)
        {
            // Calculate a distance from the centre of c to the segment.
            Vector2f v1 = c.Position - Start;
            Vector2f v2 = End - Start;

            float normSquared = v2.DotProduct(v2);
            float dot = v1.DotProduct(v2);

            // t is the centre's projection as a fraction of the segment, clamped below to 0..1; a
            // zero-length segment uses Start.
            float t = normSquared > 0.0f ? dot / normSquared : 0.0f;

            if (t < 0.0f)
            {
                t = 0.0f;
            }
            else if (t > 1.0f)
            {
                t = 1.0f;
            }

            // CollisionPoint is written even when the test then fails, and it holds the segment
            // point closest to the centre.
            CollisionPoint = Start + t * v2; // Lerp between Start and End

            Vector2f diff = CollisionPoint - c.Position;

            float distSquared = diff.DotProduct(diff);
            // Squares are compared, so no root is taken, and a distance equal to the radius counts
            // as a hit. For (0,0)-(10,0) and a circle at (5,3) of radius 3, t is 0.5, the point is
            // (5,0) and both squares are 9, so it returns true.
            float radiusSquared = c.Radius * c.Radius;

            // Collision calculation finished, just compare the 
            // two values and you are all done.
            if (distSquared > radiusSquared)
                return false;

            return true;
        }

        public float DistanceTo(Vector2f point)
        {
            Vector2f v = End - Start;
            Vector2f w = point - Start;

            float c1 = w.DotProduct(v);
            // c1 below zero means the point projects before Start. c2 <= c1 means it projects at
            // or past End, which also covers a zero-length segment, where both are 0.
            if (c1 < 0.0f)
            {
                w = point - Start;
                return w.Length;
            }

            // For (0,0)-(4,0) and the point (6,3), c1 is 24 and c2 is 16, so the distance is
            // measured to End: √13.
            float c2 = v.DotProduct(v);
            if (c2 <= c1)
            {
                w = point - End;
                return w.Length;
            }

            float b = c1 / c2;
            w = point - (Start + b * v);
            return w.Length;
        }

        public Vector2f ClosestPointTo(Vector2f searchPos)
        {
            // The fraction along the segment, clamped to it; a zero-length segment gives Start.
            float t = ProportionAlongSegment(searchPos);
            t = Math.Max(Math.Min(1.0f, t), 0.0f);
            return Vector2f.Lerp(Start, End, t);
        }

        public float ProportionAlongSegment(Vector2f searchPos)
        {
            float lengthSquared = LengthSquared;
            // Not clamped: the point (6,3) on (0,0)-(4,0) gives 1.5, and a zero-length segment
            // gives 0.
            float t = lengthSquared > 0.0f ? (searchPos - Start).DotProduct(End - Start) / lengthSquared : 0.0f;
            return t;
        }
    }
}
