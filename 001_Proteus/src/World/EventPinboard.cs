/*
 * Holds short-lived positional events that agents post and poll. AddEvent pins an event with a
 * lifetime and an emitter id, and Update counts lifetimes down and removes expired events.
 * ListenForEvent averages the positions of matching events within range of the tester. An event
 * lasts until an Update whose accumulated time uses up its lifetime; the default lifetime is 0.05.
 */
using System.Collections.Generic;
using Jalromex.Maths;

namespace Proteus.World
{
	public class EventPinboard
	{
		public enum EvType
		{
			Scary,
		}
		
		private class Event
		{
			private	EvType		mEvType;
			private float		mTimeLeft;
			private Vector3f	mPos;
			private int			mEmitterId;
			
			public Event(EvType type, Vector3f pos, float lifetime, int emitterId)
			{
				mEvType = type;
				mPos = pos;
				mTimeLeft = lifetime;
				mEmitterId = emitterId;
			}
			
			/// <summary>
			/// Ignores the tester's own events and events of other types. With flat set, height is
			/// ignored. Squared distances are compared, and anything within 0.1 of the tester is
			/// excluded along with anything beyond range.
			/// </summary>
			public bool InRange(out Vector3f eventPos, Vector3f testPos, float range, EvType testType, bool flat, int testerId)
			{
				if (testerId == mEmitterId)
				{
					eventPos = Vector3f.Zero;
					return false;
				}
				
				if (mEvType != testType)
				{
					eventPos = Vector3f.Zero;
					return false;
				}
				
				Vector3f	distVec = mPos - testPos;
				if (flat)
				{
					distVec.Z = 0;
				}
				
				float	distSq = distVec.LengthSquared;
				
				if (distSq > 0.01f && distSq < (range * range))
				{
					eventPos = mPos;
					return true;
				}
				
				eventPos = Vector3f.Zero;
				return false;
			}
			
			public bool	TickDown(float deltaTime)
			{
				mTimeLeft -= deltaTime;
				// Returns true once the time left reaches zero or goes below it.
				return (mTimeLeft <= 0);
			}
		}
		
		private List<Event>	mEvents;
		
		public		EventPinboard()
		{
			mEvents = new List<Event>();
		}
		
		public void AddEvent(Vector3f pos, float lifetime, EvType type, int emitterId)
		{
			mEvents.Add(new Event(type, pos, lifetime, emitterId));
		}
		
		public void Update(float timeDelta)
		{
			// Walking backwards lets RemoveAt drop entries without skipping the one that slides
			// into place.
			for (int i = mEvents.Count-1; i >= 0; i--)
			{
				bool	remove = mEvents[i].TickDown(timeDelta);
				
				if (remove)
				{
					mEvents.RemoveAt(i);
				}
			}
		}
		
		/// <summary>
		/// Returns the average position of the event, if there is one
		/// </summary>
		public bool ListenForEvent(out Vector3f eventPos, Vector3f testPos, float range, EvType type, bool flat, int myId)
		{
			eventPos = Vector3f.Zero;
			
			int	foundCount = 0;
			
			for (int i = 0; i < mEvents.Count; i++)
			{
				Vector3f	res;
				bool	eventPresent = mEvents[i].InRange(out res, testPos, range, type, flat, myId);
				
				if (eventPresent)
				{
					foundCount++;
					eventPos += res;
				}
			}
			
			if (foundCount > 0)
			{
				// The positions are averaged. For example, events at (0,0,0) and (4,2,0) give
				// (2,1,0). When nothing is found, eventPos stays zero.
				eventPos /= foundCount;
				return true;
			}
			else
			{
				return false;
			}
		}

		internal void AddEvent(Vector3f pos, EvType evType, int emitterId)
		{
			// Default
			AddEvent (pos, 0.05f, evType, emitterId);
		}
	}
}
