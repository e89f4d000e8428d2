/*
 * Attribute values for one locale; the name-keyed converter builds the dictionary from the JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class LocalizedAttribute
    {
        public string LocaleID { get; set; }

        [JsonConverter(typeof(TM1NameDictionaryConverter<string>))]
        public Dictionary<string, string> Attributes { get; set; }
    }
}
