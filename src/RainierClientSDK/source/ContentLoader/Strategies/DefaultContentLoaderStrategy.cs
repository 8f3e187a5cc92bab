/*
 * Loader for the Default strategy. It returns the object stored in a
 * DefaultContentLoaderStrategyContext as an already completed task and does no loading.
 */
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader.Strategies.Contexts;

namespace RainierClientSDK.source.ContentLoader.Strategies
{
    public class DefaultContentLoaderStrategy : IContentLoaderStrategy
    {
        private const ContentLoaderStrategy STRATEGY = ContentLoaderStrategy.Default;
        
        public ContentLoaderStrategy Strategy => STRATEGY;
        
        public Task<T> Load<T>(IContentLoaderStrategyContext context)
        {
            // The cast throws InvalidCastException if the context is of another type or was
            // created with a different T.
            return Task.FromResult(((DefaultContentLoaderStrategyContext<T>)context).Default);
        }
    }
}
