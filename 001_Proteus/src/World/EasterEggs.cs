/*
 * Works out seasonal feature flags from a calendar date at construction, keeps them as a bit set
 * that Set can overwrite wholesale from a stored number, and answers membership queries against
 * it.
 */
using System;

namespace Proteus.World
{
	public class EasterEggs
	{
		[Flags]
		public enum PossibleFlags
		{
			None    = 0,
			XmasTree = 1
		}

		public EasterEggs( DateTime date ) {
			mFlags = PossibleFlags.None;
			int month = date.Month;
			int day = date.Day;

			// The window wraps the year boundary, so it is tested as two month checks joined by OR
			// rather than one range comparison.
			bool isChristmas = ( ( month == 12 && day >= 25 ) || ( month == 1 && day <= 6 ) );
			if( isChristmas ) {
				mFlags |= PossibleFlags.XmasTree;
			}
		}

		public void Set( uint data ) {
			mFlags = (PossibleFlags)data;
		}

		/// <summary>
		/// Passing None gives false here, while CheckAll(None) gives true because zero masked with
		/// anything equals zero.
		/// </summary>
		public bool CheckAny( PossibleFlags flags ){
			return ( mFlags & flags ) != 0;
		}

		public bool CheckAll( PossibleFlags flags ) {
			return ( mFlags & flags ) == flags;
		}

		internal uint AsUint() {
			return (uint)mFlags;
		}

		private PossibleFlags mFlags;
	}
}
