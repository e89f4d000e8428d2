/*
 * Gives AdminHost value equality by URL, so two hosts with the same URL, or both null, compare
 * equal and hash alike.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class AdminHost : IEquatable<AdminHost>
    {
        public string URL { get; set; }

        public bool Equals(AdminHost other)
        {
            if (other == null) return false;

            return this.URL == other.URL;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as AdminHost);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // 17 * 12 is the constant 204, and a null URL adds 0.
                return 17 * 12 +
                      (this.URL == null ? 0 : URL.GetHashCode());
            }
        }
    }
}
