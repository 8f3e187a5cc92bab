/*
 * Data providers report their source kind and asynchronously load content for a given context.
 */
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader.LoadResults;

namespace RainierClientSDK.source.ContentLoader.DataProviders {
    public interface IDataProvider {
        DataSourceType DataSourceType { get; }
        Task<LoadResult> Load(DataSourceContext context);
    }
}
