/*
 * Holds a script's name and the OData type read from "@odata.type".
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class DrillthroughScript
    {
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        public string Name { get; set; }
    }
}
