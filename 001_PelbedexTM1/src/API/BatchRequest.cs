/*
 * One entry of a $batch request; the lower-case property names are the wire names of the entry.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class BatchRequest<T>
    {
        public string id { get; set; }

        public string method { get; set; }

        public string url { get; set; }

        public Dictionary<string, object> headers { get; set; }

        public T body { get; set; }
    }
}
