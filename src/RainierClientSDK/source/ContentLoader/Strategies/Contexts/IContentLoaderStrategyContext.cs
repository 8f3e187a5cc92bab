/*
 * Contract for a context whose Strategy also serves as its key in LoadContext.
 */
namespace RainierClientSDK.source.ContentLoader.Strategies.Contexts
{
    public interface IContentLoaderStrategyContext
    {
        ContentLoaderStrategy Strategy { get; }
    }
}
