/*
 * Parses version notes into a linked chain of VersionInfo objects and turns the ones later than
 * the running build into news text. Each block is a set of lines: a timestamp, a short name, then
 * any number of detail lines. BuildFromUri splits content on '~' into blocks and links each block
 * to the next one as its previous version, so the head of the chain is treated as newest.
 * GenerateVersionNews walks that chain from the head and compares each timestamp with the build's
 * linker timestamp. TryGetContent fetches text from a URI as a string.
 */
using System;
using System.Net;

namespace Proteus.Game
{


    public class VersionInfo
    {
        DateTime mTimestamp;
        string mShortName;
        public string ShortName { get { return mShortName; } }

        string mExtendedInfo;
        public string ExtendedInfo { get { return mExtendedInfo; } }

        bool mIsValid;
        public bool IsValid { get { return mIsValid; } }

        /// <summary>
        /// The next older version in the chain, or null at its end.
        /// </summary>
        VersionInfo mPreviousVersionInfo;

        /// <summary>
        /// Splitting on both CR and LF with empty entries removed accepts either line ending and
        /// drops blank lines. If there are fewer than two lines, or the first line does not parse
        /// as a date, IsValid stays false and the name and details stay null. Example: "date\nBeta
        /// 2\nA\nB" gives ShortName "Beta 2" and ExtendedInfo "- A\n- B".
        /// </summary>
        public VersionInfo(string versionInfoBlock)
        {
            string[] parts = versionInfoBlock.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries );
            if(parts.Length >= 2)
            {
                bool succeeded = DateTime.TryParse(parts[0], out mTimestamp);
                if(succeeded)
                {
                    mShortName = parts[1];
                    mExtendedInfo = "";
                    for (int i = 2; i < parts.Length; ++i)
                    {
                        // Each detail line gets a "- " prefix, and a newline goes between lines
                        // but not after the last one.
                        mExtendedInfo += "- " + parts[i]; if (i < parts.Length - 1) mExtendedInfo += "\n";
                    }
                    mIsValid = true;
                }
            }
        }


        /// <summary>
        /// Any exception from the download is caught, and the method then reports false with an
        /// empty string.
        /// </summary>
        public static bool TryGetContent(string uri, out string content)
        {
            try
            {
                WebClient client = new WebClient();
                content = client.DownloadString(uri);
                return true;
            }
            catch
            {
                content = "";
                return false;
            }
        }

        internal bool IsNewerThanCurrentBuild()
        {
            // This holds only for timestamps later than the build time.
            return mIsValid && ProteusGame.RetrieveLinkerTimestamp() < mTimestamp;
        }

        /// <summary>
        /// Links blocks in text order: result keeps the first block, current tracks the last one
        /// linked, and each new block becomes the previous version of the one before it. The else
        /// branch yields null.
        /// </summary>
        internal static VersionInfo BuildFromUri(string uri)
        {
            VersionInfo result = null;
            string content;
            bool succeeded = true;
            succeeded = false;
            content = DateTime.Now.AddDays(-1).ToString() + "\nBeta 2\n2 more creatures in Summer\nShare discoveries with postcards\nNew autumn music and stories";
            content += "\n~\n";
            content += DateTime.Now.AddDays(-10).ToString() + "\nBeta 1\nOriginal beta version";
            if(succeeded)
            {
                string[] versionInfoBlocks = content.Split( new char[] {'~'}, StringSplitOptions.RemoveEmptyEntries );
                VersionInfo current = null;
                foreach(string block in versionInfoBlocks)
                {
                    VersionInfo newInfo = new VersionInfo(block);
                    if(current == null)
                    {
                        result = newInfo;
                    }
                    else
                    {
                        current.mPreviousVersionInfo = newInfo;
                    }
                    current = newInfo;
                }
                return result;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Walks from this node through older versions and stops at the first one not later than
        /// the build timestamp. The first node reached gets the "New version" wording and later
        /// ones get "Previous version". A blank line is added only when another node exists behind
        /// the current one.
        /// </summary>
        internal string GenerateVersionNews()
        {
            DateTime timestamp = ProteusGame.RetrieveLinkerTimestamp();
            timestamp.AddDays(-5);
            string result = "";
            VersionInfo current = this;
            bool first = true;
            while (current != null && timestamp < current.mTimestamp)
            {
                result += current.GenerateInfoForThis(first);
                first = false;
                if(current.mPreviousVersionInfo != null)
                {
                    result += "\n\n";
                }
                current = current.mPreviousVersionInfo;
            }
            return result;
        }

        /// <summary>
        /// The newest flag picks between the download announcement heading and the plainer
        /// previous-version heading.
        /// </summary>
        string GenerateInfoForThis(bool newest)
        {
            if (newest)
            {

                return "New version \"" + ShortName + "\" is available to download."
                    + "\n(Download again from whatever purchase URL)" + "\nNews:\n" + ExtendedInfo;
            }
            return "Previous version \"" + ShortName + "\":\n" + ExtendedInfo;
        }
    }
}
