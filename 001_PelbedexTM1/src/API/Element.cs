/*
 * Models one hierarchy element: its name, numeric position details, type, attribute values keyed
 * by attribute name, and parent elements. Attributes are read through a custom converter rather
 * than default dictionary mapping.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using RestSharp;

namespace Pelbedex.TM1.API
{
    public class Element
    {
        /// <summary>
        /// Name of the element
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Index of the element
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Indent of the element
        /// </summary>
        public int Indent { get; set; }

        /// <summary>
        /// Level of the element
        /// </summary>
        public int Level { get; set; }

        /// <summary>
        /// Type of the element
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// Attributes of the element
        /// </summary>
        [JsonConverter(typeof(TM1NameDictionaryConverter<string>))]
        public Dictionary<string, string> Attributes { get; set; }

        /// <summary>
        /// Each parent is a full Element, so it can hold its own Parents in turn. The array is null
        /// when the JSON omits it.
        /// </summary>
        public Element[] Parents { get; set; }

    }
}
