/*
 * Parses loaded bytes as JSON into T, using the settings the deserializer was built with.
 */
using System.IO;
using Newtonsoft.Json;
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.LoadResults;

namespace RainierClientSDK.source.ContentLoader.Deserializers
{
    public class JsonDeserializer<T> : IDeserializer<T>
    {
        private readonly JsonSerializerSettings _settings;

        public JsonDeserializer(JsonSerializerSettings settings)
        {
            _settings = settings;
        }

        public T Deserialize(LoadResult content, DataSourceContext context)
        {
            // StreamReader drops a byte order mark the file may start with.
            using (var reader = new JsonTextReader(new StreamReader(new MemoryStream(content.Bytes))))
            {
                // A serializer is created on each call from the stored settings; null settings
                // give Json.NET's defaults.
                return JsonSerializer.Create(_settings).Deserialize<T>(reader);
            }
        }
    }
}
