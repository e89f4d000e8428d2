/*
 * JSON body for writing to cells: a target cube, the cell tuples and a value, with an optional
 * reference cube and cell.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class TM1CellUpdateRequest
    {
        /// <summary>
        /// NullValueHandling.Ignore leaves the bound field out entirely when null, whereas Cells
        /// and Value have no such setting and are written under their own names even when null.
        /// </summary>
        [JsonProperty("Cube@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public string Cube { get; set; }

        public List<TM1Tuple> Cells { get; set; }

        public string Value { get; set; }

        [JsonProperty("ReferenceCube@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public string ReferenceCube { get; set; }

        [JsonProperty("ReferenceCell@odata.bind", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> ReferenceCell { get; set; }
    }

    public class TM1Tuple
    {
        [JsonProperty("Tuple@odata.bind")]
        public List<string> Tuple { get; set; }
    }
}
