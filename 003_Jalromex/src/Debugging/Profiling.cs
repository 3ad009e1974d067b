/*
 * Builds a tree of named timing sections. Profiler keeps root ProfileElements by uid, plus a
 * cursor to the innermost running element. Start descends to or creates a child under that cursor,
 * and Stop adds the elapsed milliseconds to the element and moves the cursor to its parent. Times
 * accumulate across repeated Start/Stop pairs until Reset zeroes the whole tree, and ToString
 * prints each element with its children. Start and Stop calls must nest, since each Stop closes
 * the most recently started section.
 */
using System.Collections.Generic;
using Jalromex.Core;
namespace Jalromex.Debugging
{
    public class ProfileElement
    {

        public enum RunningState
        {
            Stopped = 0,
            Running
        }

        private string mName;
        private long mUID;
        private ProfileElement mParent;
        /// <summary>
        /// Children are keyed by uid, so names with the same uid share one element.
        /// </summary>
        private Dictionary<long, ProfileElement> mChildren = new Dictionary<long, ProfileElement>();
        private PrecisionTimer mTimer = new PrecisionTimer();
        /// <summary>
        /// Accumulated milliseconds over all Start/Stop pairs since the last Reset.
        /// </summary>
        private float mTime;
        private RunningState mState;

        public long UID
        {
            get
            {
                return mUID;
            }
        }

        public string Name
        {
            get
            {
                return mName;
            }
        }

        public ProfileElement Parent
        {
            get
            {
                return mParent;
            }
        }

        public Dictionary<long, ProfileElement> Children
        {
            get
            {
                return mChildren;
            }
        }

        public PrecisionTimer Timer
        {
            get
            {
                return mTimer;
            }
        }

        public float Time
        {
            get
            {
                return mTime;
            }
        }

        public RunningState State
        {
            get
            {
                return mState;
            }
        }

        public ProfileElement(ProfileElement parent, long uid, ref string name)
        {
            mParent = parent;
            mName = name;
            mUID = uid;
        }

        /// <summary>
        /// Takes its uid from CRC.GetCrc32 of the name, matching the Start(name) overloads.
        /// </summary>
        public ProfileElement(ProfileElement parent, ref string name)
        {
            mParent = parent;
            mName = name;
            mUID = CRC.GetCrc32(name);
        }

        public ProfileElement Start(ref string name)
        {
            long uid = CRC.GetCrc32(name);
            return Start(uid, ref name);
        }

        /// <summary>
        /// A stopped element starts itself and is returned. A running element passes the start to
        /// its child with this uid, creating the child if absent, and that child recurses the same
        /// way. The call therefore lands on the first stopped element along a chain of same-uid
        /// children.
        /// </summary>
        public ProfileElement Start(long uid, ref string name)
        {

            if (mState == RunningState.Stopped)
            {
                //start the timer if i've been stopped
                mTimer.Start();
                mState = RunningState.Running;
                return this;
            }
            else
            {
                //look for child, recurse
                ProfileElement element;
                if (mChildren.TryGetValue(uid, out element))
                {
                    return element.Start(uid, ref name);
                }
                else
                {
                    //make new one
                    ProfileElement newElem = new ProfileElement(this, uid, ref name);
                    mChildren.Add(uid, newElem);
                    newElem.Start(uid, ref name);
                    return newElem;
                }
            }
        }

        /// <summary>
        /// return parent which becomes new current profile
        /// </summary>
        /// <returns></returns>
        public ProfileElement Stop()
        {
            // Duration(1000000) converts the span to milliseconds, and += keeps the total across
            // runs. Returns the parent so the caller's cursor moves up, or null for a root.
            mTimer.Stop();
            mState = RunningState.Stopped;
            mTime += (float)mTimer.Duration(1000000);
            return mParent;

        }

        /// <summary>
        /// Dictionary.Add throws if a child with the same UID is already present.
        /// </summary>
        public void Add(ProfileElement profile)
        {
            mChildren.Add(profile.UID, profile);
        }

        /// <summary>
        /// Zeroes times and marks the whole subtree stopped; the timers themselves are not touched.
        /// </summary>
        public void Reset()
        {
            mTime = 0;
            mState = RunningState.Stopped;
            foreach (var subProfile in mChildren.Values)
            {
                subProfile.Reset();
            }
        }

        public override string ToString()
        {
            // Time is printed with at least two integer digits and two decimals, so 3.0 ms prints
            // as 03.00. Each child's text follows after a single space.
            string output = Name + ": " + Time.ToString("00.00") + "\n";
            foreach (var item in mChildren.Values)
            {
                output += " " + item.ToString();
            }
            return output;
        }



    }

    public class Profiler
    {

        private Dictionary<long, ProfileElement> mProfiles = new Dictionary<long, ProfileElement>();
        /// <summary>
        /// The innermost running element; null when nothing is being profiled.
        /// </summary>
        private ProfileElement mCurrentProfile;

        public Dictionary<long, ProfileElement> Profiles
        {
            get
            {
                return mProfiles;
            }
        }

        public Profiler()
        {

        }

        public void Start(ref string name)
        {
            long uid = CRC.GetCrc32(name);
            Start(uid, ref name);
        }

        /// <summary>
        /// Nested call: the current element is running, so its Start returns a started child, which
        /// becomes current. Restarting that child's timer only moves its start timestamp to now.
        /// </summary>
        public void Start(long uid, ref string name)
        {
            if (mCurrentProfile != null)
            {
                //if we're already profiling, start a new child profiler
                mCurrentProfile = mCurrentProfile.Start(uid, ref name);
                mCurrentProfile.Timer.Start();

            }
            else
            {
                //look for existing profile
                ProfileElement element;
                // Top-level call: reuse a root with this uid, or create and register one, then
                // start it.
                if (mProfiles.TryGetValue(uid, out element))
                {
                    mCurrentProfile = element;
                }
                if (mCurrentProfile == null)
                {
                    //no existing profile. Create new
                    mCurrentProfile = new ProfileElement(null, uid, ref name);
                    mProfiles.Add(uid, mCurrentProfile);
                }
                //start profile (possibly finding already existing profile)
                mCurrentProfile = mCurrentProfile.Start(uid, ref name);
                mCurrentProfile.Timer.Start();
            }
        }

        /// <summary>
        /// Does nothing when there is no current element or it is not running. Otherwise it stops
        /// the element and moves the cursor up, to null after a root.
        /// </summary>
        public void Stop()
        {
            if(mCurrentProfile == null)
            {
                return;
            }
            if (mCurrentProfile.State == ProfileElement.RunningState.Running)
            {
                mCurrentProfile = mCurrentProfile.Stop();
            }
        }

        //Reset profile tree wipes accumulated profiles so that values don't build up
        public void Reset()
        {
            //multiple root profiles.
            foreach (var item in mProfiles.Values)
            {
                item.Reset();
            }
        }

        /// <summary>
        /// Concatenates the text of every root tree.
        /// </summary>
        public override string ToString()
        {
            string output = "";
            foreach (var item in mProfiles.Values)
            {
                output += item.ToString();
            }
            return output;
        }



    }

}
