/*
 * Splits and escapes names using fixed separators: "&&" between members, "::" between hierarchy
 * and element, and ":" between parameters. Splitting keeps empty parts, and every helper throws on
 * null input.
 */
using System;
using System.Text.RegularExpressions;

namespace Pelbedex.TM1
{
    public static class MemberHelper
    {
        private static Regex _whiteSpaceRemover = new Regex(" ");

        public static Regex MemberUniqueNameRegex = new Regex(@"\[(.*?)\].\[(.*?)\].\[(.*?)\]", RegexOptions.Compiled);

        public static string[] SplitMembers(string str)
        {
            return str.Split(new[] { "&&" }, StringSplitOptions.None);
        }

        public static string[] SplitHierarchyElement(string str)
        {
            return str.Split(new[] { "::" }, StringSplitOptions.None);
        }

        public static string[] SplitParameters(string name)
        {
            return name.Split(':');
        }

        public static string EscapeMDXName(string name)
        {
            // Doubles closing brackets: "a]b" becomes "a]]b".
            return name.Replace("]", "]]");
        }

        public static string EscapeURLName(string name)
        {
            // Doubles single quotes before percent-encoding, so "O'Neil" is encoded from
            // "O''Neil".
            return Uri.EscapeDataString(name.Replace("'", "''"));
        }

        public static string RemoveWhiteSpace(string input)
        {
            // Removes only the space character, not tabs or line breaks.
            return MemberHelper._whiteSpaceRemover.Replace(input, "");
        }

        public static int SubBits(int value, int start, int length)
        {
            // start is counted from 1. Example: SubBits(44, 3, 2) shifts 101100 right by 2 to
            // 1011, then masks with 11, giving 3.
            return (value >> (start - 1)) & ((1 << length) - 1);
        }
    }
}
