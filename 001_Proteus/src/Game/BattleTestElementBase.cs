using System;
using Jalromex.Core;
using MonoSource;

namespace Proteus.Game
{
    public abstract class BattleTestElementBase
    {
        /// <summary>
        /// Minus one means not yet computed; IsCalculated and IsExperimented test against it, so a
        /// real probability is always zero or more.
        /// </summary>
        protected double mGoodGuyWinProbability_Calc = -1;
        protected double mGoodGuyWinProbability_Experimental = -1;
        int mGoodGuyStrength;
        int mBadGuyStrength;

        public BattleTestElementBase(int goodGuyStrength, int badGuyStrength)
        {
            mGoodGuyStrength = goodGuyStrength;
            mBadGuyStrength = badGuyStrength;
        }

        /// <summary>
        /// Calculate/compute the win probability for good-guy.
        /// </summary>
        public abstract void Calculate();

        public bool IsCalculated()
        {
            return (mGoodGuyWinProbability_Calc > -1);
        }

        public bool IsExperimented()
        {
            return (mGoodGuyWinProbability_Experimental > -1);
        }

        /// <summary>
        /// Shows the calculated percentage, then the simulated one in brackets, with "-" for either
        /// that is still unset. A calculated 0.4937 and simulated 0.5012 show as "49 (50)".
        /// </summary>
        public string GetDisplayText()
        {
            return (mGoodGuyWinProbability_Calc >= 0 ? AsPercentage(mGoodGuyWinProbability_Calc).ToString() : "-") +
                " (" + (mGoodGuyWinProbability_Experimental >= 0 ? AsPercentage(mGoodGuyWinProbability_Experimental).ToString() : "-") + ")";
        }

        /// <summary>
        /// Rounds to a whole percent, so 0.125 becomes 12 and 0.135 becomes 14 under Math.Round's
        /// default banker's rounding.
        /// </summary>
        protected static int AsPercentage(double fraction)
        {
            return (int)System.Math.Round(fraction * 100);
        }

        protected abstract bool ExperimentSingleTrial(WwRandom rng);

        /// <summary>
        /// Runs experiment for numTrials and takes results to calculate probability of winning.
        /// </summary>
        public void Experiment(int numTrials, WwRandom rng)
        {
            int goodGuyWinCount = 0;
            for (int i = 0; i < numTrials; i++)
            {
                bool goodGuyWins = ExperimentSingleTrial(rng);
                if (goodGuyWins)
                    goodGuyWinCount++;
            }
            mGoodGuyWinProbability_Experimental = (double)goodGuyWinCount / (double)numTrials;
        }

        internal double GetCalculatedChance()
        {
            return mGoodGuyWinProbability_Calc;
        }

        internal double GetExperimentalChance()
        {
            return mGoodGuyWinProbability_Experimental;
        }

        public int GoodGuyStrength
        {
            get { return mGoodGuyStrength; }
        }

        public int BadGuyStrength
        {
            get { return mBadGuyStrength; }
        }
    }

    public class BTE_HighestNumberRolled : BattleTestElementBase
    {
        public BTE_HighestNumberRolled(int goodGuyStrength, int badGuyStrength)
            : base(goodGuyStrength, badGuyStrength)
        { }

        public override void Calculate()
        {
            mGoodGuyWinProbability_Calc = 0;
        }

        /// <summary>
        /// Each side draws a uniform whole number from zero up to its strength inclusive; a tie
        /// counts as a good-guy win.
        /// </summary>
        protected override bool ExperimentSingleTrial(WwRandom rng)
        {
            int goodGuyNumber = rng.Next(GoodGuyStrength + 1);
            int badGuyNumber = rng.Next(BadGuyStrength + 1);
            bool goodGuyWins = goodGuyNumber >= badGuyNumber;
            return goodGuyWins;
        }
    }

    public class BTE_MostHeadsTossed : BattleTestElementBase
    {
        public BTE_MostHeadsTossed(int goodGuyStrength, int badGuyStrength)
            : base(goodGuyStrength, badGuyStrength)
        {

        }

