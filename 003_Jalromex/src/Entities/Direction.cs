namespace Jalromex.Entities
{
	/// <summary>
	/// The direction a hit lands from.
	/// </summary>
	public enum Direction
	{
		NONE
	}
}
