namespace Proteus.World
{
	/// <summary>
	/// Season ids as GameWorld.CurrentSeason holds them (0 to 3, then round again); Season,
	/// EdSeason and GameWorld.Season spell the same values. The Lovebird reads the year by its own
	/// names: it flies in with summer, leaves in autumn and is away through the winter, when the
	/// player ascends.
	/// </summary>
	public static class Seasons
	{
		public const int Spring = 0;
		public const int Summer = 1;
		public const int Autumn = 2;
		public const int Winter = 3;

		public const int Flying = Summer;
		public const int Snow = Autumn;
		public const int Ascend = Winter;
		/// <summary>No season has this id.</summary>
		public const int Never = -1;
	}

	public enum Season
	{
		Spring = Seasons.Spring,
		Summer = Seasons.Summer,
		Autumn = Seasons.Autumn,
		Winter = Seasons.Winter,
	}

	public enum EdSeason
	{
		Summer = Seasons.Summer,
	}
}
