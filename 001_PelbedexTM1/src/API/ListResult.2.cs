/*
 * Generic holder for a reply whose items sit in a Value array of T.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class ListResult<T>
    {
        public T[] Value { get; set; }
    }
}
