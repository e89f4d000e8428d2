/*
 * JSON body for creating a cell annotation, with the object name, location, type and comment text.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Pelbedex.TM1.API
{
    public class TM1CellAnnotationCreateRequest
    {
        /// <summary>
        /// The list starts empty, so callers can add bound references without a null check, and it
        /// serialises as an empty array instead of null.
        /// </summary>
        [JsonProperty("ApplicationContext@odata.bind")]
        public List<string> ApplicationContext { get; set; } = new List<string>();

        [JsonProperty("DimensionalContext@odata.bind")]
        public List<string> DimensionalContext { get; set; } = new List<string>();

        [JsonProperty("commentLocation")]
        public string CommentLocation { get; set; }

        /// <summary>
        /// Defaults to "ANNOTATION", so callers set it only for another type.
        /// </summary>
        [JsonProperty("commentType")]
        public string CommentType { get; set; } = "ANNOTATION";

        [JsonProperty("commentValue")]
        public string CommentValue { get; set; }

        [JsonProperty("objectName")]
        public string ObjectName { get; set; }
    }
}
