/*
 * Two delegate shapes for player states: a movement callback that returns the next
 * PlayerObject.State, and a transition callback with no result.
 */
using Jalromex.Maths;
using Jalromex.Debugging;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.AI;

namespace Proteus.World
{
    internal delegate PlayerObject.State PlayerMovementCallback(PlayerState state, float timeDelta);
    internal delegate void PlayerTransitionCallback(PlayerState state);
}
