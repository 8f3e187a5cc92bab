using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharedLogicUtils.Config.Models
{
    // One key of an UploadDocument, valid between dates.from and dates.to (either may be empty: no limit).
    public class UploadDocumentEntry
    {
        public string keyName;
        public string contentType;
        [JsonConverter(typeof(ContentConverter))]
        public object content;
        public byte[] contentBinary;
        public bool isBinary;
        public Dates dates;

        // a struct so that an entry without "dates" reads as undated
        public struct Dates
        {
            public string from;
            public string to;
        }

        // JSON objects are read as Dictionary<string, object> (LocalConfigLoader merges entries through that cast), arrays as List<object>.
        private class ContentConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(object);

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                JToken token = JToken.Load(reader);
                switch (token.Type)
                {
                    case JTokenType.Object:
                        return token.ToObject<Dictionary<string, object>>(serializer);
                    case JTokenType.Array:
                        return token.ToObject<List<object>>(serializer);
                    default:
                        return ((JValue)token).Value;
                }
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                serializer.Serialize(writer, value);
            }
        }
    }
}
