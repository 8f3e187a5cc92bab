/*
 * Carries what the local strategy needs for one load of T: where the content is and the
 * deserializer for T.
 */
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.Deserializers;

namespace RainierClientSDK.source.ContentLoader.Strategies.Contexts
{
    public class LocalContentLoaderStrategyContext<T> : IContentLoaderStrategyContext
    {
        public DataSourceContext DataSourceContext { get; }
        public IDeserializer<T> Deserializer { get; }

        /// <summary>
        /// Marks this context as the one for the Local strategy.
        /// </summary>
        public ContentLoaderStrategy Strategy { get; } = ContentLoaderStrategy.Local;

        public LocalContentLoaderStrategyContext(DataSourceContext dataSourceContext, IDeserializer<T> deserializer)
        {
            DataSourceContext = dataSourceContext;
            Deserializer = deserializer;
        }
    }
}
