/*
 * Reads a compact, array-based query result into an MDXResult, where the first entry is the result
 * ID and the second is an array of cell arrays. MDXCompactResult holds the converted result under
 * Value, and the converter applies only to the MDXResult type.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Pelbedex.TM1.API
{
    public class MDXCompactResult
    {
        public MDXResult Value { get; set; }
    }

    public class MDXCompactResultConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(MDXResult);
        }

        /// <summary>
        /// Each cell array must hold at least four entries: index 0 is not read, 1 is the value, 2
        /// the update flag and 3 the annotation flag. For ["v", [[0, 12.5, 1, false], [1, null,
        /// null, true]]] the cells become {12.5, 1, false} and {null, -1, true}.
        /// </summary>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            JArray array = JArray.Load(reader);

            // Fills an MDXResult the serializer already has when one is passed in, overwriting its
            // ID and Cells.
            MDXResult result = existingValue as MDXResult ?? new MDXResult();

            result.ID = (string)array[0];

            JArray cellsArray = (JArray)array[1];

            List<Cell> cells = new List<Cell>(cellsArray.Count);

            foreach (JToken cellArray in cellsArray)
            {
                object value = null;

                JToken cellValue = ((JArray)cellArray)[1];

                // Null stays null, strings stay strings, and any other token is read as a double;
                // a token that cannot be converted becomes 0.
                if (cellValue.Type != JTokenType.Null)
                {
                    if (cellValue.Type == JTokenType.String)
                    {
                        value = (string)cellValue;
                    }
                    else
                    {
                        try
                        {
                            value = (double)cellValue;
                        }
                        catch
                        {
                            value = 0d;
                        }
                    }
                }

                // -1 stands for an absent or non-integer update flag; annotation likewise falls
                // back to false unless a boolean is present.
                int updateable = -1;

                cellValue = ((JArray)cellArray)[2];

                if (cellValue.Type != JTokenType.Null)
                {
                    if (cellValue.Type == JTokenType.Integer)
                    {
                        updateable = (int)cellValue;
                    }
                }

                bool annotated = false;

                cellValue = ((JArray)cellArray)[3];

                if (cellValue.Type != JTokenType.Null)
                {
                    if (cellValue.Type == JTokenType.Boolean)
                    {
                        annotated = (bool)cellValue;
                    }
                }

                cells.Add(new Cell() { Value = value, Updateable = updateable, Annotated = annotated });
            }

            result.Cells = cells.ToArray();

            return result;
        }

        /// <summary>
        /// Delegates writing to the serializer.
        /// </summary>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
