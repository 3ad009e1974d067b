/*
 * Lists the statuses a pathfinding request can report, through to completion.
 */
namespace Jalromex.AI
{
	public enum PathStatus
	{
		Created,
		Pending,
		Processing,
		CompletedSuccess,
		CompletedFailure,
		NotFound
	}
}
