/*
 * Reads a JSON object of TM1 names to values into a dictionary whose keys ignore case and spaces,
 * as TM1 names do; a JSON null value becomes null. Writes the dictionary back as an object.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Pelbedex.TM1.API
{
    public class TM1NameDictionaryConverter<T> : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(IDictionary<string, T>).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;

            var dictionary = new Dictionary<string, T>(new CaseAndSpaceInsensitiveComparer());

            foreach (var property in JObject.Load(reader).Properties())
            {
                dictionary[property.Name] = property.Value.Type == JTokenType.Null ? default(T) : property.Value.ToObject<T>(serializer);
            }

            return dictionary;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteStartObject();
            foreach (var entry in (IDictionary<string, T>)value)
            {
                writer.WritePropertyName(entry.Key);
                serializer.Serialize(writer, entry.Value);
            }
            writer.WriteEndObject();
        }
    }
}
