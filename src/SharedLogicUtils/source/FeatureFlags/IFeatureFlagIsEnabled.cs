/*
 * The single check FeatureFlagService implements: whether a named flag is on.
 */
namespace SharedLogicUtils.source.FeatureFlags
{
    public interface IFeatureFlagIsEnabled
    {
        bool IsFeatureEnabled(string featureName);
    }
}
