/*
 * Holds an ordered list of content loader strategies taken from a builder. Only code in the same
 * assembly or in subclasses can construct it.
 */
using System;
using System.Collections.ObjectModel;
using RainierClientSDK.source.ContentLoader.Strategies;

namespace RainierClientSDK.source.ContentLoader
{
    public class FallbackStrategy
    {
        public ReadOnlyCollection<ContentLoaderStrategy> FallbackOrder;

        protected internal FallbackStrategy(FallbackStrategyBuilder builder)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));
            
            // The ReadOnlyCollection wraps the builder's list rather than copying it, so later
            // changes to that list show through here.
            FallbackOrder = new ReadOnlyCollection<ContentLoaderStrategy>(builder.FallbackOrder);
        }
    }
}
