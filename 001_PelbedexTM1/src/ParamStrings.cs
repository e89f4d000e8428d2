/*
 * String helpers for splitting and escaping member and parameter names, plus a parser for
 * colon-separated instance names. MemberHelper splits on fixed separators ("&&", "::", ':'),
 * escapes names for MDX and URLs, and extracts bit fields from integers. InstanceName.Split turns
 * "instance:name" or "instance:name:id" into trimmed parts and flags any other shape as invalid.
 */
using System;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1
{
    public static class MemberHelper
    {
        /// <summary>
        /// Matches only the space character, not tabs or other whitespace.
        /// </summary>
        static Regex _whiteSpaceRemover = new Regex(" ");

        /// <summary>
        /// Captures three bracketed parts, with any single character between them because '.' is
        /// unescaped; "[Dim].[Hier].[Elem]" yields Dim, Hier and Elem.
        /// </summary>
        public static Regex MemberUniqueNameRegex = new Regex("\\[(.*?)\\].\\[(.*?)\\].\\[(.*?)\\]", RegexOptions.Compiled);

        public static string[] SplitMembers(string str)
        {
            return str.Split(new string[] { "&&" }, StringSplitOptions.None);
        }

        public static string[] SplitHierarchyElement(string str)
        {
            return str.Split(new string[] { "::" }, StringSplitOptions.None);
        }

        public static string[] SplitParameters(string name)
        {
            return name.Split(':');
        }

        public static string EscapeMDXName(string name)
        {
            // Doubles each closing bracket so the name can sit inside MDX brackets: "a]b" becomes
            // "a]]b".
            return name.Replace("]", "]]");
        }

        public static string EscapeURLName(string name)
        {
            // Single quotes are doubled before percent-encoding, so each quote reaches the URL as
            // two encoded quotes; a space becomes "%20".
            return Uri.EscapeDataString(name.Replace("'", "''"));
        }

        public static string RemoveWhiteSpace(string input)
        {
            return _whiteSpaceRemover.Replace(input, "");
        }

        public static int SubBits(int value, int start, int length)
        {
            // Returns length bits, starting at the 1-based bit position start. For example, value
            // 44 (101100), start 3 and length 3 give 44 >> 2 = 11, and 11 & 7 = 3.
            return (value >> (start - 1)) & ((1 << length) - 1);
        }
    }

    public class InstanceName
    {
        public string Instance { get; private set; }
        public string Name { get; private set; }
        public string ID { get; private set; }
        public bool IsInvalid { get; private set; }
        public bool Has3Parts { get; private set; }

        public static InstanceName Split(string name)
        {
            var split = name.Split(':');

            // Only two or three colon-separated parts are accepted; any other count returns an
            // object with IsInvalid set and every string left null.
            if (split.Length < 2 || split.Length > 3)
            {
                return new InstanceName { IsInvalid = true };
            }

            var result = new InstanceName { Instance = split[0].Trim(), Name = split[1].Trim() };
            if (split.Length == 3)
            {
                result.ID = split[2].Trim();
                result.Has3Parts = true;
            }
            return result;
        }

        public override string ToString()
        {
            // ID is not included, so a three-part name prints as only its first two parts.
            return this.Instance + ":" + this.Name;
        }
    }
}
