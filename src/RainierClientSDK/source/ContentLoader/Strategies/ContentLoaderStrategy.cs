/*
 * Names the kinds of loader strategy that contexts and loaders are keyed by.
 */
namespace RainierClientSDK.source.ContentLoader.Strategies
{
    public enum ContentLoaderStrategy
    {
        AssetBundle,
        Resource,
        Local,
        Remote,
        Default
    }
}