        /// <summary>
        /// Sums, over every head count the good guy can toss, the chance of that count times the
        /// chance the bad guy tosses strictly fewer heads.
        /// </summary>
        public override void Calculate()
        {
            mGoodGuyWinProbability_Calc = 0;

            // With zero bad-guy coins the bad guy always scores zero, so the good guy wins unless
            // all his coins land tails. Strength 3 gives 1 - 0.125 = 0.875.
            if (BadGuyStrength == 0)
            {
                // The probability that the good guy tosses no heads, is:
                double probabilityBgGetsZero = System.Math.Pow(0.5, GoodGuyStrength);
                // Therefore, in this case, win probability for good guy:
                mGoodGuyWinProbability_Calc = 1-probabilityBgGetsZero;
            }
            else
            {
                // The win probability is simply the sum, over all score possibilities, of the probability for each score, times the probability of winning, given that score:
                for (int i = 0; i <= GoodGuyStrength; i++)
                {
                    double probOfScore = CalcProbOfWinForGivenGgScore(i);
                    mGoodGuyWinProbability_Calc += probOfScore;
                }
            }
        }

        /// <summary>
        /// Binomial chance of exactly hg heads from GoodGuyStrength fair coins, times the chance
        /// the bad guy scores below hg. Strength 2, hg 1: 0.25 * 2 = 0.5 before the second factor.
        /// </summary>
        private double CalcProbOfWinForGivenGgScore(int hg)
        {
            // The probability that GG tosses heads the following number of times:
            double pGwinAndProbOfScore = System.Math.Pow(0.5, GoodGuyStrength) * Choose(GoodGuyStrength, hg);
            // Given that GG tosses heads the number of times above, the probability that BG ends up with less heads, is:
            double pBgLosesGivenSituation = CalcProbOfBgGettingLessHeadsThan(hg, BadGuyStrength);
            // So, for a given number of heads thrown by the good guy, the probability of a win, is:
            double winProbGivenGgScore = pGwinAndProbOfScore * pBgLosesGivenSituation;
            return winProbGivenGgScore;
        }

        /// <summary>
        /// Sums binomial terms for 0 up to score - 1 heads, using BadGuyStrength as the coin count;
        /// numCoins is not read. A score of zero gives zero.
        /// </summary>
        private double CalcProbOfBgGettingLessHeadsThan(int score, int numCoins)
        {
            double p = 0;
            for (int x = 0; x < score; x++)
            {
                double pThisScore = System.Math.Pow(0.5, BadGuyStrength) * Choose(BadGuyStrength, x);
                p += pThisScore;
            }
            return p;
        }

        /// <summary>
        /// Integer factorials overflow int above 12!, so n must stay at or below 12 for exact
        /// results; the grid built here uses strengths 0 to 11.
        /// </summary>
        private double Choose(int n, int r)
        {
            int f = Factorial(n) / (Factorial(r) * Factorial(n - r));
            return f;
        }

        private int Factorial(int n)
        {
            if (n <= 1)
                return 1;
            return n * Factorial(n-1);
        }

        /// <summary>
        /// Draws uniform scores in 0..strength rather than tossing coins, and a tie is a loss. It
        /// does not model the binomial sum in Calculate, so the two columns are not expected to
        /// agree.
        /// </summary>
        protected override bool ExperimentSingleTrial(WwRandom rng)
        {
            int goodGuyScore = rng.Next(GoodGuyStrength + 1);
            int badGuyScore = rng.Next(BadGuyStrength + 1);

            bool goodGuyWins = (goodGuyScore > badGuyScore);

            return goodGuyWins;
        }

        private int TossNcoins(WwRandom rng, int numCoins)
        {
            int headsCount = 0;
            for (int i = 0; i < numCoins; i++)
            {
                bool heads = rng.RandomBool();
                if (heads)
                    headsCount++;
            }
            return headsCount;
        }
    }
}
