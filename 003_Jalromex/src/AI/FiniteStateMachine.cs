using System.Collections.Generic;

namespace Jalromex.AI
{
	/// <summary>
	/// States keyed by name; nothing is current until the first Transition or Reset.
	/// </summary>
	public class FiniteStateMachine<T>
	{
		private Dictionary<T, FiniteState<T>> mStates = new Dictionary<T, FiniteState<T>>();
		private FiniteState<T> mCurrentState;

		public Dictionary<T, FiniteState<T>> States { get { return mStates; } }

		public FiniteState<T> CurrentState { get { return mCurrentState; } }

		public void AddState(FiniteState<T> state)
		{
			mStates.Add(state.Name, state);
		}

		public FiniteState<T> GetCurrentState()
		{
			return mCurrentState;
		}

		public T GetCurrentStateName()
		{
			return mCurrentState.Name;
		}

		/// <summary>
		/// Leaves the current state (onExit), then enters the named one (onEnter with the old
		/// state).
		/// </summary>
		public void Transition(T name)
		{
			FiniteState<T> prev = mCurrentState;
			if (prev != null)
				prev.onExit();
			mCurrentState = mStates[name];
			mCurrentState.onEnter(prev);
		}

		/// <summary>
		/// Jumps to the named state without leaving the current one: only onEnter is called.
		/// </summary>
		public void Reset(T name)
		{
			mCurrentState = mStates[name];
			mCurrentState.onEnter(null);
		}

		/// <summary>
		/// Updates the current state and moves to the state it names, if another.
		/// </summary>
		public void Update(float time)
		{
			if (mCurrentState == null)
				return;
			T next = mCurrentState.Update(time);
			if (!EqualityComparer<T>.Default.Equals(next, mCurrentState.Name))
				Transition(next);
		}
	}
}
