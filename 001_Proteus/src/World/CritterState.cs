/*
 * Runs one critter state. The With... builder methods set it up once, and then onEnter, Update and
 * onExit drive it as the owner's state machine moves between states. On entry it resets its clock,
 * re-rolls any random timeout and restarts its animation, then sends any group messages, plays its
 * entry sound and fires the start callback. Each Update advances animation beats and movement,
 * then returns the first transition that fires: timeout, then animation loops, then conditions in
 * the order added, then a pending message. If none fires, it returns its own Name to stay. Every
 * sound goes through CueSound, which scales it by distance to the player and a world-wide creature
 * mute factor.
 */
using System.Collections.Generic;
using Jalromex.Animationery;
using Jalromex.AI;

namespace Proteus.World
{


    // A derived FiniteState that keeps track of time spent in state, how to 'animate' its owning critter, and
    // allow conditional transitions
    public class CritterState : FiniteState<Critter.State>
    {
        /// <summary>
        /// False only after WithSleepiness is called; the Awake property exposes it.
        /// </summary>
        private bool mAwake = true;
        /// <summary>
        /// -1 turns the animation-loop transition off, because Update only checks loops when this
        /// is above zero.
        /// </summary>
        private int mNumAnimLoopsUntilTransition = -1;
        /// <summary>
        /// The random range is used only when the maximum is above zero; then
        /// InitTimeUntilTransition rolls mTimeUntilTransition again on every entry.
        /// </summary>
        private float mRandomMinTimeUntilTransition = -1;
        private float mRandomMaxTimeUntilTransition = -1;
        /// <summary>
        /// Seconds in the state before the time transition fires. At -1 or 0 no timeout fires,
        /// because CheckTimeTransition needs a value above zero.
        /// </summary>
        private float mTimeUntilTransition = -1;
        private float mTimeInState;
        private Animation mAnim;
        /// <summary>
        /// An alternative to mAnim. DoneLoops checks mAnim first and uses this only when mAnim is
        /// null.
        /// </summary>
        private DoomAnim mDoomAnimInfo;
        private Critter.State mNextStateAfterAnim;
        /// <summary>
        /// While this holds the enum's default value, Update skips the time transition entirely,
        /// even if a timeout is set.
        /// </summary>
        private Critter.State mNextStateAfterTime;

        /// <summary>
        /// Kept as a list so the conditions stay in insertion order, and the first one that returns
        /// true wins.
        /// </summary>
        private List<KeyValuePair<Critter.State, CheckCondition>> mConditionalTransitions
            = new List<KeyValuePair<Critter.State, CheckCondition>>();
        /// <summary>
        /// Maps message strings to next states. WithMessageTransition uses Dictionary.Add, so
        /// registering the same message twice throws ArgumentException.
        /// </summary>
        private Dictionary<string, Critter.State> mMessageTransitions = new Dictionary<string, Critter.State>();

        
        private bool mSoundAttenuationIs2D;
        private float mSoundAttenuationFactor = 1;
        private MovementCallback mMovementCallback;
        private TransitionCallback mStartEvent;
        private TransitionCallback mExitEvent;
        private string mAnimBeatSoundCue;
        /// <summary>
        /// Holds the value from DoomAnim.Update, and is -1 after RestartAnim. A beat sound is cued
        /// only when it is above zero.
        /// </summary>
        private int mPendingAnimBeat = -1;
        private bool mPlaySongNote;
        private string mSoundCue;
        private bool mSoundCueContinuous;
        private string mBroadcastMessage;
        private string mToNextMessage;
        private Critter mCritter;

        public bool Awake
        {
            get { return mAwake; }
        }

        public float TimeInState
        {
            get { return mTimeInState; }
        }

        /// <summary>
        /// Only meaningful when a timeout is set; for example, a timeout of 3 with 1.2 s in the
        /// state gives 1.8.
        /// </summary>
        public float TimeLeftInState
        {
            get { return mTimeUntilTransition - mTimeInState; }
        }

        public Animation Anim
        {
            get { return mAnim; }
        }

