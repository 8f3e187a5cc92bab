using System;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace SharedLogicUtils.source.Permissions
{
    // What this client may do; the set-ups download it once while they start.
    public abstract class PermissionsService
    {
        public abstract Task DownloadPermissionsAsync(Action<ErrorResponse> onError);
    }
}
