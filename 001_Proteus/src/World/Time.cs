namespace Proteus.World
{
	/// <summary>
	/// A moment of the sky clock: the day count and the hour (0 to 24) within it.
	/// </summary>
	public struct Time
	{
		public int Day;
		public float Hour;

		public Time(int day, float hour)
		{
			Day = day;
			Hour = hour;
		}
	}
}