        public DoomAnim DoomAnimInfo
        {
            get { return mDoomAnimInfo; }
        }

        public int PendingAnimBeat
        {
            get { return mPendingAnimBeat; }
        }

        public CritterState(Critter owner, Critter.State stateId) : base(stateId)
        {
            mCritter = owner;
        }

        /// <summary>
        /// The animation is built paused, so it only starts once onEnter calls RestartAnim. A null
        /// aid leaves the state with no animation.
        /// </summary>
        public CritterState(Critter owner, Critter.State stateId, AnimInitData aid) : this(owner, stateId)
        {
            if (aid != null)
            {
                mAnim = Animation.FromInitData(aid);
                mAnim.Pause();
            }
        }

        public CritterState(Critter owner, Critter.State stateId, DoomAnim dai) : this(owner, stateId)
        {
            mDoomAnimInfo = dai;
        }

        public override void onEnter(FiniteState<Critter.State> prevState)
        {
            base.onEnter(prevState);
            // The clock reset and timeout re-roll happen before the start event, so that callback
            // sees TimeInState at 0 and the freshly rolled timeout.
            mTimeInState = 0.0f;
            InitTimeUntilTransition();
            RestartAnim();
            if (mBroadcastMessage != null)
            {
                mCritter.Group.BroadcastMessageFrom(mCritter, mBroadcastMessage);
            }
            if (mToNextMessage != null)
            {
                // The message goes to the group member that GetNext returns for this critter's
                // local id.
                Critter x = mCritter.Group.GetNext(mCritter.LocalId);
                mCritter.Group.SendMessageFrom(mCritter, x, mToNextMessage);
            }
            PlayInitialSound();

            if (mStartEvent != null)
            {
                mStartEvent(this, mCritter);
            }
        }

        /// <summary>
        /// Leaves a fixed timeout from the single-time WithTimeTransition untouched, since it only
        /// acts when a random maximum was set. It also runs during setup, through
        /// SetTimeUntilTransition, so mCritter.World must already be reachable then.
        /// </summary>
        private void InitTimeUntilTransition()
        {
            if (mRandomMaxTimeUntilTransition > 0)
            {
                mTimeUntilTransition = mCritter.World.RNG.RandomInRange(mRandomMinTimeUntilTransition, mRandomMaxTimeUntilTransition);
            }
        }

        public void RestartAnim()
        {
            if (mAnim != null)
            {
                mAnim.Reset();
                mAnim.Play();
            }
            if (mDoomAnimInfo != null)
            {
                mDoomAnimInfo.Reset();
            }
            // Clears any beat left from the previous visit, so PendingAnimBeat reads -1 until the
            // DoomAnim next updates.
            mPendingAnimBeat = -1;
        }

        // The PlaySongNote, if present, is played on enter, not continuously.
        public void PlayInitialSound()
        {
            if (mSoundCue != null)
            {
                CueSound(mSoundCue, 1);
            }

            if (mPlaySongNote)
            {
                float attenuatedVol = MakeAttenuatedVolume(mSoundAttenuationFactor, mSoundAttenuationIs2D);
                // Below 0.01 the note is skipped, but the random billboard flip after it still
                // happens.
                if (attenuatedVol > 0.01f)
                {
                    mCritter.Group.PlayNextSongNote(attenuatedVol);
                }

                // Flip is only used when play song note, otherwise owner handles it
                mCritter.BillboardFlip = mCritter.World.RNG.RandomBool();
            }
           
        }
        
        /// <summary>
        /// The final volume is the attenuated volume times intrinsicVol times the creature mute
        /// factor; for example, 0.5 attenuated, intrinsic 1 and factor 1 gives 0.5. An attenuated
        /// volume of 0.01 or less is not cued at all.
        /// </summary>
        public void CueSound(string cue, float intrinsicVol)
        {
            float attenuatedVol = MakeAttenuatedVolume(mSoundAttenuationFactor, mSoundAttenuationIs2D);
            if (attenuatedVol > 0.01f)
            {
                mCritter.World.AudioManager.Cue(cue, attenuatedVol * intrinsicVol * mCritter.World.DivineAdministrator.mCacheMuteCreatures);
            }
        }

