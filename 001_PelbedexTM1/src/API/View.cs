/*
 * JSON model of a cube view, with its type tag, name, MDX and metadata.
 */
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class View
    {
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("MDX")]
        public string MDX { get; set; }

        [JsonProperty("Meta")]
        public ViewMeta ViewMeta { get; set; }

        /// <summary>
        /// Has no JsonProperty attribute, so Newtonsoft binds it under its own name "Private".
        /// </summary>
        public bool Private { get; set; }

        /// <summary>
        /// Builds a display name by adding markers to Name; for example, an MDX-type view "Sales"
        /// that is private shows as "Sales {...} (p)".
        /// </summary>
        public string Label
        {
            get {
                string value = Name;

                if (Type == "#ibm.tm1.api.v1.MDXView")
                {
                    value += " {...}";
                }

                if (Private)
                {
                    value += " (p)";
                }

                return value;
            }
        }
    }
}
