using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.FeatureFlags
{
    // Named on/off switches of client features; a flag that is not in the map is off.
    public abstract class FeatureFlagService : IFeatureFlagIsEnabled
    {
        private IReadOnlyDictionary<string, bool> featureMap = new Dictionary<string, bool>();

        public IReadOnlyDictionary<string, bool> FeatureMap => featureMap;

        public bool IsFeatureEnabled(string featureName)
        {
            return featureMap.TryGetValue(featureName, out bool enabled) && enabled;
        }

        public abstract Task DownloadFeatureFlagsAsync(Action<ErrorResponse> onError);

        // replaces the whole map at once, so readers never see a half-updated one
        protected void SetFeatureMap(IEnumerable<KeyValuePair<string, bool>> flags)
        {
            featureMap = new Dictionary<string, bool>(flags);
        }
    }
}
