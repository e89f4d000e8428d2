/*
 * Compares and hashes strings while ignoring space characters and letter case, so "Net Sales" and
 * "netsales" count as equal as dictionary keys and sort together. Only the space character is
 * removed; tabs and other whitespace still count. Hashing strips spaces in the same way, which
 * keeps hashes consistent with Equals.
 */
using System;
using NLog;
using NLog.Config;
using RestSharp;
using Pelbedex.TM1.API;
using Newtonsoft.Json;

namespace Pelbedex.TM1
{
    internal class CaseAndSpaceInsensitiveComparer : StringComparer
    {
        public override int Compare(string x, string y)
        {
            // Equal strings, including two nulls, return 0 before any stripping; a null sorts
            // before any non-null string.
            if (x == y)
            {
                return 0;
            }
            else if (x == null)
            {
                return -1;
            }
            else if (y == null)
            {
                return 1;
            }

            // Example: "Net Sales" becomes "NetSales", which then compares as 0 against "netsales"
            // under OrdinalIgnoreCase.
            x = x.Replace(" ", "");
            y = y.Replace(" ", "");

            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(string x, string y)
        {
            if (x == y)
            {
                return true;
            }
            else if (x == null || y == null)
            {
                return false;
            }

            x = x.Replace(" ", "");
            y = y.Replace(" ", "");

            // Once spaces are removed, a length difference already rules out equality, so the full
            // comparison is skipped.
            if (x.Length != y.Length)
            {
                return false;
            }

            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public override int GetHashCode(string obj)
        {
            if (obj == null)
            {
                // Unlike Equals, hashing rejects null, so null cannot be used as a key in a
                // collection built with this comparer.
                throw new ArgumentNullException("obj");
            }
            else
            {
                return OrdinalIgnoreCase.GetHashCode(obj.Replace(" ", ""));
            }
        }
    }
}
