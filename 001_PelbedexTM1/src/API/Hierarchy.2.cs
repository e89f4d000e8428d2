using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class Hierarchy: NameResult
    {
        /// <summary>
        /// Member of this hierarchy that will be chosen as the default when a view or subset is created
        /// </summary>
        public NameResult DefaultMember { get; set; }

        /// <summary>
        /// Dimension and Hierarchy reference each other, so serializing both directions can loop.
        /// </summary>
        public Dimension Dimension { get; set; }

        public string UniqueName { get; set; }

        /// <summary>
        /// Subsets holds public subsets and PrivateSubsets holds user-owned ones; either may be
        /// null when not expanded.
        /// </summary>
        public List<Subset> Subsets { get; set; }

        public List<Subset> PrivateSubsets { get; set; }

        /// <summary>
        /// https://www.ibm.com/support/knowledgecenter/en/SS9S6B_10.2.2/com.ibm.swg.ba.cognos.tm1_rest_api.10.2.2.doc/tm1_rest_r_element_attribute.html
        /// </summary>
        public ElementAttribute[] ElementAttributes { get; set; }
    }
}
