/*
 * Provides a 3D segment value type with length, point distance, closest point, and sphere and
 * segment tests. The sphere test, DistanceTo and ClosestPointTo use full 3D projection clamped to
 * the ends. The segment tests read only X and Y, so they test the segments as seen on the XY
 * plane.
 */
using System;

namespace Jalromex.Maths
{
    /// <summary>
    /// A 3D Segment class. 
    /// </summary>
    public struct Segment3f
    {
        Vector3f mStart;
        Vector3f mEnd;

        public Vector3f Start
        {
            get
            {
                return mStart;
            }
            set { mStart = value; }
        }

        public Vector3f End
        {
            get { return mEnd; }
            set { mEnd = value; }
        }

        public Segment3f(Vector3f start, Vector3f end)
        {
            mStart = start;
            mEnd = end;
        }

        public Segment3f(Segment3f rhs)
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
                float dz = mEnd.Z - mStart.Z;
                // X, Y and Z all add to the squared length.
                return dx * dx + dy * dy + dz * dz;
            }
        }

        public bool Intersects(Segment3f segment)
        {
            float x, y, d;

            // Only X and Y enter d, x and y, so two segments at different Z still count as
            // crossing when their XY shadows cross. A d near zero, including collinear overlap,
            // gives false.
            d = (End.X - Start.X) * (segment.End.Y - segment.Start.Y) -
                (End.Y - Start.Y) * (segment.End.X - segment.Start.X);
            
            // Lines are parallel.
            if ((float)Math.Abs(d) < 0.0001)
            {
                return false;
            }

            x = ((Start.Y - segment.Start.Y) * (segment.End.X - segment.Start.X) -
                 (Start.X - segment.Start.X) * (segment.End.Y - segment.Start.Y)) / d;

            // x is the fraction along this segment and y the fraction along the other; both in
            // 0..1 means a crossing.
            y = ((Start.Y - segment.Start.Y) * (End.X - Start.X) -
                 (Start.X - segment.Start.X) * (End.Y - Start.Y)) / d;

            if ((x >= 0) && (x <= 1) && (y >= 0) && (y <= 1))
            {
                return true;
            }

            return false;
        }

        public bool Intersects(Segment3f segment, ref Vector3f intersectionPoint)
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
                // Only X and Y are written, both from x along this segment. Z keeps whatever the
                // caller passed in, and nothing is written on false.
                intersectionPoint.X = Start.X + x * (End.X - Start.X);
                intersectionPoint.Y = Start.Y + x * (End.Y - Start.Y);
                return true;
            }

            return false;
        }

        public bool Intersects(Sphere c)
        {
            Vector3f CollisionPoint = new Vector3f(0f, 0f, 0f);
            return Intersects(c, ref CollisionPoint);
        }

        public bool Intersects(Sphere c, ref Vector3f CollisionPoint)
        {
            // Calculate a distance from the centre of c to the segment.
            Vector3f v1 = c.Position - Start;
            Vector3f v2 = End - Start;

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

            // The closest point is written back even when the test fails.
            CollisionPoint = Start + t * v2; // Lerp between Start and End

            Vector3f diff = CollisionPoint - c.Position;

            float distSquared = diff.DotProduct(diff);
            // Squares are compared, so no root is taken, and touching counts as a hit. Segment
            // (0,0,0)-(0,0,10) with a sphere at (0,4,5) of radius 4 gives t 0.5, point (0,0,5),
            // and 16 against 16.
            float radiusSquared = c.Radius * c.Radius;

            // Collision calculation finished, just compare the 
            // two values and you are all done.
            if (distSquared > radiusSquared)
                return false;

            return true;
        }

        public bool Intersects(Plane p, ref Vector3f CollisionPoint)
        {
            return false;
        }

        public float DistanceTo(Vector3f point)
        {
            Vector3f v = End - Start;
            Vector3f w = point - Start;

            // c1 < 0 puts the point before Start, and c2 <= c1 puts it at or past End. A
            // zero-length segment makes both 0 and so measures to End.
            float c1 = w.DotProduct(v);
            if (c1 < 0.0f)
            {
                w = point - Start;
                return w.Length;
            }

            float c2 = v.DotProduct(v);
            if (c2 <= c1)
            {
                w = point - End;
                return w.Length;
            }

            // The checks above leave c1 >= 0 and c2 > c1, so b lies in 0..1 and the divisor is
            // nonzero.
            float b = c1 / c2;
            w = point - (Start + b * v);
            return w.Length;
        }

        public Vector3f ClosestPointTo(Vector3f searchPos)
        {
            // The fraction along the segment, clamped to it; a zero-length segment gives Start.
            float t = ProportionAlongSegment(searchPos);
            t = Math.Max(Math.Min(1.0f, t), 0.0f);
            return Vector3f.Lerp(Start, End, t);
        }

        public float ProportionAlongSegment(Vector3f searchPos)
        {
            float lengthSquared = LengthSquared;
            // Unclamped, so points beyond the ends give values below 0 or above 1; ClosestPointTo
            // clamps it.
            float t = lengthSquared > 0.0f ? (searchPos - Start).DotProduct(End - Start) / lengthSquared : 0.0f;
            return t;
        }
    }
}
