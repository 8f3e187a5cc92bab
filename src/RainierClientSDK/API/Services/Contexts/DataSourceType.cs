/*
 * Identifies which kind of source a data provider loads content from.
 */
namespace RainierClientSDK.source.ContentLoader {
    public enum DataSourceType {
        AssetBundle,
        Resource,
        Local,
        Web,
        UnityWebRequest,
    }
}
