/*
 * Attribute values for one locale ID; Member.LocalizedAttributes holds an array of these.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class LocalizedAttribute
    {
        public string LocaleID { get; set; }

        [JsonConverter(typeof(CaseInsensitiveDictionaryConverter<string>))]
        public Dictionary<string, string> Attributes { get; set; }
    }
}
