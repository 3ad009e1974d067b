/*
 * An immutable search record for one node. It remembers the node, the parent record it was reached
 * from, the step cost and the heuristic estimate, and it derives the accumulated cost and path
 * length once in the constructor from its parent's values.
 */
namespace Jalromex.AI
{
    public class AstarWorkingNode<NODE> where NODE : class
    {
        private NODE mNode;
        private AstarWorkingNode<NODE> mParentWN;
        private float mCostFromParent;
        private float mEstCostToGoal;

        private float mCostFromStart;
        private int mPathLengthToHere;

        public NODE Node
        {
            get
            {
                return mNode;
            }
        }

        public AstarWorkingNode<NODE> ParentWN
        {
            get
            {
                return mParentWN;
            }
        }

        public float CostFromParent
        {
            get
            {
                return mCostFromParent;
            }
        }

        public float EstCostToGoal
        {
            get
            {
                return mEstCostToGoal;
            }
        }

        public float CostFromStart
        {
            get
            {
                return mCostFromStart;
            }
        }

        public int PathLengthToHere
        {
            get
            {
                return mPathLengthToHere;
            }
        }

        /// <summary>
        /// The A* ordering key: accumulated cost plus estimate.
        /// </summary>
        public float TotalCost
        {
            get
            {
                return CostFromStart + EstCostToGoal;
            }
        }

        /// <summary>
        /// Example: the start has CostFromStart 0 and length 1. A step of cost 2 to A gives 2 and
        /// 2, and a further step of 3 to B gives 5 and 3. With an estimate of 4, B's TotalCost is
        /// 9. For a root, costFromParent is stored but not added.
        /// </summary>
        public AstarWorkingNode(NODE node, AstarWorkingNode<NODE> parentWN, float costFromParent, float estimatedCostToGoal)
        {
            mNode = node;
            mParentWN = parentWN;
            mCostFromParent = costFromParent;
            mEstCostToGoal = estimatedCostToGoal;
            if (mParentWN != null) //not root node
            {
                mPathLengthToHere = mParentWN.PathLengthToHere + 1;
                mCostFromStart = mParentWN.CostFromStart + mCostFromParent;
            }
            else //root node
            {
                mPathLengthToHere = 1;
                mCostFromStart = 0;
            }
            

        }



    }
}
