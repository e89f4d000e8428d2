/*
 * Data shapes for a parsed MDX statement delivered as JSON with lower-case keys. They hold the
 * calculated members from WITH, the SELECT clause with its axes, the FROM cube name and the WHERE
 * slicer entries. Each part keeps its raw clause text next to the pieces split out of it.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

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
        /// Has no JsonProperty, so it binds to the key Axes; Json.NET's default name matching
        /// ignores case, so axes matches too.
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
    /// One slicer member, split into its dimension, hierarchy and element names.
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
