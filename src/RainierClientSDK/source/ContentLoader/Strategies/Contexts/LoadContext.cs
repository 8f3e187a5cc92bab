/*
 * Maps each strategy to at most one context, so a load can ask which strategies it has data for
 * and then fetch the matching context.
 */
using System.Collections.Generic;

namespace RainierClientSDK.source.ContentLoader.Strategies.Contexts
{
    public class LoadContext
    {
        private readonly Dictionary<ContentLoaderStrategy, IContentLoaderStrategyContext> _contexts = new Dictionary<ContentLoaderStrategy, IContentLoaderStrategyContext>();

        public List<ContentLoaderStrategy> GetSupportedStrategies()
        {
            // Returns a new list, so callers can change it without touching the map. Dictionary
            // gives no defined key order.
            return new List<ContentLoaderStrategy>(_contexts.Keys);
        }

        public bool TryGetContextForStrategy(ContentLoaderStrategy strategy, out IContentLoaderStrategyContext context)
        {
            return _contexts.TryGetValue(strategy, out context);
        }

        public void AddContext(IContentLoaderStrategyContext context)
        {
            // Indexer assignment replaces any earlier context for the same strategy instead of
            // throwing as Add would. A null context throws when Strategy is read.
            _contexts[context.Strategy] = context;
        }

        public void RemoveContext(ContentLoaderStrategy strategy)
        {
            // Removing a strategy that has no context does nothing.
            _contexts.Remove(strategy);
        }
    }
}
