/*
 * An abstract problem description that the A* solver queries. Subclasses supply neighbours, step
 * costs (float.MaxValue or more meaning impassable), a heuristic, a goal test and two render
 * callbacks, while the base class holds the start node and the optional end node.
 */
using System.Collections.Generic;

namespace Jalromex.AI
{
    abstract public class PathSpec<NODE> where NODE : class
    { 
        private NODE mStartNode;
        private NODE mEndNode;

        public NODE StartNode
        {
            get
            {
                return mStartNode;
            }
        }

        public NODE EndNode
        {
            get
            {
                return mEndNode;
            }
        }

        abstract public bool AstarEndCondition(NODE currentNode);
        abstract public float AstarHeuristic(NODE currentNode);
        abstract public List<NODE> AstarGetNodeNeighbours(NODE node);
        abstract public float AstarGetCostFromParent(NODE fromNode, NODE toNode);

        abstract public void RenderOpenNode(NODE node);
        abstract public void RenderClosedNode(NODE node, NODE parent);

        /// <summary>
        /// Leaves both start and end null, so EndNode matching is off and only AstarEndCondition
        /// can end a search.
        /// </summary>
        public PathSpec()
        { 
            mStartNode = null;
            mEndNode = null;
        }

        public PathSpec(NODE start, NODE end)
        {
            mStartNode = start;
            mEndNode = end;
        }
    }
}
