/*
 * Client analytics sending: one call updates analytic parameters from a data object, and the
 * others send events by type name with extra key-value pairs, optionally with a time spent or as a
 * batch of pair sets; each returns a success flag.
 */
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.ClientAnalytics;
using System.Collections.Generic;

namespace RainierClientSDK.source.ClientAnalytics {
    public interface IClientAnalyticsQuery {
        public Task<bool> UpdateAnalyticParamsAsync(ClientAnalyticsData pClientAnalyticsData, System.Action<ErrorResponse> onError);
        public Task<bool> SendAnalyticsAsync(string eventType, Dictionary<string, object> keysToAdd, System.Action<ErrorResponse> onError);
        public Task<bool> SendFTUEAnalyticsAsync(string eventType, int timeSpent, Dictionary<string, object> keysToAdd, System.Action<ErrorResponse> onError);
        /// <summary>
        /// Only this method makes the error callback optional, defaulting to null.
        /// </summary>
        public Task<bool> SendAnalyticsListAsync(string eventType, List<Dictionary<string, object>> listOfKeysToAdd, System.Action<ErrorResponse> onError = null);
    }
}
