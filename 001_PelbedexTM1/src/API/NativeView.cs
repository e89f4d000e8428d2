/*
 * JSON shape of a stored view definition. Its row, column and title axes each point to a subset,
 * and titles also name the selected element; empty-suppression flags and a format string complete
 * it.
 */
using Newtonsoft.Json;
using System;

namespace Pelbedex.TM1.API
{
    public class NativeView
    {
        [JsonProperty("@odata.type")]
        public string Type { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Columns")]
        public Column[] Columns { get; set; }

        [JsonProperty("Rows")]
        public Row[] Rows { get; set; }

        [JsonProperty("Titles")]
        public Title[] Titles { get; set; }

        [JsonProperty("SuppressEmptyColumns")]
        public bool SuppressEmptyColumns { get; set; }

        [JsonProperty("SuppressEmptyRows")]
        public bool SuppressEmptyRows { get; set; }

        [JsonProperty("FormatString")]
        public string FormatString { get; set; }
    }

    public class Column
    {
        [JsonProperty("Subset")]
        public Subset Subset { get; set; }
    }

    public class Row
    {
        [JsonProperty("Subset")]
        public Subset Subset { get; set; }
    }

    public class Title
    {
        [JsonProperty("Subset")]
        public Subset Subset { get; set; }

        /// <summary>
        /// Names the element chosen on a title axis.
        /// </summary>
        [JsonProperty("Selected")]
        public Selected Selected { get; set; }
    }

    public class Selected
    {
        [JsonProperty("Name")]
        public string Name { get; set; }
    }
}
