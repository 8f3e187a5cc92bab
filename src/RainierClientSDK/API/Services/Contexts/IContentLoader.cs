/*
 * Configuration profile that registers content loader rules and deserializers through two separate
 * calls.
 */
using RainierClientSDK.source.ContentLoader.LoadResults;

namespace RainierClientSDK.source.ContentLoader {
    public interface IContentLoaderConfigurationProfile {
        void RegisterContentLoaderRules();
        void RegisterContentLoaderDeserializers();
    }
}
