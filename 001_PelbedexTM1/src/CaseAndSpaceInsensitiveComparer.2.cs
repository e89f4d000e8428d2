/*
 * Compares, equates and hashes strings while ignoring every space character and letter case, so
 * "Sales Cube" and "salescube" match. Spaces are stripped from both sides and the rest is compared
 * ordinally, ignoring case.
 */
using System;

namespace Pelbedex.TM1
{
    class CaseAndSpaceInsensitiveComparer : StringComparer
    {
        public override int Compare(string x, string y)
        {
            // Equal strings, including two nulls, give 0 here; otherwise a null sorts before any
            // non-null string.
            if (x == y)
                return 0;
            if (x == null)
                return -1;
            else if (y == null)
                return 1;
            else
            {
                x = x.Replace(" ", "");
                y = y.Replace(" ", "");
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
            }
        }

        public override bool Equals(string x, string y)
        {
            if (x == y)
                return true;
            if (x == null || y == null)
                return false;
            else
            {
                x = x.Replace(" ", "");
                y = y.Replace(" ", "");
                // After spaces are stripped, strings of different lengths cannot match, so the
                // ordinal comparison is skipped.
                if (x.Length != y.Length)
                    return false;
                return string.Compare(x, y, StringComparison.OrdinalIgnoreCase) == 0;
            }
        }

        public override int GetHashCode(string obj)
        {
            if (obj == null)
            {
                throw new ArgumentNullException("obj");
            }
            // Hashes the space-free, lowercased text, following the normalisation Equals uses; a
            // null argument throws instead.
            return obj.Replace(" ", "").ToLower().GetHashCode();
        }
    }
}
