/*
 * Maps the JSON of a parsed MDX statement onto its parts: WITH definitions, the SELECT clause with
 * its axes and sets, the FROM cube name and the WHERE slicer entries. JsonProperty names map the
 * lower-case JSON keys onto these properties. Each part keeps its raw text in Clause alongside the
 * parsed pieces.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class MDXParserResponse
    {
        [JsonProperty("with")]
        public List<With> With { get; set; }

        [JsonProperty("select")]
        public Select Select { get; set; }

        [JsonProperty("from")]
        public string From { get; set; }

        [JsonProperty("where")]
        public List<MDXParserWhere> Where { get; set; }
    }

    public class With
    {
        [JsonProperty("clause")]
        public string Clause { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("expression")]
        public string Expression { get; set; }
    }

    public class Select
    {
        [JsonProperty("clause")]
        public string Clause { get; set; }

        /// <summary>
        /// Axes has no JsonProperty, so Newtonsoft fills it from a key such as "axes" through its
        /// default case-insensitive property matching.
        /// </summary>
        public List<MDXParserAxis> Axes { get; set; }
    }

    public class MDXParserAxis
    {
        [JsonProperty("clause")]
        public string Clause { get; set; }

        [JsonProperty("axisName")]
        public string AxisName { get; set; }

        [JsonProperty("isNonEmpty")]
        public bool IsNonEmpty { get; set; }

        [JsonProperty("isCrossJoin")]
        public bool IsCrossJoin { get; set; }

        [JsonProperty("sets")]
        public List<MDXParserSet> Sets { get; set; }
    }

    public class MDXParserSet
    {
        [JsonProperty("clause")]
        public string Clause { get; set; }
    }

    /// <summary>
    /// One entry per WHERE member, giving its dimension, hierarchy and element names next to the
    /// raw clause text.
    /// </summary>
    public class MDXParserWhere
    {
        [JsonProperty("clause")]
        public string Clause { get; set; }

        [JsonProperty("dimension")]
        public string Dimension { get; set; }

        [JsonProperty("hierarchy")]
        public string Hierarchy { get; set; }

        [JsonProperty("element")]
        public string Element { get; set; }
    }
}
