/*
 * Shape for a response item of which only Name is read.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.API
{
    public class NameResult
    {
        public string Name { get; set; }
    }
}
