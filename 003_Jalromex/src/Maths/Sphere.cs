/*
 * Holds a Vector3f position and a float radius as public fields, with no checks on either.
 */
namespace Jalromex.Maths
{
	public class Sphere
	{
		public Vector3f Position;
		public float Radius;
	}
}
