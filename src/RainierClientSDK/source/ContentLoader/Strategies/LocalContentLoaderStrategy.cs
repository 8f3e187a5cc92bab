/*
 * Loads content through its data provider and turns it into T with the deserializer from the
 * context.
 */
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.Strategies.Contexts;

namespace RainierClientSDK.source.ContentLoader.Strategies
{
    public class LocalContentLoaderStrategy : IContentLoaderStrategy
    {
        private readonly IDataProvider _dataProvider;

        public ContentLoaderStrategy Strategy => ContentLoaderStrategy.Local;

        public LocalContentLoaderStrategy(IDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        public async Task<T> Load<T>(IContentLoaderStrategyContext context)
        {
            // The cast throws when the context is not a LocalContentLoaderStrategyContext of the
            // same T; ContentLoader catches the exception and logs it.
            var localContext = (LocalContentLoaderStrategyContext<T>)context;
            // Provider errors, such as a missing file, propagate to ContentLoader, which then
            // tries the next strategy.
            var content = await _dataProvider.Load(localContext.DataSourceContext);
            return localContext.Deserializer.Deserialize(content, localContext.DataSourceContext);
        }
    }
}
