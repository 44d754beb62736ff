using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Security
{
    internal sealed class FeatureDictionaryJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) =>
            objectType == typeof(Dictionary<string, bool>);

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return new Dictionary<string, bool>();

            // ✅ Empty array → treat as empty features
            if (reader.TokenType == JsonToken.StartArray)
            {
                // Consume the array so the reader continues cleanly
                serializer.Deserialize<List<object>>(reader);
                return new Dictionary<string, bool>();
            }

            // ✅ Normal object → deserialize properly
            if (reader.TokenType == JsonToken.StartObject)
                return serializer.Deserialize<Dictionary<string, bool>>(reader)
                       ?? new Dictionary<string, bool>();

            // Safety fallback
            return new Dictionary<string, bool>();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
