/*
 * Turns a compact JSON array into an MDXResult: element 0 is the ID and element 1 is an array of
 * cells, each a small array read by position. Each cell becomes a Cell with its value, updateable
 * ordinal and annotation flag, in input order. Writing hands the object straight back to the
 * serializer.
 */
#region using

using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

#endregion using

namespace Pelbedex.TM1.API
{
    public class MDXCompactResultConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(MDXResult);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // A JSON null yields a null result rather than an empty MDXResult.
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }

            JArray obj = JArray.Load(reader);
            // Reusing an existing MDXResult lets deserialization fill a given object in place.
            var result = existingValue as MDXResult ?? new MDXResult();

            result.ID = (string)obj[0];
            JArray cells = (JArray)obj[1];

            List<Cell> list = new List<Cell>(cells.Count);
            foreach (JToken item in cells)
            {
                object value = null;

                // Slot 0 of each cell is never read; slots 1 to 3 must exist, or indexing throws.
                JToken token = ((JArray)item)[1];
                if (token.Type != JTokenType.Null)
                {
                    if (token.Type == JTokenType.String)
                    {
                        value = token.ToString();
                    }
                    else
                    {
                        // Non-string tokens are cast to double; any token the cast rejects becomes
                        // 0 instead of failing the whole read.
                        try
                        {
                             value = (double)token;

                        }
                        catch
                        {
                            value = 0d;
                        }
                    }
                }
                
                // Stays -1 when the ordinal is null or not an integer.
                int UpdateableOrdinal = -1;
                token = ((JArray)item)[2];
                if (token.Type != JTokenType.Null)
                {
                    if (token.Type == JTokenType.Integer)
                    {
                        UpdateableOrdinal = (int)token;
                    }
                }

                // Stays false unless slot 3 holds a real boolean.
                bool Annotated = false;
                token = ((JArray)item)[3];
                if (token.Type != JTokenType.Null)
                {
                    if (token.Type == JTokenType.Boolean)
                    {
                        Annotated = (bool)token;
                    }
                }

                list.Add(new Cell { Value = value, Updateable = UpdateableOrdinal, Annotated = Annotated });
            }

            result.Cells = list.ToArray();

            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }

    }

}
