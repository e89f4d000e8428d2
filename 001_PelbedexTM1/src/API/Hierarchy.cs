/*
 * Describes a hierarchy of a dimension. It holds the hierarchy's default member, unique name,
 * public and private subsets, and the attributes its elements may carry, and inherits its
 * remaining fields from NameResult.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class Hierarchy : NameResult
    {
        public NameResult DefaultMember { get; set; }

        public Dimension Dimension { get; set; }

        public string UniqueName { get; set; }

        public List<Subset> Subsets { get; set; }

        public List<Subset> PrivateSubsets { get; set; }

        public ElementAttribute[] ElementAttributes { get; set; }
    }
}
