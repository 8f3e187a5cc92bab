using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.Permissions
{
    // The mock and local set-ups have no permissions document: there is nothing to download.
    public class MockPermissionsService : PermissionsService
    {
        public MockPermissionsService(IReadOnlyDictionary<string, bool> permissionMap = null)
        {
        }

        public override Task DownloadPermissionsAsync(Action<ErrorResponse> onError)
        {
            return Task.CompletedTask;
        }
    }
}
