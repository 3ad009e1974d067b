/*
 * Models a regional resource economy with producers and piles. A producer holds a capped token
 * stock that gathering drains and each Update refills. A pile groups token stacks by subtype, so
 * tokens of the same kind merge into one stack. A stack carries a category, a subtype and a count,
 * and hands out a new stack when tokens are taken. A pile can absorb another pile, which empties
 * that pile, or give up a random number of single tokens as a fresh pile.
 */
using System.Collections.Generic;
using Jalromex.Core;

namespace Proteus.World.Economy {
    public class ResourceProducer {
        private GameWorldRegion mRegion;
        private ResourceTokenStack mTokenPrototype;
        private int mCurrentTokenStock;
        private int mMaxTokenStock;
        private int mNumReplenishedPerUpdate;

        private bool mIsImproved = false;
        private int mCostToImprove;

        public GameWorldRegion Region {
            get { return mRegion; }
        }

        public ResourceTokenStack TokenPrototype {
            get { return mTokenPrototype; }
        }

        public bool IsImproved {
            get { return mIsImproved; }
        }

        public void Improve() {
            Utils.Assert(!IsImproved);
            mIsImproved = true;
        }

        public ResourceProducer(GameWorldRegion region, ResourceTokenStack tokenToProduce, int maxStock, int rateOfReplenishment, int costToImprove) {
            mRegion = region;
            mTokenPrototype = tokenToProduce;
            // Producers begin full, at their maximum stock.
            mCurrentTokenStock = mMaxTokenStock = maxStock;
            mNumReplenishedPerUpdate = rateOfReplenishment;
            mCostToImprove = costToImprove;
        }

        /// <summary>
        /// Gathering is all-or-nothing: with a stock of 5, gathering 3 leaves 2 and returns true,
        /// while asking for 6 returns false and leaves the stock untouched.
        /// </summary>
        public bool BeGathered(int numTokens) {
            if (numTokens <= mCurrentTokenStock) {
                mCurrentTokenStock -= numTokens;
                return true;
            } else {
                return false;
            }
        }

        /// <summary>
        /// Adds the replenish amount, then clamps at the cap: with max 10, stock 8 and rate 3, the
        /// stock ends at 10, not 11.
        /// </summary>
        public void Update() {
            mCurrentTokenStock += mNumReplenishedPerUpdate;
            if (mCurrentTokenStock > mMaxTokenStock) {
                mCurrentTokenStock = mMaxTokenStock;
            }
        }
    }

    public class ResourceTokenPile {
        List<ResourceTokenStack> mStacks = new List<ResourceTokenStack>();

        public ResourceTokenPile() {
        }

        /// <summary>
        /// The source pile's list is cleared after its stacks are merged in, so the same tokens are
        /// not counted in both piles.
        /// </summary>
        public void AddPile(ResourceTokenPile pile) {
            foreach (ResourceTokenStack stack in pile.mStacks) {
                AddStack(stack);
            }
            pile.mStacks.Clear();
        }

        public void AddStacks(List<ResourceTokenStack> stacks) {
            foreach (ResourceTokenStack stack in stacks) {
                AddStack(stack);
            }
        }

        /// <summary>
        /// Adds the count into the first stack of the same subtype; the passed stack object itself
        /// is kept only when that subtype is not present yet, so each subtype appears at most once.
        /// </summary>
        public void AddStack(ResourceTokenStack stack) {
            foreach (ResourceTokenStack myStack in mStacks) {
                if (myStack.ResSubType == stack.ResSubType) {
                    myStack.AddTokens(stack.TokensInStack);
                    return;
                }
            }
            mStacks.Add(stack);
        }
     
        public int GetTotalTokens() {
            int tokens = 0;
            for (int i = 0; i < mStacks.Count; i++) {
                tokens += mStacks[i].TokensInStack;                
            }
            return tokens;
        }

        /// <summary>
        /// Takes tokens one at a time from stacks picked by rng, so a pile of 3 grain and 1 fish
        /// asked for 2 can yield any mix of the two. It returns early, holding fewer tokens than
        /// count, once this pile is empty.
        /// </summary>
        internal ResourceTokenPile RemoveRandomResources(WwRandom rng, int count) {
            ResourceTokenPile resourcesTaken = new ResourceTokenPile();
            while (resourcesTaken.GetTotalTokens() < count) {
                if(GetTotalTokens() == 0) {
                    return resourcesTaken;
                }
                ResourceTokenStack stack = rng.PickFromList(mStacks, true);
                resourcesTaken.AddStack(stack.TryTakeTokens(1));
                // The picked stack is appended back only while it still has tokens.
                if (stack.TokensInStack > 0) {
                    mStacks.Add(stack);
                }
            }            
            return resourcesTaken;
        }
    }

    public class ResourceTokenStack {
        public enum Category {
            Food,
            Construction,
            Special
        }

        public enum SubType {
            Food_FarmedGrain,
            Food_FarmedVegetables,
            Food_FarmedMeat,
            Food_Game,
            Food_WildVegetables,
            Food_Fish,
            Construction_Stone,
            Construction_Wood,
            Special_IronOre,
            Special_Gems,
            Special_Spice
        }

        private Category mCategory;
        private SubType mSubType;
        private int mTokensInStack;

        public SubType ResSubType {
            get { return mSubType; }
        }

        public int TokensInStack {
            get { return mTokensInStack; }
        }

        public void AddTokens(int toAdd) {
            mTokensInStack += toAdd;
        }

        /// <summary>
        /// When fewer than toTake tokens remain, this stack is left unchanged and null is returned;
        /// otherwise the taken amount comes back as a new stack of the same category and subtype.
        /// </summary>
        public ResourceTokenStack TryTakeTokens(int toTake) {
            if (mTokensInStack >= toTake) {
                mTokensInStack -= toTake;
                return new ResourceTokenStack(mCategory, ResSubType, toTake);
            } else {
                return null;
            }
        }  
      
        /// <summary>
        /// A stack built this way starts with zero tokens.
        /// </summary>
        public ResourceTokenStack(Category category, SubType subType) {
            mCategory = category;
            mSubType = subType;
        }

        public ResourceTokenStack(Category category, SubType subType, int tokens) {
            mCategory = category;
            mSubType = subType;
            mTokensInStack = tokens;
        }
    }

    class TownImprovement {
        private enum ImpType {
            Market,
            TownHall,
            FishDryingRacks,
            Sawmill,
            FlourMill
        }
    }
}
