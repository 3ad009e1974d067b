/*
 * Runs an incremental A* search over any node type that a PathSpec subclass describes. RequestPath
 * seeds the open list with the start node. The caller then calls Process repeatedly with an
 * iteration budget, and each iteration expands the cheapest open node, until CurrentStatus becomes
 * RESULT_READY. GetFinishedPath then hands back the node list, or null when no route exists, and
 * returns the solver to IDLE. The open list is kept sorted by TotalCost so the next node to expand
 * is at index 0, and the parent links of the AstarWorkingNode wrappers form the path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Jalromex.AI;

namespace Jalromex.AI
{
    public class AstarSolver<NODE> where NODE : class
    {
        /// <summary>
        /// Normal cycle is IDLE, then PROCESSING after RequestPath, then RESULT_READY when Process
        /// ends the search, then IDLE again after GetFinishedPath or AbortPath.
        /// </summary>
        public enum Status {IDLE, PROCESSING, RESULT_READY };

        /// <summary>
        /// Open nodes in ascending TotalCost order; public, and null until the first RequestPath.
        /// </summary>
        public List<AstarWorkingNode<NODE>> mOpenList;
        /// <summary>
        /// Expanded nodes; a node found here is never expanded or re-parented again, so a cheaper
        /// route found later to a closed node is ignored.
        /// </summary>
        public List<AstarWorkingNode<NODE>> mClosedList;
        
        private PathSpec<NODE> mPathSpec;
        
        private Status mCurrentStatus;
        /// <summary>
        /// Null after a failed search, so callers must check what GetFinishedPath returns.
        /// </summary>
        private List<NODE> mPath;
        private float mFinalPathCost;

        public Status CurrentStatus
        {
            get
            {
                return mCurrentStatus;
            }
        }

        public AstarSolver()
        {
            mCurrentStatus = Status.IDLE;
        }

        /// <summary>
        /// A new request discards both lists and any earlier result; the start node goes in with
        /// cost 0 and its own heuristic, so its TotalCost equals that heuristic.
        /// </summary>
        public void RequestPath(PathSpec<NODE> pathSpec)
        {
            mPathSpec = pathSpec;
            mCurrentStatus = Status.PROCESSING;

            mClosedList = new List<AstarWorkingNode<NODE>>();
            mOpenList = new List<AstarWorkingNode<NODE>>();
            float heuristic = mPathSpec.AstarHeuristic(mPathSpec.StartNode);
            mOpenList.Add(new AstarWorkingNode<NODE>(mPathSpec.StartNode, null, 0, heuristic));
        }

        public bool Process(int iterations)
        {
            return Process(ref iterations);
        }

        /// <summary>
        /// Runs up to iterations expansions and returns true once a result (path or failure) is
        /// ready. With no work to do it returns false when IDLE and true when already RESULT_READY.
        /// When the loop stops on the budget, iterations is reduced by the expansions done; the two
        /// early returns leave it as passed in.
        /// </summary>
        public bool Process(ref int iterations)
        {
            int iters = 0;
            while (iters < iterations && mCurrentStatus == Status.PROCESSING)
            {
                // Reading index 0 works while PROCESSING: RequestPath put the start node here, and
                // the empty-list check below ends the search before the list can be read empty.
                AstarWorkingNode<NODE> currentWN = mOpenList[0];
                mOpenList.RemoveAt(0);

                mClosedList.Add(currentWN);

                bool finished = false;
                //is it the end of the road?
                if (mPathSpec.EndNode != null && mPathSpec.EndNode == currentWN.Node)
                {
                    finished = true;
                }
                // Either test can end the search: reaching EndNode by reference, or the spec's own
                // condition, so a null EndNode leaves the goal entirely to AstarEndCondition.
                if (mPathSpec.AstarEndCondition(currentWN.Node))
                {
                    finished = true;
                }
                if (finished)
                {
                    FinishProcessing(currentWN);
                    return true;
                }

                List<NODE> neighbourNodes = mPathSpec.AstarGetNodeNeighbours(currentWN.Node);
                foreach (NODE neighbourNode in neighbourNodes)
                {
                    // A step cost of float.MaxValue or more marks the neighbour as impassable, and
                    // it is skipped.
                    float costFromCurrentToNeighbour = mPathSpec.AstarGetCostFromParent(currentWN.Node, neighbourNode);
                    if (costFromCurrentToNeighbour < float.MaxValue) //see if it's passable
                    {
                        AstarWorkingNode<NODE> closedWN = FindInList(mClosedList, neighbourNode);
                        if (closedWN == null) //look in closed list
                        {
                            AstarWorkingNode<NODE> openWN = FindInList(mOpenList, neighbourNode); //look in open list
                            float hToHere = mPathSpec.AstarHeuristic(neighbourNode);
                            // Built before knowing whether it is needed, so its CostFromStart
                            // (currentWN's CostFromStart plus the step cost) can be compared with
                            // an existing open entry.
                            AstarWorkingNode<NODE> neighbourWN = new AstarWorkingNode<NODE>(neighbourNode, currentWN, costFromCurrentToNeighbour, hToHere);

                            if (openWN == null) //is not in Open list either
                            {
                                SortedInsertIntoOpenList(neighbourWN);
                            }
                            else //exists in open list
                            {
                                float costWithNewParent = neighbourWN.CostFromStart; //how good is this path?
                                float oldCost = openWN.CostFromStart; //how good was it before?
                                // Only a strictly cheaper route replaces the open entry. For
                                // example, with old cost 7 and new cost 5, the new wrapper with
                                // currentWN as parent is inserted in order and the old one is
                                // removed by reference.
                                if (costWithNewParent < oldCost)
                                {
                                    //remove the old one and...
                                    SortedInsertIntoOpenList(neighbourWN);

                                    mOpenList.Remove(openWN);
                                }
                            }

                        }
                    }
                }

                //no eligible path
                if (mOpenList.Count == 0)
                {
                    FinishProcessingFailure();
                    return true;
                }

                iters++;
            }
            //return how many iterations we had left
            iterations -= iters;
            return mCurrentStatus == Status.RESULT_READY;
        }

        /// <summary>
        /// Inserts before the first entry with a strictly greater TotalCost, so ties go behind
        /// existing equal entries. For example, totals [3,5,5] plus a new 5 becomes [3,5,5,5],
        /// while a new 4 goes to index 1.
        /// </summary>
        private void SortedInsertIntoOpenList(AstarWorkingNode<NODE> newNode)
        {
            float newCost = newNode.TotalCost;
            
            for (int i = 0; i < mOpenList.Count; i++)
            {

                AstarWorkingNode<NODE> wn = mOpenList[i];
                float currentCost = wn.TotalCost;
                
                
                if (newCost < currentCost)
                {
                    mOpenList.Insert(i, newNode);
                    return;
                }
            }

            mOpenList.Add(newNode);
          
        }

        /// <summary>
        /// Linear search comparing NODE references; returns the first match or null.
        /// </summary>
        private AstarWorkingNode<NODE> FindInList(List<AstarWorkingNode<NODE>> list, NODE node)
        {
            foreach (AstarWorkingNode<NODE> openWN in list)
            {
                if (openWN.Node == node)
                {
                    return openWN;
                }
            }
            return null;
        }

        /// <summary>
        /// A failed search is still RESULT_READY; the null path is how callers tell it apart.
        /// </summary>
        private void FinishProcessingFailure()
        {
            
            mCurrentStatus = Status.RESULT_READY;
            mPath = null;
        }

        /// <summary>
        /// Walks parent links from the goal back to the start, inserting each node at the front, so
        /// the list runs from start to goal. PathLengthToHere sizes it exactly; for example, a goal
        /// at length 3 gives [start, A, goal].
        /// </summary>
        private void FinishProcessing(AstarWorkingNode<NODE> lastInPath)
        {
            mCurrentStatus = Status.RESULT_READY;
            int pathLength = lastInPath.PathLengthToHere;

            mFinalPathCost = lastInPath.CostFromStart;


            mPath = new List<NODE>(pathLength);
            int i = pathLength - 1;
            AstarWorkingNode<NODE> currentWN = lastInPath;
            //build the path
            while (currentWN != null)
            {
                mPath.Insert(0, currentWN.Node);
                currentWN = currentWN.ParentWN;
                i--;
            }

        }

        /// <summary>
        /// Consumes the result: the first call after RESULT_READY returns the path and sets IDLE,
        /// so a second call throws until another search finishes.
        /// </summary>
        public List<NODE> GetFinishedPath()
        { 
            if (mCurrentStatus == Status.RESULT_READY)
            {
                mCurrentStatus = Status.IDLE;
                return mPath;
            }
            throw new System.Exception("Path not ready");
        }

        public void AbortPath()
        {
            mCurrentStatus = Status.IDLE;
        }

        /// <summary>
        /// Debug hook that reports every open node, then every closed node with its parent's node
        /// (null for the start node). Does nothing before the first RequestPath.
        /// </summary>
        public void Render()
        {
            if (mPathSpec != null)
            {
                foreach (AstarWorkingNode<NODE> openNode in mOpenList)
                {
                   
                    mPathSpec.RenderOpenNode(openNode.Node);
                }
                foreach (AstarWorkingNode<NODE> closedNode in mClosedList)
                {
                    
                    mPathSpec.RenderClosedNode(closedNode.Node, closedNode.ParentWN == null ? default(NODE) : closedNode.ParentWN.Node);
                }
            }
        }
    }
}
