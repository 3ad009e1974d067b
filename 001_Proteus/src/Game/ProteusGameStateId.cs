/*
 * Identifies the three states the game registers; PreTitle is where it starts.
 */
namespace Proteus.Game
{
    public enum ProteusGameStateId
    {
        PreTitle = 0,
        Title = 1,
        RtWorld = 2
    }
}
