using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    /// <summary>
    /// Merge target sent as an OData bind reference.
    /// </summary>
    public class SandboxMergeRequest
    {
        [JsonProperty(PropertyName = "Target@odata.bind")]
        public string Target { get; set; }
    }
}
