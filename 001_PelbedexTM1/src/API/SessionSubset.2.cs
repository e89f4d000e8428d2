/*
 * Subset description holding a name, unique name, defining expression and array of elements.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class SessionSubset
    {
        public string Name { get; set; }
        public string UniqueName { get; set; }
        public string Expression { get; set; }
        public Element[] Elements { get; set; }
    }
}
