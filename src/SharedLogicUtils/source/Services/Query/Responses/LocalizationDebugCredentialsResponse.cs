/*
 * Returns localization preview credentials; the constant names the error code meaning none are
 * available, for comparison with the inherited error field.
 */
using SharedLogicUtils.source.DataTypes.LocalizationPreview;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class LocalizationDebugCredentialsResponse : RainierResponse
    {
        public const int CODE_ERROR_NO_CREDENTIALS_AVAILABLE = 42090;

        public LocalizationCredentials localizationCredentials;
    }
}
