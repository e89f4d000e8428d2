/*
 * Merge request body whose Target is sent as an OData binding to the merge target.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class SandboxMergeRequest
    {
        [JsonProperty("Target@odata.bind")]
        public string Target { get; set; }
    }
}
