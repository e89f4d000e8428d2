/*
 * Connection record for serialisation; PulseEnvironment is left out of the JSON when it is null.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class Connection
    {

        public string URL { get; set; }
        public string Name { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string PulseEnvironment { get; set; }
    }
}
