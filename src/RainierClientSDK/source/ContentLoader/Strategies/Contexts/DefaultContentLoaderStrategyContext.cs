/*
 * Context for the Default strategy that carries a ready-made object of type T. The Default loader
 * hands back that object as its result.
 */
namespace RainierClientSDK.source.ContentLoader.Strategies.Contexts
{
    public class DefaultContentLoaderStrategyContext<T> : IContentLoaderStrategyContext
    {
        public T Default { get; }

        public ContentLoaderStrategy Strategy { get; } = ContentLoaderStrategy.Default;
        
        public DefaultContentLoaderStrategyContext(T defaultObject)
        {
            Default = defaultObject;
        }
    }
}
