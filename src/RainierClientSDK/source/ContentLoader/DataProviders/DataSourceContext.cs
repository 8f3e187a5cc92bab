namespace RainierClientSDK.source.ContentLoader.DataProviders
{
    // Names one piece of content: its path, and where the other data sources would find it.
    public class DataSourceContext
    {
        public string Path { get; }
        public string AssetBundleName { get; }
        public string Url { get; }
        public string Name { get; }
        public string Version { get; }
        public string Hash { get; }

        public DataSourceContext(string path, string assetBundleName = null, string url = null, string name = null, string version = null, string hash = null)
        {
            Path = path;
            AssetBundleName = assetBundleName;
            Url = url;
            Name = name;
            Version = version;
            Hash = hash;
        }
    }
}
