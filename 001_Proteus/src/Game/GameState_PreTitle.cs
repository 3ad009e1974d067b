/*
 * Holds the pre-title state for a moment. Update counts calls from zero, and onEnter resets the
 * count. Update returns Title once the count passes 10; until then it returns its own Name so the
 * state stays put.
 */
using Jalromex.Core;

namespace Proteus.Game
{
    public class GameState_PreTitle : GameState
    {
        int mTicksInState = 0;

        public GameState_PreTitle(Jalromex.Core.Game game, ProteusGameStateId name)
            : base(game, name)
        {
        }

        public override void onEnter()
        {
            base.onEnter();
            mTicksInState = 0;
        }

        public override void onExit()
        {
        }

        public override void Render()
        {
        }

        public override ProteusGameStateId Update(float TimeInterval)
        {
            // The post-increment compares the old count, so calls one to eleven see 0 to 10 and
            // stay. The twelfth call returns Title.
            if (mTicksInState++ > 10)
            {
                return ProteusGameStateId.Title;
            }
            return Name;
        }
    }
}