        /// <summary>
        /// Sets the bank index on the audio manager first, so the cue that follows uses that entry.
        /// </summary>
        public void CueSoundFromBank(string cue, float intrinsicVol, int index)
        {
            mCritter.World.AudioManager.SetIndex(cue, index);
            CueSound(cue, intrinsicVol);
        }

        public float MakeAttenuatedVolume(float attenuationFactor, bool attenuate2d = false)
        {
            // With no player this returns 0, which is below the 0.01 threshold, so every sound
            // this state would cue is dropped.
            if (mCritter.World.Player != null)
            {
                return mCritter.World.Player.GetAttenuatedVolume(mCritter.Position, attenuationFactor, attenuate2d);
            }
            return 0.0f;
        }

        /// <summary>
        /// Rewinds to frame 0 and pauses, so an inactive state holds its animation still until it
        /// is entered again.
        /// </summary>
        public override void onExit()
        {
            base.onExit();
            if (mExitEvent != null)
            {
                mExitEvent(this, mCritter);
            }
            if (mAnim != null)
            {
                mAnim.CurrentFrame = 0;
                mAnim.Pause();
            }
        }

        #region Set up transition helpers
        /// <summary>
        /// A fixed timeout. It is not re-rolled on entry, because the random maximum stays at -1.
        /// </summary>
        public CritterState WithTimeTransition(float time, Critter.State nextStateId)
        {
            mTimeUntilTransition = time;
            mNextStateAfterTime = nextStateId;
            return this;
        }

        public CritterState WithSleepiness()
        {
            mAwake = false;
            return this;
        }

        /// <summary>
        /// The first roll happens immediately; each later entry rolls again within minTime to
        /// maxTime.
        /// </summary>
        public CritterState WithTimeTransition(float minTime, float maxTime, Critter.State nextStateId)
        {
            SetTimeUntilTransition(minTime, maxTime);
            mNextStateAfterTime = nextStateId;
            return this;
        }

        private void SetTimeUntilTransition(float minTime, float maxTime)
        {
            mRandomMinTimeUntilTransition = minTime;
            mRandomMaxTimeUntilTransition = maxTime;
            InitTimeUntilTransition();
        }

        /// <summary>
        /// numLoops must be above zero to take effect. The state also needs mAnim or mDoomAnimInfo,
        /// or DoneLoops throws when Update checks it.
        /// </summary>
        public CritterState WithAnimTransition(int numLoops, Critter.State nextStateId)
        {
            mNumAnimLoopsUntilTransition = numLoops;
            mNextStateAfterAnim = nextStateId;
            return this;
        }

        public CritterState WithAnimBeatSounds(string soundcue)
        {
            mAnimBeatSoundCue = soundcue;
            return this;
        }

        public CritterState WithConditionTransition(CheckCondition cond, Critter.State nextStateId)
        {
            mConditionalTransitions.Add(new KeyValuePair<Critter.State, CheckCondition>(nextStateId, cond));
            return this;
        }

        public CritterState WithMessageTransition(string msg, Critter.State nextStateId)
        {
            mMessageTransitions.Add(msg, nextStateId);
            return this;
        }

        internal CritterState WithSoundAttenuation(float attentuation)
        {
            mSoundAttenuationFactor = attentuation;
            return this;
        }

        internal CritterState WithSoundAttenuation2d(float attentuation)
        {
            mSoundAttenuationIs2D = true;
            mSoundAttenuationFactor = attentuation;
            return this;
        }

        internal CritterState WithSound(string soundCue)
        {
            mSoundCue = soundCue;
            return this;
        }

        /// <summary>
        /// The cue plays on entry and again on every Update that does not leave the state.
        /// </summary>
        internal CritterState WithSoundContinuous(string soundCue)
        {
            mSoundCue = soundCue;
            mSoundCueContinuous = true;
            return this;
        }

        internal CritterState WithSongNote()
        {
            mPlaySongNote = true;
            return this;
        }

