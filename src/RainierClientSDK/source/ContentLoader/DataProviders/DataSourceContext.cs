namespace RainierClientSDK.source.ContentLoader.DataProviders
{
    // Names one piece of content by its path. Callers also pass where the other data sources (asset bundles, web)
    // would find it; no strategy here reads those, so they are not kept.
    public class DataSourceContext
    {
        public string Path { get; }

        public DataSourceContext(string path, string assetBundleName = null, string url = null, string name = null, string version = null, string hash = null)
        {
            Path = path;
        }
    }
}
