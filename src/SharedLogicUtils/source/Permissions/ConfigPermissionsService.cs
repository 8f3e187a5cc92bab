using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;

namespace SharedLogicUtils.source.Permissions
{
    // Permissions from the config document "permissions_0.0", key "permissions": {"<permission>": true|false, ...};
    // a missing document reports through onError. No caller reads a permission yet, so they are only logged.
    public class ConfigPermissionsService : PermissionsService
    {
        private const string DOCUMENT_ID = "permissions_0.0";
        private const string PERMISSIONS_KEY = "permissions";

        // nothing is granted unless the permissions document grants it
        public static readonly IReadOnlyDictionary<string, bool> DefaultPermissionMaps = new Dictionary<string, bool>();

        private readonly IConfigLoader configLoader;
        private readonly ILogger logger;

        public ConfigPermissionsService(IConfigLoader configLoader, ILogger logger, IReadOnlyDictionary<string, bool> permissionMaps)
        {
            this.configLoader = configLoader;
            this.logger = logger;
        }

        public override async Task DownloadPermissionsAsync(Action<ErrorResponse> onError)
        {
            var permissions = await configLoader.GetValueAsync<Dictionary<string, bool>>(DOCUMENT_ID, PERMISSIONS_KEY, onError);
            logger?.Log(permissions == null ? $"no permissions in '{DOCUMENT_ID}'" : $"permissions: {string.Join(", ", permissions)}", LogFlag.Config);
        }
    }
}
