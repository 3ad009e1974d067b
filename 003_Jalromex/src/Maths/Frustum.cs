/*
 * Holds the six clipping planes of a view volume taken from a matrix, and tests points against
 * them. GenerateFrom must run before Contains, ContainsXY or the bound queries, because the
 * constructor leaves every plane as a default Plane.
 */
using System;

namespace Jalromex.Maths
{
    public class Frustum
	{
		public Plane[] Planes = new Plane[6];

		/// <summary>
		/// These indices follow the order in which GenerateFrom fills Planes.
		/// </summary>
		const int Left = 0;
		const int Right = 1;
		const int Top = 2;
		const int Bottom = 3;
		const int Near = 4;
		const int Far = 5;

		public Frustum()
		{
			for (int i = 0; i < 6; i++)
				Planes[i] = new Plane();
		}

		/// <summary>
		/// Each plane is the matrix's fourth column plus or minus one of the first three, read down
		/// rows 0 to 3. The planes are not normalised, so Side returns a scaled distance and only
		/// its sign is used.
		/// </summary>
		public void GenerateFrom(Matrix pm)
		{
			/*Left clipping plane*/
			Planes[0].a = pm[0, 3] + pm[0, 0];
			Planes[0].b = pm[1, 3] + pm[1, 0];
			Planes[0].c = pm[2, 3] + pm[2, 0];
			Planes[0].d = pm[3, 3] + pm[3, 0];

			/*Right clipping plane*/
			Planes[1].a = pm[0, 3] - pm[0, 0];
			Planes[1].b = pm[1, 3] - pm[1, 0];
			Planes[1].c = pm[2, 3] - pm[2, 0];
			Planes[1].d = pm[3, 3] - pm[3, 0];

			/*Top clipping plane*/
			Planes[2].a = pm[0, 3] + pm[0, 1];
			Planes[2].b = pm[1, 3] + pm[1, 1];
			Planes[2].c = pm[2, 3] + pm[2, 1];
			Planes[2].d = pm[3, 3] + pm[3, 1];

			/*Bottom clipping plane*/
			Planes[3].a = pm[0, 3] - pm[0, 1];
			Planes[3].b = pm[1, 3] - pm[1, 1];
			Planes[3].c = pm[2, 3] - pm[2, 1];
			Planes[3].d = pm[3, 3] - pm[3, 1];

			/*Near clipping plane*/
			Planes[4].a = pm[0, 3] + pm[0, 2];
			Planes[4].b = pm[1, 3] + pm[1, 2];
			Planes[4].c = pm[2, 3] + pm[2, 2];
			Planes[4].d = pm[3, 3] + pm[3, 2];

			/*Far clipping plane*/
			Planes[5].a = pm[0, 3] - pm[0, 2];
			Planes[5].b = pm[1, 3] - pm[1, 2];
			Planes[5].c = pm[2, 3] - pm[2, 2];
			Planes[5].d = pm[3, 3] - pm[3, 2];
		}

		public bool Contains(Vector3f v)
		{
			for (int i=0;i<6;i++)
			{
				// A negative side on any plane puts the point outside; a point lying exactly on a
				// plane counts as inside.
				if (Planes[i].Side(v)<0)
					return false;
			}
			return true;
		}

		public bool ContainsXY(Vector3f v)
		{
			// Only the left, right, top and bottom planes are checked, so near and far depth is
			// ignored.
			for (int i = 0; i < 4; i++)
			{
				if (Planes[i].Side(v) < 0)
					return false;
			}
			return true;
		}

		public void GetXBounds(float y, float z, ref float x1, ref float x2)
		{
			float x_left = Planes[Left].GetX(y, z);
			float x_right = Planes[Right].GetX(y, z);
			// Min and Max order the two results so x1 never exceeds x2, whichever plane lies on
			// which side.
			x1 = Math.Min(x_left, x_right);
			x2 = Math.Max(x_left, x_right);
		}

		public void GetYBounds(float x, float z, ref float y1, ref float y2)
		{
			float y_top = Planes[Top].GetY(x, z);
			float y_bottom = Planes[Bottom].GetY(x, z);
			y1 = Math.Min(y_top, y_bottom);
			y2 = Math.Max(y_top, y_bottom);
		}
	}
}
