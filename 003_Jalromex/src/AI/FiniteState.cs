namespace Jalromex.AI
{
	/// <summary>
	/// One state of a FiniteStateMachine, known by its name.
	/// </summary>
	public class FiniteState<T>
	{
		private T mName;

		public T Name { get { return mName; } }

		public FiniteState(T name)
		{
			mName = name;
		}

		/// <summary>
		/// Called by the machine on entry; prev is the state left, or null on a Reset or the first
		/// transition. Calls onEnter().
		/// </summary>
		public virtual void onEnter(FiniteState<T> prev)
		{
			onEnter();
		}

		public virtual void onEnter()
		{
		}

		public virtual void onExit()
		{
		}

		/// <summary>
		/// Returns the name of the state to go to next; returning Name stays.
		/// </summary>
		public virtual T Update(float time)
		{
			return mName;
		}
	}
}
