/*
 * Describes one weighted parent–child link in a hierarchy, both by element names and by linked
 * element and hierarchy objects.
 */
using Newtonsoft.Json;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class Edge
    {
        /// <summary>
        /// Specifies fully qualified name of the parent element
        /// </summary>
        public string ParentName { get; set; }

        /// <summary>
        /// Specifies fully qualified name of the component
        /// </summary>
        public string ComponentName { get; set; }

        /// <summary>
        /// Specifies weight of the edge, for example, the level of consolidation
        /// </summary>
        public double Weight { get; set; }

        public Hierarchy Hierarchy { get; set; }

        /// <summary>
        /// Newtonsoft.Json leaves these objects null when a reply carries only the names above.
        /// </summary>
        public Element Parent { get; set; }

        public Element Component { get; set; }
    }
}
