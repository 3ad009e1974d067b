/*
 * Wraps one player state as a finite-state entry whose behaviour comes from delegates passed to
 * the constructor. Entering resets the time counter and then runs the enter callback, exiting runs
 * the exit callback, and each Update asks the movement callback which state comes next.
 */
using Jalromex.AI;

namespace Proteus.World
{
    class PlayerState : FiniteState<PlayerObject.State>
    {
        PlayerMovementCallback mPlayerMCB;
        PlayerTransitionCallback mEnterCB;
        PlayerTransitionCallback mExitCB;
        float mTimeInState;
        public float TimeInState { get { return mTimeInState; } }

        public PlayerState(PlayerObject.State state, PlayerMovementCallback player, PlayerTransitionCallback enter, PlayerTransitionCallback exit) :
            base(state)
        {
            mPlayerMCB = player;
            mEnterCB = enter;
            mExitCB = exit;
        }

        bool mEnableNormalAudio = true;
        public bool EnableNormalAudio
        {
            get
            {
                return mEnableNormalAudio;
            }
            set
            {
                mEnableNormalAudio = value;
            }
        }

        public override void onEnter()
        {
            base.onEnter();

            mTimeInState = 0;
            if (mEnterCB != null)
                mEnterCB(this);
        }

        public override void onExit()
        {
            base.onExit();
            if (mExitCB != null)
                mExitCB(this);
        }

        public override PlayerObject.State Update(float time)
        {
            // Time is added before the callback runs, so the callback sees TimeInState including
            // this tick; the movement callback has no null check and must be supplied.
            mTimeInState += time;
            return mPlayerMCB(this, time);
        }
    }
}
