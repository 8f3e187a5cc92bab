using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.FeatureFlags
{
    // The flags it is constructed with (none: every flag off); there is nothing to download.
    public class MockFeatureFlagService : FeatureFlagService
    {
        public MockFeatureFlagService(IReadOnlyDictionary<string, bool> featureMap = null)
        {
            if (featureMap != null)
            {
                SetFeatureMap(featureMap);
            }
        }

        public override Task DownloadFeatureFlagsAsync(Action<ErrorResponse> onError)
        {
            return Task.CompletedTask;
        }
    }
}
