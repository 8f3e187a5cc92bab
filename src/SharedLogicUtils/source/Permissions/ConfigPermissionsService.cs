/*
 * Downloads permissions through IConfigLoader and, on each success, rebuilds the map from the
 * constructor's defaults plus the download, with the download winning; the base class then answers
 * HasPermission from that map.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;

namespace SharedLogicUtils.source.Permissions
{
    // Permissions from the config document "permissions_0.0", key "permissions": {"<permission>": true|false, ...},
    // laid over the defaults it is constructed with; until a download succeeds the defaults apply.
    public class ConfigPermissionsService : PermissionsService
    {
        private const string DOCUMENT_ID = "permissions_0.0";
        private const string PERMISSIONS_KEY = "permissions";

        // nothing is granted unless the permissions document grants it
        public static readonly IReadOnlyDictionary<string, bool> DefaultPermissionMaps = new Dictionary<string, bool>();

        private readonly IConfigLoader configLoader;
        private readonly ILogger logger;
        private readonly IReadOnlyDictionary<string, bool> defaultPermissions;

        /// <summary>
        /// permissionMaps must not be null: it is copied into the map at once and read again on
        /// every download.
        /// </summary>
        public ConfigPermissionsService(IConfigLoader configLoader, ILogger logger, IReadOnlyDictionary<string, bool> permissionMaps)
        {
            this.configLoader = configLoader;
            this.logger = logger;
            defaultPermissions = permissionMaps;
            SetPermissionMap(permissionMaps);
        }

        public override async Task DownloadPermissionsAsync(Action<ErrorResponse> onError)
        {
            var downloaded = await configLoader.GetValueAsync<Dictionary<string, bool>>(DOCUMENT_ID, PERMISSIONS_KEY, onError);
            // onError goes straight to the loader; on a null result the last good map, or the
            // defaults, stays in force.
            if (downloaded == null)
            {
                logger?.Log($"no permissions in '{DOCUMENT_ID}', keeping the current ones", LogFlag.Config);
                return;
            }

            // Starting from the defaults each time means that a permission dropped from the
            // document falls back to its default instead of keeping its last downloaded value.
            var permissions = new Dictionary<string, bool>();
            foreach (KeyValuePair<string, bool> permission in defaultPermissions)
            {
                permissions[permission.Key] = permission.Value;
            }
            // Later writes win, so defaults {a:true, b:false} with download {b:true, c:false} give
            // {a:true, b:true, c:false}.
            foreach (KeyValuePair<string, bool> permission in downloaded)
            {
                permissions[permission.Key] = permission.Value;
            }
            SetPermissionMap(permissions);
            logger?.Log($"permissions: {string.Join(", ", permissions)}", LogFlag.Config);
        }
    }
}
