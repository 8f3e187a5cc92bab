/*
 * Loads the feature flag map through IConfigLoader and swaps it into FeatureFlagService as a
 * whole; until a download succeeds, IsFeatureEnabled reads the base class's empty starting map and
 * reports every flag off.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;

namespace SharedLogicUtils.source.FeatureFlags
{
    // Flags from the config document "feature-flags_0.0", key "flags": {"<flag name>": true|false, ...}.
    public class ConfigFeatureFlagService : FeatureFlagService
    {
        private const string DOCUMENT_ID = "feature-flags_0.0";
        private const string FLAGS_KEY = "flags";

        private readonly IConfigLoader configLoader;
        private readonly ILogger logger;

        public ConfigFeatureFlagService(IConfigLoader configLoader, ILogger logger)
        {
            this.configLoader = configLoader;
            this.logger = logger;
        }

        // On failure the flags stay as they were.
        public override async Task DownloadFeatureFlagsAsync(Action<ErrorResponse> onError)
        {
            // onError is handed straight to the loader; any null result, however it arose, counts
            // as no flags.
            var flags = await configLoader.GetValueAsync<Dictionary<string, bool>>(DOCUMENT_ID, FLAGS_KEY, onError);
            if (flags == null)
            {
                logger?.Log($"no feature flags in '{DOCUMENT_ID}', keeping {FeatureMap.Count} known flags", LogFlag.Config);
                return;
            }

            // The downloaded map replaces the old one entirely, so a flag dropped from the
            // document turns off.
            SetFeatureMap(flags);
            logger?.Log($"feature flags: {string.Join(", ", flags)}", LogFlag.Config);
        }
    }
}
