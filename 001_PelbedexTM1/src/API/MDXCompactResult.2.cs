/*
 * Wraps a single MDXResult under a Value property for deserialization.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class MDXCompactResult
    {
        public MDXResult Value { get; set; }
    }
}
