/*
 * Answers credential requests locally without a network call. The first request creates a
 * LocalizationCredentials, and every response carries that same cached object with the
 * no-credentials-available error code and an empty message. onError is never called.
 */
using RainierClientSDK.Query;
using System;
using System.Threading.Tasks;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes.LocalizationPreview;

namespace RainierClientSDK.source.LocalizationDebug
{
    public class LocalizationDebugQuery : ILocalizationDebugQuery
    {
        private readonly IServiceQuery _serviceQuery;

        LocalizationCredentials _cachedCredentials;

        public const int ERROR_RESPONSE_NULL = int.MaxValue;
        private readonly object _cacheLock = new object();

        // - CONSTRUCTORS ---------------------------------------------------------------------------
        public LocalizationDebugQuery(IServiceQuery pServiceQuery)
        {
            _serviceQuery = pServiceQuery;
        }

        // - PUBLIC METHODS ---------------------------------------------------------------------------

        // SERVICE INTERACTION        
        /// <summary>
        /// Don't do anything right now. No need for a networking connection.
        /// </summary>
        public async Task<LocalizationDebugCredentialsResponse> GetLocalizationCredentialsAsync(Action<ErrorResponse> onError)
        {
            // The lock makes concurrent first calls create only one credentials object.
            lock (_cacheLock)
            {
                if (_cachedCredentials == null)
                {
                    _cachedCredentials = new LocalizationCredentials();
                }

                // A new response is built on each call, but all responses refer to the same cached
                // credentials instance.
                return new LocalizationDebugCredentialsResponse
                {
                    error = LocalizationDebugCredentialsResponse.CODE_ERROR_NO_CREDENTIALS_AVAILABLE,                
                    message = "",
                    localizationCredentials = _cachedCredentials
                };
            }
        }
    }
}
