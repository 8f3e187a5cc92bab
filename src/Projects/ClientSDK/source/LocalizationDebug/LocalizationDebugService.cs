/*
 * Gives static access to localization debug credentials and always refuses: the response has the
 * no-credentials-available code, the "Denied" message and null credentials. Setup stores a query
 * object, but GetLocalizationDebugCredentialsAsync neither reads it nor calls onError.
 */
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;
using System;
using System.Threading.Tasks;


namespace RainierClientSDK.source.LocalizationDebug
{
    public static class LocalizationDebug
    {
        public const string MESSAGE_PERMISSION_DENIED = "Denied";

        static ILocalizationDebugQuery _query;

        public static void Setup(ILocalizationDebugQuery pQuery)
        {
            _query = pQuery;
        }

        public static async Task<LocalizationDebugCredentialsResponse> GetLocalizationDebugCredentialsAsync(Action<ErrorResponse> onError)
        {
            return new LocalizationDebugCredentialsResponse
            {
                error = LocalizationDebugCredentialsResponse.CODE_ERROR_NO_CREDENTIALS_AVAILABLE,
                message = MESSAGE_PERMISSION_DENIED,
                localizationCredentials = null
            };
        }
    }
}
