/*
 * Wrapper that Load deserializes the instances reply into when the server version is 2.4 or later.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class InstancesResponse
    {
        public List<Instance> Instances { get; set; }
        public List<object> Errors { get; set; }
    }
}
