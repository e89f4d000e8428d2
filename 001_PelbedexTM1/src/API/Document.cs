/*
 * The document entity behind an application content item.
 */
using System;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class Document
    {
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        public string ID { get; set; }

        public string Name { get; set; }

        public DateTime? LastUpdated { get; set; }
    }
}
