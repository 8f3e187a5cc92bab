/*
 * Loads content of a requested type by trying the registered strategies in fallback order and
 * returning the first result. Each Load call builds a LoadContext holding a default-value context
 * and, when a deserializer is registered for the type, a local context. A strategy runs only when
 * both the strategy and a context for it exist. A failure is logged as a warning and the next
 * strategy is tried. When none succeeds, or no fallback order is registered, the caller's default
 * value is returned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.ContentLoader.Deserializers;
using RainierClientSDK.source.ContentLoader.Strategies;
using RainierClientSDK.source.ContentLoader.Strategies.Contexts;
using SharedLogicUtils.source.Logging;

namespace RainierClientSDK.source.ContentLoader
{
    // Loads content through the registered strategies in their fallback order; a configuration profile registers them.
    public static class ContentLoader
    {
        /// <summary>
        /// Keyed by the kind each strategy reports, so registering a second strategy of the same
        /// kind replaces the first.
        /// </summary>
        private static readonly Dictionary<ContentLoaderStrategy, IContentLoaderStrategy> Strategies = new Dictionary<ContentLoaderStrategy, IContentLoaderStrategy>();
        /// <summary>
        /// Keyed by target type; a type with no deserializer gets no local context, so local
        /// loading is skipped for it.
        /// </summary>
        private static readonly Dictionary<Type, IDeserializerAdapter> Deserializers = new Dictionary<Type, IDeserializerAdapter>();
        private static FallbackStrategy _fallbackStrategy;
        private static ILogger _logger;

        public static void RegisterLogger(ILogger logger)
        {
            _logger = logger;
        }

        public static void RegisterStrategy(IContentLoaderStrategy strategy)
        {
            Strategies[strategy.Strategy] = strategy;
        }

        public static void RegisterFallbackStrategy(FallbackStrategy fallbackStrategy)
        {
            _fallbackStrategy = fallbackStrategy;
        }

        public static void RegisterDeserializer<T>(IDeserializer<T> deserializer)
        {
            Deserializers[typeof(T)] = deserializer;
        }

        public static async Task<T> Load<T>(DataSourceContext context, T defaultValue = default)
        {
            var loadContext = new LoadContext();
            loadContext.AddContext(new DefaultContentLoaderStrategyContext<T>(defaultValue));
            if (Deserializers.TryGetValue(typeof(T), out var deserializer))
            {
                loadContext.AddContext(new LocalContentLoaderStrategyContext<T>(context, (IDeserializer<T>)deserializer));
            }

            if (_fallbackStrategy != null)
            {
                foreach (var strategyType in _fallbackStrategy.FallbackOrder)
                {
                    // For example, with the order Local then Default and no deserializer for T,
                    // Local is skipped and Default gets its context.
                    if (!Strategies.TryGetValue(strategyType, out var strategy) ||
                        !loadContext.TryGetContextForStrategy(strategyType, out var strategyContext))
                    {
                        continue;
                    }

                    try
                    {
                        // The first strategy that returns ends the search, even when it returns
                        // null.
                        return await strategy.Load<T>(strategyContext);
                    }
                    catch (Exception e)
                    {
                        _logger?.Log($"[ContentLoader] {strategyType} could not load '{context.Path}': {e.Message}", LogFlag.Warning);
                    }
                }
            }

            return defaultValue;
        }
    }
}
