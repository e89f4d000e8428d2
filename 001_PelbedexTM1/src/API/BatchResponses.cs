/*
 * The answer to a $batch request: one response per entry, in the order they were sent.
 */
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class BatchResponses<T>
    {
        public List<Response<T>> responses { get; set; }
    }
}
