using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.FeatureFlags
{
    // Every flag off; there is nothing to download.
    public class MockFeatureFlagService : FeatureFlagService
    {
        // the set-ups pass no flags
        public MockFeatureFlagService(IReadOnlyDictionary<string, bool> featureMap = null)
        {
        }

        public override Task DownloadFeatureFlagsAsync(Action<ErrorResponse> onError)
        {
            return Task.CompletedTask;
        }
    }
}
