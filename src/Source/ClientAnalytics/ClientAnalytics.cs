/*
 * Sends client analytics through the service query layer. The static ClientAnalytics facade
 * forwards each call to the IClientAnalyticsQuery given to Setup, so Setup must run first.
 * ClientAnalyticsQuery builds a ClientAnalyticsContext for each call, with the action name passed
 * to its constructor. It returns true unless QueryUtils.CheckHasErrors reports errors, which go to
 * onError. The single-event methods wrap their one key dictionary in a one-item list, so the
 * context always carries a list of key sets.
 */
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.ClientAnalytics;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.source.ClientAnalytics
{
    public static class ClientAnalytics
    {
        private static IClientAnalyticsQuery _clientAnalyticsQuery;

        public static void Setup(IClientAnalyticsQuery clientAnalyticsQuery)
        {
            _clientAnalyticsQuery = clientAnalyticsQuery;
        }

        public static async Task<bool> SetClientAnalyticsAsync(ClientAnalyticsData pClientAnalyticsData)
        {
            // Passes null for onError, so a failed parameter update shows only as a false return.
            return await _clientAnalyticsQuery.UpdateAnalyticParamsAsync(pClientAnalyticsData, null);
        }

        public static async Task<bool> SendAnalyticsAsync(string eventType, Dictionary<string, object> keysToAdd, System.Action<ErrorResponse> onError)
        {
            return await _clientAnalyticsQuery.SendAnalyticsAsync(eventType, keysToAdd, onError);
        }
    
        public static async Task<bool> SendAnalyticsListAsync(string eventType, List<Dictionary<string, object>> eventsToAdd, System.Action<ErrorResponse> onError)
        {
            return await _clientAnalyticsQuery.SendAnalyticsListAsync(eventType, eventsToAdd, onError);
        }
    
        public static async Task<bool> SendFTUEAnalyticsAsync(string eventType, int timeSpent, Dictionary<string, object> keysToAdd, System.Action<ErrorResponse> onError)
        {
             return await _clientAnalyticsQuery.SendFTUEAnalyticsAsync(eventType, timeSpent, keysToAdd, onError);
        }
    }

    public class ClientAnalyticsQuery : IClientAnalyticsQuery
    {
        private readonly IServiceQuery serviceQuery;

        public ClientAnalyticsQuery(IServiceQuery serviceQuery)
        {
            this.serviceQuery = serviceQuery;
        }
        
        public async Task<bool> UpdateAnalyticParamsAsync(ClientAnalyticsData pClientAnalyticsData, System.Action<ErrorResponse> onError)
        {
            // Reads the reply as a ClientAnalyticsResponse, while the send methods only need a
            // RainierResponse.
            var response = await serviceQuery.SelectQueryAsync<ClientAnalyticsContext, ClientAnalyticsResponse>(new ClientAnalyticsContext("update-parameters")
            {
                clientAnalyticsData = pClientAnalyticsData,
            }, (ErrorResponse errorResponse) => { onError?.Invoke(errorResponse); });

            if (QueryUtils.CheckHasErrors(response, onError))
            {
                return false;
            }

            return true;
        }
    
        public async Task<bool> SendAnalyticsAsync(string eventType, Dictionary<string, object> keysToAdd, System.Action<ErrorResponse> onError)
        {
            var response = await serviceQuery.SelectQueryAsync<ClientAnalyticsContext, RainierResponse>(new ClientAnalyticsContext("send-analytics")
            {
                eventType = eventType,
                listOfKeysToAdd = new List<Dictionary<string, object>>(){ keysToAdd },
            }, (ErrorResponse errorResponse) => { onError?.Invoke(errorResponse); });

            if (QueryUtils.CheckHasErrors(response, onError))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the caller's list unchanged under the same "send-analytics" action, so one call
        /// can carry many events that share one eventType.
        /// </summary>
        public async Task<bool> SendAnalyticsListAsync(string eventType, List<Dictionary<string, object>> listOfKeysToAdd, System.Action<ErrorResponse> onError)
        {
            var response = await serviceQuery.SelectQueryAsync<ClientAnalyticsContext, RainierResponse>(new ClientAnalyticsContext("send-analytics")
            {
                eventType = eventType,
                listOfKeysToAdd = listOfKeysToAdd,
            }, (ErrorResponse errorResponse) => { onError?.Invoke(errorResponse); });

            // On error, passes the errors to onError and returns false; otherwise returns true
            // without reading the response.
            if (QueryUtils.CheckHasErrors(response, onError))
            {
                return false;
            }

            return true;
        }
        
        /// <summary>
        /// Uses the "send-ftue-analytics" action and carries timeSpent in the context's value field
        /// next to the single key set.
        /// </summary>
        public async Task<bool> SendFTUEAnalyticsAsync(string eventType, int timeSpent, Dictionary<string, object> keysToAdd, System.Action<ErrorResponse> onError)
        {
            var response = await serviceQuery.SelectQueryAsync<ClientAnalyticsContext, RainierResponse>(new ClientAnalyticsContext("send-ftue-analytics")
            {
                eventType = eventType,
                listOfKeysToAdd = new List<Dictionary<string, object>>(){ keysToAdd },
                value = timeSpent,
            }, (ErrorResponse errorResponse) => { onError?.Invoke(errorResponse); });

            if (QueryUtils.CheckHasErrors(response, onError))
            {
                return false;
            }

            return true;
        }
    }
}
