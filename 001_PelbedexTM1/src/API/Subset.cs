/*
 * JSON model of a dimension subset, read and written through Newtonsoft.Json. Each property is
 * bound to a named field, including the OData entity tag. It nests the owning hierarchy and an
 * element array, either of which may be null when the payload omits it.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class Subset
    {
        [JsonProperty("@odata.etag")]
        public string OdataEtag { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("UniqueName")]
        public string UniqueName { get; set; }

        [JsonProperty("Expression")]
        public string Expression { get; set; }

        [JsonProperty("Alias")]
        public string Alias { get; set; }

        [JsonProperty("Hierarchy")]
        public Hierarchy Hierarchy { get; set; }

        [JsonProperty("Elements")]
        public Element[] Elements { get; set; }
    }
}
