/*
 * Serializable view definition holding its OData type tag, name, column, row and title subsets,
 * empty-suppression switches and format string. Each JsonProperty pins the exact JSON key, with
 * Type mapped to the "@odata.type" annotation.
 */
using System;
using Newtonsoft.Json;

namespace Pelbedex.TM1.API
{
    public class NativeView
    {
        [JsonProperty(PropertyName = "@odata.type")]
        public string Type { get; set; }

        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "Columns")]
        public Column[] Columns { get; set; }

        [JsonProperty(PropertyName = "Rows")]
        public Row[] Rows { get; set; }

        [JsonProperty(PropertyName = "Titles")]
        public Title[] Titles { get; set; }

        [JsonProperty(PropertyName = "SuppressEmptyColumns")]
        public bool SuppressEmptyColumns { get; set; }

        [JsonProperty(PropertyName = "SuppressEmptyRows")]
        public bool SuppressEmptyRows { get; set; }

        [JsonProperty(PropertyName = "FormatString")]
        public string FormatString { get; set; }
    }

    /// <summary>
    /// Column and row entries each carry only a subset.
    /// </summary>
    public class Column
    {
        [JsonProperty(PropertyName = "Subset")]
        public Subset Subset { get; set; }
    }

    public class Row
    {
        [JsonProperty(PropertyName = "Subset")]
        public Subset Subset { get; set; }
    }

    /// <summary>
    /// A title entry pairs a subset with the one element currently selected, given by name through
    /// Selected.
    /// </summary>
    public class Title
    {
        [JsonProperty(PropertyName = "Subset")]
        public Subset Subset { get; set; }

        [JsonProperty(PropertyName = "Selected")]
        public Selected Selected { get; set; }
    }

    public class Selected
    {
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }
    }
}
