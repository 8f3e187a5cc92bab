/*
 * Implements IServiceQuery without serving any data. Every method reports error 42009 through
 * onError with the name of the unsupported operation, then completes at once with an empty result,
 * so callers must handle null or zero values.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;

namespace RainierClientSDK.Query
{
    public class MockQuery: IServiceQuery
    {
        /// <summary>
        /// The default of a dictionary is null, so the task's result is null rather than an empty
        /// dictionary.
        /// </summary>
        public Task<Dictionary<CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError)
        {
            onError?.Invoke(
                ErrorResponseUtils.GetErrorResponse(
					42009,
					"the mock server cannot handle currency. Please use a real server.")
            );
            return Task.FromResult(default(Dictionary<CurrencyType, long>));
        }

        /// <summary>
        /// Yields default(T): null for reference types and zero or false for value types.
        /// </summary>
        public Task<T> GetUserDataAsync<T>(string key, Action<ErrorResponse> onError)
        {
            onError?.Invoke(
                ErrorResponseUtils.GetErrorResponse(
					42009,
					"the mock server cannot handle user data. Please use a real server.")
            );
            return Task.FromResult(default(T));
        }

        /// <summary>
        /// Completes with 0 as the returned number.
        /// </summary>
        public Task<long> OverWriteUserDataAsync<T>(string key, T data, Action<ErrorResponse> onError)
        {
            onError?.Invoke(
                ErrorResponseUtils.GetErrorResponse(
					42009,
					"the mock server cannot handle user data. Please use a real server.")
            );
            return Task.FromResult(default(long));
        }

        public Task<T> GetProfileKeyAsync<T>(string key, Action<ErrorResponse> onError)
        {
            onError?.Invoke(
                ErrorResponseUtils.GetErrorResponse(
					42009,
					"the mock server cannot handle profile key. Please use a real server.")
            );
            return Task.FromResult(default(T));
        }

        /// <summary>
        /// Yields default(R), which is null for reference response types.
        /// </summary>
        public Task<R> SelectQueryAsync<C, R>(C context, Action<ErrorResponse> onError)
            where C : RainierContext
        {
            onError?.Invoke(
                ErrorResponseUtils.GetErrorResponse(
					42009,
					"the mock server cannot handle select queries. Please use a real server.")
            );
            return Task.FromResult(default(R));
        }

        /// <summary>
        /// This async method never awaits, so it returns an already completed task whose result is
        /// null, not a CollectionsResponse with null fields.
        /// </summary>
        public async Task<CollectionsResponse<R>> SelectQueryAsyncWithCollections<C, R>(C context, Action<ErrorResponse> onError)
            where C : RainierContext
            where R : RainierResponse
        {
            onError?.Invoke(
                ErrorResponseUtils.GetErrorResponse(
					42009,
					"the mock server cannot handle select queries. Please use a real server.")
            );
            return null;
        }

    }
}
