/*
 * Holds a drill-through script's name and the OData type tag read from the "@odata.type" JSON key.
 */
using Newtonsoft.Json;
using System;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class DrillthroughScript
    {
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        public string Name { get; set; }
    }
}
