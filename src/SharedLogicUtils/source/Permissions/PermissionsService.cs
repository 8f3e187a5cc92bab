using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.Permissions
{
    // What this client may do: permission name -> granted; a permission that is not in the map is not granted.
    public abstract class PermissionsService
    {
        private IReadOnlyDictionary<string, bool> permissionMap = new Dictionary<string, bool>();

        public bool HasPermission(string permission)
        {
            return permissionMap.TryGetValue(permission, out bool granted) && granted;
        }

        public abstract Task DownloadPermissionsAsync(Action<ErrorResponse> onError);

        // replaces the whole map at once, so readers never see a half-updated one
        protected void SetPermissionMap(IEnumerable<KeyValuePair<string, bool>> permissions)
        {
            permissionMap = new Dictionary<string, bool>(permissions);
        }
    }
}
