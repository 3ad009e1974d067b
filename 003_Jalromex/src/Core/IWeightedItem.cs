namespace Jalromex.Core
{
	/// <summary>
	/// Something picked by WwRandom.RoulettePickFromList in proportion to its weight.
	/// </summary>
	public interface IWeightedItem
	{
		float GetWeight();
	}
}
