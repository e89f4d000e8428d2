/*
 * Holds one hierarchy member with its element, parent, level, plain and localized attributes, and
 * two packed display integers. Read-only getters decode indent, expansion, level and same-parent
 * flags from DisplayInfo and DisplayInfoAbove through MemberHelper.SubBits. SplitUniqueName breaks
 * UniqueName into three parts with MemberHelper's regex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class Member
    {
        public Hierarchy Hierarchy { get; set; }
        public string Name { get; set; }
        public string UniqueName { get; set; }
        public string Type { get; set; }

        public int Ordinal { get; set; }
        public double Weight { get; set; }

        public Element Element { get; set; }

        public Element Parent { get; set; }
        public int Indent { get; set; }
        public bool Expanded { get; set; }
        public Level Level { get; set; }

        /// <summary>
        /// Packed integers for this member and the one above it; the computed getters further down
        /// read bit fields out of them.
        /// </summary>
        public int DisplayInfo { get; set; }
        public int DisplayInfoAbove { get; set; }

        [JsonConverter(typeof(CaseInsensitiveDictionaryConverter<string>))]
        public Dictionary<string, string> Attributes { get; set; }

        public LocalizedAttribute[] LocalizedAttributes { get; set; }

        //Function to split the unique name part into the name, attribute name and locale
        public string[] SplitUniqueName()
        {
            // Returns three slots filled from groups 1 to 3 of the first regex match. With no
            // match, or with a match whose group count is not exactly four (the whole match plus
            // three captures), all three slots stay null. A null UniqueName makes Regex.Matches
            // throw.
            string[] uniqueNameSplit = new string[3];
            MatchCollection uniqueNameMatches = MemberHelper.MemberUniqueNameRegex.Matches(this.UniqueName);

            if (uniqueNameMatches.Count > 0)
            {
                Match uniqueNameMatch = uniqueNameMatches[0];
                if (uniqueNameMatch.Groups.Count == 4)
                {
                    uniqueNameSplit[0] = uniqueNameMatch.Groups[1].Value;
                    uniqueNameSplit[1] = uniqueNameMatch.Groups[2].Value;
                    uniqueNameSplit[2] = uniqueNameMatch.Groups[3].Value;
                }
            }
            return uniqueNameSplit;
        }

        //Derive the properties from the DisplayInfo attribute values generated from Properties MDX function
        public int Indent2
        { get => MemberHelper.SubBits(DisplayInfo, 1, 8); }

        /// <summary>
        /// Each getter decodes on every read rather than storing a value, so it follows later
        /// changes to DisplayInfo or DisplayInfoAbove; the Above variants read DisplayInfoAbove.
        /// </summary>
        public int IndentAbove2
        { get => MemberHelper.SubBits(DisplayInfoAbove, 1, 8); }

        /// <summary>
        /// Flags call SubBits with length 1 at position 17 (expanded) or 18 (same parent) and are
        /// true only when it returns exactly 1.
        /// </summary>
        public bool Expanded2
        { get => MemberHelper.SubBits(DisplayInfo, 17, 1) == 1; }

        public bool ExpandedAbove2
        { get => MemberHelper.SubBits(DisplayInfoAbove, 17, 1) == 1; }

        public int Level2
        { get => MemberHelper.SubBits(DisplayInfo, 1, 8); }

        public int LevelAbove2
        { get => MemberHelper.SubBits(DisplayInfoAbove, 1, 8); }

        public bool ParentAboveIsTheSame
        { get => MemberHelper.SubBits(DisplayInfo, 18, 1) == 1; }

        public bool ParentBelowIsTheSame
        { get => MemberHelper.SubBits(DisplayInfoAbove, 18, 1) == 1; }

    }
}
