using System.Xml.XPath;
using Jalromex.Maths;
using Jalromex.Debugging;
using Jalromex.Filing;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex;

namespace Proteus.World
{
	/// <summary>
	/// Each distinct set of functions we need for special cases for an animal.
	/// We can't guarantee flexibility for each but if the function isn't initialised
	/// the critter will act assuming there's no special case.
	/// </summary>
	public delegate void TransitionCallback(CritterState state, Critter owner);
	/// <summary>
	/// Called each update while a critter is in a state with its own movement rules.
	/// </summary>
	public delegate void MovementCallback(CritterState state, Critter owner, float timeDelta);
	/// <summary>
	/// Condition check a critter uses to decide whether to act on a special case in its current
	/// state.
	/// </summary>
	public delegate bool CheckCondition(CritterState state, Critter owner);

}
