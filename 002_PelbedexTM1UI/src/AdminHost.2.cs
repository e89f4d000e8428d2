/*
 * Gives AdminHost value equality based solely on its URL string, with a hash code that stays
 * consistent with that equality.
 */
using System;

namespace Pelbedex.TM1.UI
{
    public class AdminHost : IEquatable<AdminHost>
    {
		public String URL { get; set; }

        public Boolean Equals(AdminHost other)
        {
            if (other == null)
            {
                return false;
            }
            return URL == other.URL;
        }
        public override Boolean Equals(Object obj)
        {
            // Any object that is not an AdminHost becomes null here, so it compares unequal.
            return Equals(obj as AdminHost);
        }
        public override Int32 GetHashCode()
        {
            unchecked
            {
                // A null URL hashes to the constant 204, which matches Equals treating two null
                // URLs as equal.
                return 17 * 12 + (URL == null ? 0 : URL.GetHashCode());
            }
        }
    }
}
