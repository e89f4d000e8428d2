/*
 * Describes one member of a hierarchy, with display flags packed into the integers DisplayInfo and
 * DisplayInfoAbove. The properties ending in 2 and the parent flags take pieces of those integers
 * through MemberHelper.SubBits, while the plain properties keep values as delivered.
 * SplitUniqueName breaks UniqueName apart with MemberHelper's regex.
 */
using System;
using System.Collections.Generic;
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

        public int DisplayInfo { get; set; }

        public int DisplayInfoAbove { get; set; }

        [JsonConverter(typeof(TM1NameDictionaryConverter<string>))]
        public Dictionary<string, string> Attributes { get; set; }

        public LocalizedAttribute[] LocalizedAttributes { get; set; }

        /// <summary>
        /// Always returns three slots, which stay null unless the first regex match has exactly
        /// four groups; capture groups 1 to 3 then fill the slots in order. A null UniqueName makes
        /// Regex.Matches throw.
        /// </summary>
        public string[] SplitUniqueName()
        {
            string[] results = new string[3];

            MatchCollection matches = MemberHelper.MemberUniqueNameRegex.Matches(UniqueName);

            if (matches.Count > 0)
            {
                Match match = matches[0];

                if (match.Groups.Count == 4)
                {
                    results[0] = match.Groups[1].Value;
                    results[1] = match.Groups[2].Value;
                    results[2] = match.Groups[3].Value;
                }
            }

            return results;
        }

        /// <summary>
        /// Indent2 and Level2 pass the same arguments and so always return the same value;
        /// IndentAbove2 and LevelAbove2 do likewise for DisplayInfoAbove.
        /// </summary>
        public int Indent2
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfo, 1, 8);
            }
        }

        public int IndentAbove2
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfoAbove, 1, 8);
            }
        }

        /// <summary>
        /// The flag properties are true only when the extracted value is exactly 1.
        /// </summary>
        public bool Expanded2
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfo, 17, 1) == 1;
            }
        }

        public bool ExpandedAbove2
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfoAbove, 17, 1) == 1;
            }
        }

        public int Level2
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfo, 1, 8);
            }
        }

        public int LevelAbove2
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfoAbove, 1, 8);
            }
        }

        public bool ParentAboveIsTheSame
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfo, 18, 1) == 1;
            }
        }

        /// <summary>
        /// Reads DisplayInfoAbove, while ParentAboveIsTheSame reads DisplayInfo with the same
        /// arguments.
        /// </summary>
        public bool ParentBelowIsTheSame
        {
            get
            {
                return MemberHelper.SubBits(DisplayInfoAbove, 18, 1) == 1;
            }
        }

    }
}
