/*
 * Builds a square table of battle-odds cells, one for each pair of good-guy and bad-guy strengths
 * from zero up to one below the maximum, and fills it lazily. Update calculates and samples each
 * cell that is not yet done, Draw prints the table with a header row and column, and the getters
 * read the results back singly or as CSV. Every cell uses the one rule picked by the type string
 * at construction.
 */
using Jalromex.Core;
using Proteus.Game;
using Proteus.World;
using System.Drawing;

namespace Proteus.Game
{
    public class BattleTestGrid
    {
        /// <summary>
        /// Indexed [good-guy strength, bad-guy strength], and each dimension is mMaxStrength long.
        /// </summary>
        BattleTestElementBase[,] mBteGrid;

        public BattleTestGrid(int maxStrength, string type)
        {
            mMaxStrength = maxStrength;

            mBteGrid = new BattleTestElementBase[mMaxStrength, mMaxStrength];

            for (int goodGuyStrength = 0; goodGuyStrength < mMaxStrength; goodGuyStrength++)
            {
                for (int badGuyStrength = 0; badGuyStrength < mMaxStrength; badGuyStrength++)
                {
                    // A null type and any unmatched string both fall through to the
                    // MostHeadsTossed cells.
                    switch (type ?? "MostHeadsTossed")
                    {
                        case "MostHeadsTossed":
                        default:
                            mBteGrid[goodGuyStrength, badGuyStrength] = new BTE_MostHeadsTossed(goodGuyStrength, badGuyStrength);
                            break;
                        case "HighestNumberRolled":
                            mBteGrid[goodGuyStrength, badGuyStrength] = new BTE_HighestNumberRolled(goodGuyStrength, badGuyStrength);
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Index -1 on either axis draws a header. i runs across the columns as good-guy strength
        /// and j runs down the rows as bad-guy strength, so cell [3,5] lands in column 4, row 6.
        /// </summary>
        public void Draw(int left, int top, int x_spacing, int y_spacing)
        {
            for (int i = -1; i < mMaxStrength; i++)
            {
                for (int j = -1; j < mMaxStrength; j++)
                {
                    // Get the text
                    string s;
                    if (i == -1 && j == -1)
                        s = "BG\\GG";
                    else if (i == -1)
                        s = "" + j;
                    else if (j == -1)
                        s = "" + i;
                    else
                        s = mBteGrid[i, j].GetDisplayText();

                    // Draw it
                    ProteusGame.ProteusInstance.Font.PrintString(s, left + (i + 1) * x_spacing, top + (j + 1) * y_spacing, Color.White, true, 1, false);
                }
            }
        }

        public void Update(bool incrementally, WwRandom rng, int numTrials)
        {
            for (int i = 0; i < mMaxStrength; i++)
            {
                for (int j = 0; j < mMaxStrength; j++)
                {
                    BattleTestElementBase btb = mBteGrid[i, j];
                    // A cell counts as done once Calculate has set its value to zero or more. With
                    // incrementally true, only the first undone cell is worked per call.
                    if (!btb.IsCalculated())
                    {
                        btb.Calculate();
                        btb.Experiment(numTrials, rng);
                        if (incrementally)
                            return;
                    }
                }
            }
        }

        /// <summary>
        /// The constructor overwrites this before the grid is built, so the 10 is never used.
        /// </summary>
        int mMaxStrength = 10;

        /// <summary>
        /// Returns -1 for a cell not yet calculated. A strength at or above the maximum throws.
        /// </summary>
        public double GetBattleSuccessChance(int goodGuyStrength, int badGuyStrength)
        {
            return mBteGrid[goodGuyStrength, badGuyStrength].GetCalculatedChance();
        }

        internal string GetValsAsCSV(bool calc)
        {
            string csvLine = "";
            for (int i = 0; i < mMaxStrength; i++)
            {
                for (int j = 0; j < mMaxStrength; j++)
                {
                    double d;
                    // Indexing [j, i] makes each text line one bad-guy strength, matching the
                    // on-screen layout. Every value is followed by a comma, including the last one
                    // on a line.
                    if(calc)
                        d = mBteGrid[j, i].GetCalculatedChance();
                    else
                        d = mBteGrid[j, i].GetExperimentalChance();

                    csvLine += d;
                    csvLine += ",";
                }
                csvLine += "\r\n";
            }
            return csvLine;
        }
    }
}
