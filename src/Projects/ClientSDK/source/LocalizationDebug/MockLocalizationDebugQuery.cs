/*
 * Returns a fixed mock-mode answer: the no-credentials-available code and a message saying the
 * feature does not work in mock mode. It also returns a new empty LocalizationCredentials on every
 * call, unlike the cached one in LocalizationDebugQuery. onError is never called.
 */
using System;
using System.Threading.Tasks;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.LocalizationPreview;

namespace RainierClientSDK.source.LocalizationDebug
{
    public class MockLocalizationDebugQuery : ILocalizationDebugQuery
    {
        public async Task<LocalizationDebugCredentialsResponse> GetLocalizationCredentialsAsync(Action<ErrorResponse> onError)
        {
            return new LocalizationDebugCredentialsResponse
            {
                error = LocalizationDebugCredentialsResponse.CODE_ERROR_NO_CREDENTIALS_AVAILABLE,                    
                message = "LocalizationDebug does not work in Mock Mode",
                localizationCredentials = new LocalizationCredentials()
            };
        }
    }
}
