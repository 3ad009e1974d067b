/*
 * A named colour lookup table whose entries are keyed by name. Tables can be copied (Set), blended
 * between two sources (Lerp), or built up as a weighted average. For a weighted average, start
 * from black with totals reset, call AddClut once per source with its weight, then call
 * DivideColours, which divides each colour by the weights that actually added to it.
 * FindNameOfColor looks colours up in reverse. The AddClut, Lerp and Set methods expect the tables
 * involved to share the same colour names.
 */
using System;
using System.Collections.Generic;
using Jalromex.Core;

namespace Proteus.World
{
    public class Clut
    {
        string mName;
        Dictionary<string, ClutEntry> mTable = new Dictionary<string, ClutEntry>();
        Dictionary<string, float> mTemporarySumTotals = new Dictionary<string, float>();

        /// <summary>
        /// One 8-bit step; FindNameOfColor treats channels closer than this as equal.
        /// </summary>
        const float tol = 1f / 255f;

        public string Name
        {
            get
            {
                return mName;
            }
        }

        public Clut(string name)
        {
            mName = name;
        }

        public void AddEntry(ClutEntry newEntry)
        {
            // Dictionary.Add throws if the name is already present.
            mTable.Add(newEntry.Name, newEntry);
        }

        public void AddEntry(string name, ColorF baseColor, string categories, float lightingAffect)
        {
            ClutEntry.Category cats = ParseCategories(categories);
            mTable.Add(name, new ClutEntry(name, baseColor, cats, lightingAffect));
        }

        ClutEntry.Category ParseCategories(string categories)
        {
            ClutEntry.Category cats = ClutEntry.Category.None;
            // Names are separated by ';' and combined as flags, so "A;B" sets both. Each piece
            // must exactly match an enum name, otherwise Enum.Parse throws; an empty piece fails
            // the same way.
            var catSet = categories.Split(';');
            foreach (string catString in catSet)
            {
                var catEnum = (ClutEntry.Category)Enum.Parse(typeof(ClutEntry.Category), catString);
                cats |= catEnum;
            }
            return cats;
        }

        internal ClutEntry GetEntry(string name)
        {
            ClutEntry entry;
            // Returns null when the name is absent, rather than throwing.
            mTable.TryGetValue(name, out entry);
            return entry;
        }

        public void Set(Clut otherClut)
        {
            DebugCheckDistinct(this, otherClut);

            foreach (string item in otherClut.mTable.Keys)
            {
                // Clones each entry so the two tables do not share entry objects. Names found only
                // in this table are kept.
                mTable[item] = otherClut.mTable[item].Clone();
            }

            DebugCheckDistinct(this, otherClut);
        }

        public void Lerp(Clut srcClutA, Clut srcClutB, float fractionOfB)
        {
            DebugCheckDistinct(this, srcClutA);

            // Iterates A's names, so B and this table must contain every one of them. For example,
            // fractionOfB 0.25 gives 75% A plus 25% B. Only BaseColor is changed.
            foreach (string item in srcClutA.mTable.Keys)
            {
                float fractionOfA = 1f - fractionOfB;
                ColorF lerpedColor = srcClutA.mTable[item].BaseColor * fractionOfA;
                lerpedColor += srcClutB.mTable[item].BaseColor * fractionOfB;
                mTable[item].BaseColor = lerpedColor;
            }
        }

        private static void DebugCheckDistinct(Clut clut, Clut clut2)
        {
            const string checkName = "cloud_above";
            var entry1 = clut.GetEntry(checkName);
            if (entry1 != null)
            {
                clut2.GetEntry(checkName);
            }
        }

        internal List<string> GetColourNames()
        {
            var list = new List<string>();
            list.AddRange(mTable.Keys);
            return list;
        }

        internal string FindNameOfColor(float r, float g, float b)
        {
            foreach (var kvp in mTable)
            {
                // Matches on Color, not BaseColor, and returns the first entry in dictionary order
                // that falls within tolerance on R, G and B. Alpha is ignored.
                ColorF col = kvp.Value.Color;

                if (Math.Abs(col.R - r) < tol &&
                    Math.Abs(col.G - g) < tol &&
                    Math.Abs(col.B - b) < tol)
                {
                    return kvp.Key;
                }
            }

            return null;
        }

        internal void SetAllToBlack()
        {
            foreach (string item in mTable.Keys)
            {
                mTable[item].BaseColor = new ColorF(0, 0, 0, 1);
            }
        }

        internal void ResetSumTotals()
        {
            mTemporarySumTotals.Clear();
        }

        internal void AddClut(Clut clut, float level, bool clamp)
        {
            // Every name in this table must also exist in the added table.
            foreach (string name in mTable.Keys)
            {
                // This has to be a variable, because structure accessors return a copy (getter) / access
                // a temporary (setter).  So not only would modifying the returned value do nothing, it obfuscates the code.
                ColorF otherColor = clut.mTable[name].BaseColor;
                // Black contributions are skipped and their weight is not counted. For example, if
                // only one source with level 0.4 is non-black for a name, the sum is 0.4 of its
                // colour and the total is 0.4, so DivideColours restores the full colour.
                if (!otherColor.IsBlack())
                {
                    mTable[name].BaseColor += otherColor * level;
                    float total;
                    if (mTemporarySumTotals.TryGetValue(name, out total))
                    {
                        mTemporarySumTotals[name] = total + level;
                    }
                    else
                    {
                        mTemporarySumTotals[name] = level;
                    }
                    if (clamp)
                    {
                        mTable[name].BaseColor.Clamp();
                    }
                }            
            }
        }

        internal void DivideColours()
        {
            foreach (var kvp in mTemporarySumTotals)
            {
                // Only names that received a contribution are divided, and alpha is left
                // untouched. The totals persist until ResetSumTotals, so dividing twice divides
                // twice.
                mTable[kvp.Key].BaseColor.MultiplyExceptAlpha(1f/kvp.Value);
            }
        }

        internal void ClampAllColours()
        {
            foreach (string item in mTable.Keys)
            {
                mTable[item].BaseColor.Clamp();
            }
        }
    }
}
