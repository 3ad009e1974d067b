/*
 * Holds one float constant: a quarter turn, in radians.
 */
namespace Proteus.World
{
	public static class MathHelper
	{
		/// <summary>
		/// Computed in double precision, then narrowed to float.
		/// </summary>
		public const float PiOver2 = (float)(System.Math.PI / 2);
	}
}
