/*
 * Holds one placed circle for circle packing and answers overlap questions against candidate
 * circles, points and pairs of circles. Intersects and IntersectsOrTouches subtract a tolerance
 * from the radius sum. FindTouchingCirclePoints finds where a new circle of a given radius could
 * sit touching both this circle and another one.
 */
using System;
using System.Collections.Generic;

using Jalromex.Maths;


namespace Tianxia.Model.Builder
{
    /// <summary>
    /// This class is used in the circle-packing model-generation algorithm.
    /// </summary>
    public class CirclePackItem
    {
        public static float mTolerance = 0.01f;

        private Boolean mLive;
        private Vector2f mPos;
        private float mRadius;

        public Boolean Live
        {
            get { return mLive; }
            set { mLive = value; }
        }

        public Vector2f Pos
        {
            get { return mPos; }
        }

        public float Radius
        {
            get { return mRadius; }
        }

        public CirclePackItem(Vector2f pos, float radius)
        {
            mPos = pos;
            mRadius = radius;
            mLive = true;
        }

        /// <summary>
        /// Subtracting the tolerance lets circles overlap slightly without counting: with radii 2
        /// and 3 and tolerance 0.01, they intersect only when the centres are closer than 4.99.
        /// </summary>
        internal bool Intersects(Vector2f pos, float radius, float tolerance)
        {
            float dist = DistToCentre(pos);
            return dist < this.Radius + radius - tolerance;
        }

        /// <summary>
        /// Same test using &lt;=, so centres exactly (radius sum - tolerance) apart also count.
        /// </summary>
        internal bool IntersectsOrTouches(Vector2f pos, float radius, float tolerance)
        {
            float dist = DistToCentre(pos);
            return dist <= this.Radius + radius - tolerance;
        }

        private float DistToCentre(Vector2f pos)
        {
            Vector2f VectBetweenCenters = this.Pos - pos;
            float dist = VectBetweenCenters.Length;
            return dist;
        }

        /// <summary>
        /// The point is treated as a zero-radius circle, so it counts as inside when it is closer
        /// than Radius - tolerance to the centre.
        /// </summary>
        internal bool ContainsPoint(int x, int y, float tolerance)
        {
            return Intersects(new Vector2f(x, y), 0, tolerance);
        }

        internal List<Vector2f> FindTouchingCirclePoints(CirclePackItem otherCircle, float newCircleRadius)
        {
            //NOTE: Simplified variable names in order to avoid large equation strings

            Vector2f centre0 = this.Pos;
            float x0 = centre0.X;
            float y0 = centre0.Y;
            float r0 = this.Radius + newCircleRadius; //Takes the new circle's radius into account

            Vector2f centre1 = otherCircle.Pos;
            float x1 = centre1.X;
            float y1 = centre1.Y;
            float r1 = otherCircle.Radius + newCircleRadius; //Takes the new circle's radius into account

            // When d is 0 and the inflated radii differ, the containment test returns empty first,
            // so the throw fires only for identical inflated circles.
            float d = centre0.DistanceTo(centre1);

            // non intersecting
            if (d > r0 + r1)
                return new List<Vector2f>(); //Empty

            // One circle within other
            if (d < (float)Math.Abs(r0 - r1))
                return new List<Vector2f>(); //Empty

            // coincident circles
            if (d == 0 && r0 == r1)
                throw new Exception("Circles are coincident");

            //Gather results
            List<Vector2f> results = new List<Vector2f>();

            // a is the distance from centre0 along the centre line to the chord between the
            // intersections, and h is half that chord. For centres (0,0) and (4,0), radii 1 and 1,
            // and new radius 1: r0 = r1 = 2, d = 4, a = 2, h = 0, so both results are (2,0).
            float r0_2 = r0 * r0;
            float r1_2 = r1 * r1;
            float a = (r0_2 - r1_2 + d * d) / (2 * d);
            float h = (float)Math.Sqrt(r0_2 - a * a);


            Vector2f P2 = centre0 + (centre1 - centre0) * a / d;
            float x3 = P2.X;
            float y3 = P2.Y;

            // The two points lie on either side of the centre line, offset perpendicular to it by
            // h; when h is 0 they coincide and the list holds the same point twice.
            float x4a = x3 + (y1 - y0) * h / d;
            float y4a = y3 - (x1 - x0) * h / d;
            results.Add(new Vector2f(x4a, y4a));

            float x4b = x3 - (y1 - y0) * h / d;
            float y4b = y3 + (x1 - x0) * h / d;
            results.Add(new Vector2f(x4b, y4b));

            return results;
        }

    }
}
