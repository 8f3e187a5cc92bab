/*
 * Typed deserializer that turns a load result, together with its source context, into a value of
 * T.
 */
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.LoadResults;

namespace RainierClientSDK.source.ContentLoader.Deserializers {
    public interface IDeserializer<T> : IDeserializerAdapter {
        T Deserialize(LoadResult content, DataSourceContext context);
    }
}