        internal CritterState WithBroadcast(string msg)
        {
            mBroadcastMessage = msg;
            return this;
        }

        internal CritterState WithMessageToNext(string msg)
        {
            mToNextMessage = msg;
            return this;
        }
      
        internal CritterState WithMovement(MovementCallback mcb)
        {
            mMovementCallback = mcb;
            return this;
        }

        internal CritterState WithStartEvent(TransitionCallback se)
        {
            mStartEvent = se;
            return this;
        }

        internal CritterState WithExitEvent(TransitionCallback ee)
        {
            mExitEvent = ee;
            return this;
        }

        #endregion

        // The 'hook' that defines what happens each update cycle while in the particular state, and how to check
        // for transitions to another state (although an owner may called ImmediateTransition outside this too)
        public override Critter.State Update(float timeInterval)
        {
            // Beat sounds need the DoomAnim, so a state with only mAnim never produces beats.
            if (mDoomAnimInfo != null)
            {
                mPendingAnimBeat = mDoomAnimInfo.Update(timeInterval, mCritter.BugVel.Length);
                if (mAnimBeatSoundCue != null && mPendingAnimBeat > 0)
                {
                    CueSound(mAnimBeatSoundCue, 1.0f);
                }
            }

            if (mMovementCallback != null)
            {
                // Movement runs before the clock advances and before any transition check, so it
                // also runs on the tick the state is left.
                mMovementCallback(this, mCritter, timeInterval);
            }

            // Advanced before the checks, so a 3 s timeout fires on the first tick where the
            // running total passes 3.
            mTimeInState += timeInterval;

            // Checked first, so a timeout beats any animation, condition or message transition
            // that fires on the same tick.
            if (mNextStateAfterTime != default(Critter.State) && CheckTimeTransition())
            {
                return mNextStateAfterTime;
            }

            // m_anim might not be null but have a neg numloop could have condition only anim
            if (mNumAnimLoopsUntilTransition > 0 && DoneLoops(mNumAnimLoopsUntilTransition))
            {
                return mNextStateAfterAnim;
            }

            // Conditions run in insertion order; once one returns true, the rest are not evaluated
            // this tick.
            foreach (KeyValuePair<Critter.State, CheckCondition> ss in mConditionalTransitions)
            {
                CheckCondition cond = ss.Value;
                if (cond(this, mCritter))
                {
                    return ss.Key;
                }
            }

            string msg;
            // A message is taken on every tick that gets this far; if no transition is mapped for
            // it, this code does nothing more with it.
            bool gotMsg = mCritter.ConsumePendingMessage(out msg);
            if (gotMsg)
            {
                Critter.State nextState;
                if (mMessageTransitions.TryGetValue(msg, out nextState))
                {
                    return nextState;
                }
            }

            // Reached only when no transition fired, so a continuous cue repeats on every tick the
            // state is kept.
            if (mSoundCue != null && mSoundCueContinuous)
            {
                CueSound(mSoundCue, 1);
            }

            // otherwise stay in this state. E.g, if condition, then don't transition
            return Name;
        }

        /// <summary>
        /// A non-looping animation that has finished counts as done whatever numLoops is. A
        /// DoomAnim counts as done only once it reports Stopped.
        /// </summary>
        public bool DoneLoops(int numLoops)
        {
            if (mAnim != null)
            {
                if (mAnim.GetNumLoopsPlayed() >= numLoops || (!mAnim.IsLooping() && mAnim.IsFinished()))
                {
                    return true;
                }
            }
            else if (mDoomAnimInfo != null)
            {
                if (mDoomAnimInfo.Stopped)
                {
                    return true;
                }
            }
            else
            {
                throw new System.Exception("Can't have an animation transition in a state with no anim");
            }
            return false;
        }

        public bool CheckTimeTransition()
        {
            // Both comparisons are strict: a zero or negative timeout never fires, and the time in
            // state must exceed the timeout, not just equal it.
            return mTimeUntilTransition > 0 && mTimeInState > mTimeUntilTransition;
        }

        internal CritterState Invisible()
        {
            return this;
        }
    }
}
