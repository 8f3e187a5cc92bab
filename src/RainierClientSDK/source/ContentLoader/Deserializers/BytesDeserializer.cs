/*
 * Hands back the loaded byte array itself, so byte[] content loads without parsing.
 */
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.LoadResults;

namespace RainierClientSDK.source.ContentLoader.Deserializers
{
    public class BytesDeserializer : IDeserializer<byte[]>
    {
        public byte[] Deserialize(LoadResult content, DataSourceContext context)
        {
            return content.Bytes;
        }
    }
}
