
/*
 * Three precipitation kinds, valued 0 to 2 in declaration order.
 */
namespace Proteus.World
{
	public enum Precipitation
	{
		None,
		Rain,
		Snow
	}
}
