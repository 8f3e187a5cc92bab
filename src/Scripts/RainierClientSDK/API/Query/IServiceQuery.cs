/*
 * Generic service queries: currency balances by type, user data written or read by key for any
 * type T, profile key reads, and context-to-response selection queries, with one variant wrapping
 * the response with collections; failures go to error callbacks.
 */
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using System.Collections.Generic;

namespace RainierClientSDK.Query {
    public interface IServiceQuery {
        Task<Dictionary<CurrencyType, long>> GetCurrencyAsync(System.Action<ErrorResponse> onError);
        Task<long> OverWriteUserDataAsync<T>(string key, T data, System.Action<ErrorResponse> onError);
        /// <summary>
        /// The context must derive from RainierContext; R has no constraint here, unlike the
        /// collections variant below.
        /// </summary>
        Task<R> SelectQueryAsync<C, R>(C context, System.Action<ErrorResponse> onServiceError = null) where C : RainierContext;
        Task<CollectionsResponse<R>> SelectQueryAsyncWithCollections<C, R>(C context, System.Action<ErrorResponse> onError)
            where C : RainierContext
            where R : RainierResponse;
        Task<T> GetUserDataAsync<T>(string key, System.Action<ErrorResponse> onError);
        Task<T> GetProfileKeyAsync<T>(string key, System.Action<ErrorResponse> onError);
    }
}
