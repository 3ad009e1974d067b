using System.Collections.Generic;
using Jalromex.AI;
using MonoSource;
using Xunit;

public class CoreTests
{
	[Theory]
	[InlineData(0)]
	[InlineData(77)]
	[InlineData(-2147483648)]
	public void MonoRandomGivesTheFrameworkSequence(int seed)
	{
		MonoRandom ours = new MonoRandom(seed);
		System.Random theirs = new System.Random(seed);
		for (int i = 0; i < 200; i++)
		{
			Assert.Equal(theirs.Next(), ours.Next());
			Assert.Equal(theirs.Next(1000), ours.Next(1000));
			Assert.Equal(theirs.Next(-50, 50), ours.Next(-50, 50));
			Assert.Equal(theirs.NextDouble(), ours.NextDouble());
		}
	}

	class LoggingState : FiniteState<int>
	{
		List<string> mLog;
		int mNext;
		public LoggingState(int name, int next, List<string> log) : base(name) { mNext = next; mLog = log; }
		public override void onEnter() { mLog.Add("enter " + Name); }
		public override void onExit() { mLog.Add("exit " + Name); }
		public override int Update(float time) { return mNext; }
	}

	[Fact]
	public void StateMachineLeavesThenEnters()
	{
		List<string> log = new List<string>();
		FiniteStateMachine<int> fsm = new FiniteStateMachine<int>();
		fsm.AddState(new LoggingState(1, 2, log));
		fsm.AddState(new LoggingState(2, 2, log));
		fsm.Transition(1);
		fsm.Update(0.1f);
		fsm.Update(0.1f);
		Assert.Equal(new[] { "enter 1", "exit 1", "enter 2" }, log);
		Assert.Equal(2, fsm.GetCurrentStateName());
	}
}
