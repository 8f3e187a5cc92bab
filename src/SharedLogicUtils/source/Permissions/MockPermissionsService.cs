using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.Permissions
{
    // The permissions it is constructed with (none: nothing granted); there is nothing to download.
    public class MockPermissionsService : PermissionsService
    {
        public MockPermissionsService(IReadOnlyDictionary<string, bool> permissionMap = null)
        {
            if (permissionMap != null)
            {
                SetPermissionMap(permissionMap);
            }
        }

        public override Task DownloadPermissionsAsync(Action<ErrorResponse> onError)
        {
            return Task.CompletedTask;
        }
    }
}
