/*
 * Holds a Vector2f position and a float radius as public fields, with no checks on either.
 */
namespace Jalromex.Maths
{
	public class Circle
	{
		public Vector2f Position;
		public float Radius;
	}
}
