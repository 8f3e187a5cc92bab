/*
 * Asynchronously fetches credentials for localization debugging and reports failures through the
 * error callback.
 */
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.LocalizationDebug
{
    public interface ILocalizationDebugQuery
    {
        Task<LocalizationDebugCredentialsResponse> GetLocalizationCredentialsAsync(System.Action<ErrorResponse> onError);
    }
}
