/*
 * Draws random values from a bag of cards, with or without putting them back. Each added copy is a
 * separate card, so values are picked in proportion to their copy count. TakeCard shrinks the deck
 * while PeekCard does not.
 */
using System;
using System.Collections.Generic;

namespace Jalromex.AI
{
    public class RandomDeck<T>
    {
        private Random mRandom;
        private List<RandomCard> mCards;

        private class RandomCard
        {
            private T mValue;

            public T Value
            {
                get
                {
                    return mValue;
                }
            }

            public RandomCard(T value)
            {
                mValue = value;
            }
        }

        public int Count
        {
            get
            {
                return mCards.Count;
            }
        }

        public RandomDeck()
        {
            mRandom = new Random();
            Init();
        }

        /// <summary>
        /// Lets callers share or seed the generator for repeatable draws.
        /// </summary>
        public RandomDeck(Random rng)
        {
            mRandom = rng;
            Init();
        }

        /// <summary>
        /// Also empties an existing deck by replacing the list.
        /// </summary>
        public void Init()
        {
            mCards = new List<RandomCard>();
        }

        public void AddCard(T value)
        {
            AddCard(value, 1);
        }

        /// <summary>
        /// A copies value of zero or less adds nothing.
        /// </summary>
        public void AddCard(T value, int copies)
        {
            for (int i = 0; i < copies; i++)
            {
                mCards.Add(new RandomCard(value));
            }
        }

        public T PeekCard()
        {
            return GetRandomCard(false);
        }

        public T TakeCard()
        {
            return GetRandomCard(true);
        }

        /// <summary>
        /// Random.Next(Count) yields 0 to Count-1, so cards [a,a,a,b] give a with chance 3/4. On an
        /// empty deck Next(0) returns 0 and the indexing throws.
        /// </summary>
        private T GetRandomCard(Boolean remove)
        {
            int num = mRandom.Next(mCards.Count);
            RandomCard card = mCards[num];
            if(remove)
            {
                mCards.RemoveAt(num);
            }
            return card.Value;
        }
    }
}
