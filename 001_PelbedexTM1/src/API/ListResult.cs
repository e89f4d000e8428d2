/*
 * Generic wrapper for responses that carry their items as an array under Value.
 */
using Newtonsoft.Json;
using NLog;

namespace Pelbedex.TM1.API
{
    public class ListResult<T>
    {
        public T[] Value { get; set; }
    }

}
