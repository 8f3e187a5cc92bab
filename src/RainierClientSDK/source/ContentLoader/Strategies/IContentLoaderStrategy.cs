/*
 * Contract for a loader that names its strategy and loads a T asynchronously from a matching
 * context.
 */
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader.Strategies.Contexts;

namespace RainierClientSDK.source.ContentLoader.Strategies
{
    public interface IContentLoaderStrategy
    {
        ContentLoaderStrategy Strategy { get; }

        Task<T> Load<T>(IContentLoaderStrategyContext context);
    }
}
