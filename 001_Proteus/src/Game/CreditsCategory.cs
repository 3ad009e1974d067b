/*
 * A titled group of credit lines; the list is exposed directly, so callers add and read entries
 * through it.
 */
using System.Collections.Generic;

namespace Proteus.Game
{
    class CreditsCategory
    {
        public CreditsCategory(string title)
        {
            mTitle = title;
        }

        string mTitle;
        public string Title { get { return mTitle; } }
        
        List<string> mCredits = new List<string>();
        public List<string> Credits { get { return mCredits; } }

    }
}
