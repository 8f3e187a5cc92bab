/*
 * Sends the "reset-ftue" select query through the injected service query and returns its response
 * whatever the outcome. Failures reach the caller's onError through the query's error callback and
 * through QueryUtils.CheckHasErrors, and they are also written to the console.
 */
using System;
using System.Threading.Tasks;
using RainierClientSDK.Query;
using RainierClientSDK.source.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Ftue;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.source.Services.Query.Responses.Admin;

namespace RainierClientSDK.source.FTUEReset
{
    public class FTUEResetQuery
    {
        private readonly IServiceQuery _serviceQuery ;

        public FTUEResetQuery(IServiceQuery pServiceQuery)
        {
            _serviceQuery = pServiceQuery;
        }

        public async Task<ResetFTUEResponse> PerformFTUEResetIfNeeded(Action<ErrorResponse> onError)
        {
            var response = await _serviceQuery.SelectQueryAsync<ResetFTUEContext, ResetFTUEResponse>(new ResetFTUEContext(query: "reset-ftue"),
                (errorResponse) =>
                {
                    onError?.Invoke(errorResponse);
                });
            
            // When errors are reported, the response is still returned below, so callers must
            // handle a null or error-bearing result themselves.
            if (QueryUtils.CheckHasErrors(response, onError))
            {
                if (response != null)
                {
                    Console.WriteLine(
                        $"The FTUEResetQuery response returned error:{response.error} message:{response.message}");
                }
                else
                {
                    Console.WriteLine("The FTUEResetQuery response was null");
                }
            }

            return response;
        }
    }
}
