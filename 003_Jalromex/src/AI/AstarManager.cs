using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalromex.AI
{
    /// <summary>
    /// A queue element is an individual request for a path, waiting to be handled.
    /// Alternatively, if the request is complete, it will also contain a list of nodes.
    /// </summary>
    class AstarQueueElement<NODE>
        where NODE : class
    {
        uint mPathId;
        PathSpec<NODE> mPathSpec;
        List<NODE> mPathNodes = null;
        PathStatus mStatus;

        #region Properties

        /// <summary>
        /// A unique ID for the path in question
        /// </summary>
        public uint Id
        {
            get { return mPathId; }
        }

        /// <summary>
        /// The specification of the problem
        /// </summary>
        public PathSpec<NODE> Spec
        {
            get { return mPathSpec; }
        }

        /// <summary>
        /// The result of the problem.
        /// If the problem is not finished, this will be null.
        /// If the problem is finished, then a null result indicates that there is no valid path.
        /// </summary>
        public List<NODE> Result
        {
            get { return mPathNodes; }
        }
        /// <summary>
        /// Sets the result, and implicitly alters the status (to success or failure, corresponding to whether
        /// you passed a valid result or not) 
        /// </summary>
        /// <param name="result">The result of the pathfind.</param>
        public void SetResult(List<NODE> result)
        {
            // Status follows only from nullness, so an empty but non-null list counts as
            // CompletedSuccess.
            mPathNodes = result;
            if (result != null) Status = PathStatus.CompletedSuccess;
            else Status = PathStatus.CompletedFailure;
        }
        /// <summary>
        /// The current status of the request.
        /// </summary>
        public PathStatus Status
        {
            get { return mStatus; }
            set { mStatus = value; }
        }

        #endregion

        /// <summary>
        /// Starts as Created. Enqueue moves it to Pending straight away.
        /// </summary>
        public AstarQueueElement(uint id, PathSpec<NODE> pathSpec)
        {
            mPathId = id;
            mPathSpec = pathSpec;
            mStatus = PathStatus.Created;
        }
    }
    /// <summary>
    /// The AstarManager: a class that takes requests for paths, and handles them in a fair and
    /// even manner (no one path takes over-long to process at the expense of the others)
    /// It can be updated, and it will make the incremental amount of progress towards solving all
    /// pathfinding problems in the queue possible.
    /// </summary>
    public class AstarManager<NODE>
    where NODE : class
    {
        // The next unique ID to hand out
        uint mNextId = 0;
        // The currently processing element
        AstarQueueElement<NODE> mCurrentItem = null;
        // The solver.
        AstarSolver<NODE> mSolver = new AstarSolver<NODE>();

        // The queue of path specifications sited by unique ID key.
        List<AstarQueueElement<NODE>> mPendingRequests = new List<AstarQueueElement<NODE>>();

        // A list of the paths once processed, sited by their ID.
        Dictionary<uint, AstarQueueElement<NODE>> mCompletedRequests = new Dictionary<uint, AstarQueueElement<NODE>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="AstarManager"/> class.
        /// </summary>
        public AstarManager()
        {
        }

        /// <summary>
        /// Enqueues the specified path spec for processing.
        /// </summary>
        /// <param name="pathSpec">The path spec to be processed.</param>
        /// <returns>A unique ID for the pathspec.</returns>
        public uint Enqueue(PathSpec<NODE> pathSpec)
        {
            // IDs wrap from uint.MaxValue back to 0, so an unclaimed completed entry can share an
            // ID with a much later request.
            uint id = NextId();
            AstarQueueElement<NODE> el = new AstarQueueElement<NODE>(id, pathSpec);
            el.Status = PathStatus.Pending;

            mPendingRequests.Add(el);

            return id;
        }

        /// <summary>
        /// Discards the specified path spec from the queue / being proccessed.
        /// </summary>
        /// <param name="id">The unique ID.</param>
        public void Discard(uint id)
        {
            // Aborting the current item does not move it to the completed set, so its ID then
            // reports NotFound. Unknown IDs are ignored.
            if (mCurrentItem != null && mCurrentItem.Id == id)
            {
                // Cancel this problem
                mSolver.AbortPath();
                mCurrentItem = null;
            }
            else
            {
                // Remove this request from the queue: perhaps it is one of completed or not ready entirely yet.
                if (mCompletedRequests.ContainsKey(id))
                    mCompletedRequests.Remove(id);
                else
                {
                    // It must be queued:
                    for (int off = 0; off < mPendingRequests.Count; ++off)
                    {
                        if (mPendingRequests[off].Id == id)
                        {
                            mPendingRequests.RemoveAt(off);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Accesses the AstarQueueElement for the given request, via the unique ID given.
        /// </summary>
        /// <param name="id">The unique ID associated with the request.</param>
        /// <param name="queuePos">The queue position. If the element is not in the
        /// queue (it is processing, or already finished), queuePos will be -1</param>
        /// <returns>The AstarQueueElement for the requested unique ID</returns>
        AstarQueueElement<NODE> Access(uint id, out int queuePos)
        {
            // Searches the current item, then the completed set, then the queue. queuePos is the
            // list index, so 0 means it is processed next.
            queuePos = -1;
            if (mCurrentItem != null)
            {
                if (mCurrentItem.Id == id) return mCurrentItem;
            }
            if (mCompletedRequests.ContainsKey(id))
            {
                return mCompletedRequests[id];
            }
            for (int off = 0; off < mPendingRequests.Count; ++off)
            {
                var it = mPendingRequests[off];
                if (it.Id == id)
                {
                    queuePos = off;
                    return it;
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the next available ID.
        /// </summary>
        /// <returns></returns>
        uint NextId()
        {
            // Example: after handing out 4294967295 the next ID is 0.
            uint ret = mNextId;
            if (mNextId == uint.MaxValue) mNextId = 0;
            else ++mNextId;

            return ret;
        }
        /// <summary>
        /// Called to collect the results of a specified path.
        /// Can be freely called, will return null until the path is complete.
        /// if queue is enabled, the path can be claimed later.
        /// </summary>
        /// <param name="id">The unique ID of the path request to claim the path of.</param>
        /// <param name="removeCompleted">if set to <c>true</c> then the queue for completed paths is disabled
        /// and the path found will only be availible for this call. If set to false, then the path will
        /// be availible to be discovered using this function again later, but will last as long as the AstarManager
        /// exists.</param>
        /// <returns>A list of the nodes using NODE Type to make a path. Null if the path is not complete.</returns>
        public List<NODE> Claim(uint id, bool removeCompleted)
        {
            // Returns null both while the path is unfinished and after a failed search, so use
            // CheckStatus to tell them apart. With removeCompleted false the entry is kept for the
            // manager's lifetime.
            List<NODE> ret = null;
            if (mCompletedRequests.ContainsKey(id))
            {
                AstarQueueElement<NODE> el = mCompletedRequests[id];
                ret = el.Result;
                if (removeCompleted)
                    mCompletedRequests.Remove(id);
            }
            return ret;
        }

        /// <summary>
        /// Checks the status of the specified pathspec. This will be the status in the activity on this
        /// solver as time passes. It may be slow.
        /// </summary>
        /// <param name="id">The ID of the path you are requesting the status of.</param>
        /// <returns>The current status of the path</returns>
        public PathStatus CheckStatus(uint id)
        {
            int pos; 
            return CheckStatus(id, out pos);
        }
        
        /// <summary>
        /// Checks the status of the specified pathspec. This will be the status in the activity on this
        /// solver as time passes. It may be slow.
        /// </summary>
        /// <param name="id">The ID of the path you are requesting the status of.</param>
        /// <param name="queuePos">If the pathspec is in the queue, will contain how many elements remain
        /// until the specified request will be processed. If not in the queue, the path will be
        /// -1</param>
        /// <returns>The current status of the path</returns>
        public PathStatus CheckStatus(uint id, out int queuePos)
        {
            AstarQueueElement<NODE> el = Access(id, out queuePos);
            if (el != null) return el.Status;
            return PathStatus.NotFound;
        }
        /// <summary>
        /// Updates the AstarManager for the given number of iterations. This will calculate the
        /// number of moves of the current pathfinding problem being solved, and adjust the
        /// queue accordingly.
        /// </summary>
        /// <param name="iterations">The number of 'jumps' you wish to allow the algorithms to make before returning to you the time.</param>
        public void Update(int iterations)
        {
            // The budget goes to Process by reference, and the loop only ends when Process lowers
            // it or the queue empties. Leftover budget flows on to the next queued request in the
            // same call.
            while (iterations > 0)
            {
                if (mCurrentItem == null)
                {
                    // Try and pull the next item off the queue.
                    if (mPendingRequests.Count > 0)
                    {
                        // First in, first out. The solver must be back in IDLE here, otherwise
                        // the check below throws.
                        mCurrentItem = mPendingRequests[0];
                        mPendingRequests.RemoveAt(0);
                        // This should never fail.
                        if (mSolver.CurrentStatus != AstarSolver<NODE>.Status.IDLE)
                            throw (new Exception("AstarSolver in an inconsistent state - logic error"));
                    }
                    else
                    {
                        break;
                    }
                }

                // If you have arrived here, the solver should be empty and ready to accept nodes.
                if (mCurrentItem != null)
                {
                    mCurrentItem.Status = PathStatus.Processing;
                    
                    // RequestPath is issued only on the first slice. Later Update calls keep
                    // calling Process on the same problem.
                    if (mSolver.CurrentStatus == AstarSolver<NODE>.Status.IDLE)
                    {
                        mSolver.RequestPath(mCurrentItem.Spec);
                    }
                    bool finished = mSolver.Process(ref iterations);

                    if (finished)
                    {
                        // Put the path onto the completed queue
                        mCurrentItem.SetResult(mSolver.GetFinishedPath());
                        // Dictionary.Add throws if a completed entry with the same ID was never
                        // claimed.
                        mCompletedRequests.Add(mCurrentItem.Id, mCurrentItem);
                        mCurrentItem = null;
                    }
                }
            }
        }
        /// <summary>
        /// This is a 'blocking' function: it won't return until a path is found.
        /// you should be really careful when using it - it's best used in a thread usually
        /// so that it doesn't block the update loop of your application.
        /// </summary>
        /// <param name="pathSpec">The specifications for the desired path</param>
        /// <returns>A set of nodes from the source of the path to the target of the path. null
        /// if no such path exists.</returns>
        public List<NODE> FindPath(PathSpec<NODE> pathSpec)
        {
            // Every request queued earlier is solved first. The loop ends only on CompletedSuccess
            // or CompletedFailure, and the entry is claimed and removed on success.
            uint id = Enqueue(pathSpec);
            
            bool finished = false;
            bool result = false;
            do
            {
                Update(10);
                PathStatus status = CheckStatus(id);
                result = status == PathStatus.CompletedSuccess;
                finished = status == PathStatus.CompletedFailure || result;
            } while (!finished);

            if (result)
                return Claim(id, true);
            return null;
        }
        /// <summary>
        /// If you are debugging your pathing algorithm, or you find that you just need access to the closed
        /// list that you end up with at the end of a calculation, this is the function to use. It can be called
        /// ASAP, and will return a list of all the discovered nodes which are explored in their entirety.
        /// </summary>
        /// <returns>A list of all closed nodes in their type form.</returns>
        public List<NODE> GetClosedNodeList()
        {
            List<NODE> ret = new List<NODE>();

            // Reads the solver's closed list directly, so it reflects whichever problem the solver
            // holds, not a given request ID.
            foreach (AstarWorkingNode<NODE> it in mSolver.mClosedList)
            {
                ret.Add(it.Node);
            }
            return ret;
        }
    }
}
