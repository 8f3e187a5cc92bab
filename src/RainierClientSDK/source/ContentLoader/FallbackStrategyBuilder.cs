/*
 * Collects strategies in call order for a FallbackStrategy; ContentLoader tries them in that
 * order.
 */
using System.Collections.Generic;
using RainierClientSDK.source.ContentLoader.Strategies;

namespace RainierClientSDK.source.ContentLoader
{
    public class FallbackStrategyBuilder
    {
        public List<ContentLoaderStrategy> FallbackOrder { get; } = new List<ContentLoaderStrategy>();

        public FallbackStrategyBuilder Then(ContentLoaderStrategy strategy)
        {
            // Duplicates are not filtered here.
            FallbackOrder.Add(strategy);
            return this;
        }

        public FallbackStrategy Build()
        {
            return new FallbackStrategy(this);
        }
    }
}
