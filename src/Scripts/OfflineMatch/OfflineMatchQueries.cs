/*
 * Fetches the AI opponent's player settings for a game mode by sending an
 * "offline-get-ai-customizations" query through the service query.
 */
using System;
using System.Threading.Tasks;
using RainierClientSDK.Query;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedSDKUtils;
using MatchLogic;

namespace RainierClientSDK.source.OfflineMatch
{
    public class OfflineMatchQueries : IOfflineMatchQueries
    {
        private readonly IServiceQuery serviceQuery;

        public OfflineMatchQueries(IServiceQuery serviceQuery)
        {
            this.serviceQuery = serviceQuery;
        }

        public async Task<PlayerSettings> GetAICustomizations(GameMode gameMode, Action<ErrorResponse> onError)
        {
            var customization = await serviceQuery.SelectQueryAsync<OfflineMatchContext, OfflineMatchResponse>(
                    new OfflineMatchContext("offline-get-ai-customizations")
                    {
                        gameMode = gameMode,
                    },
                    response =>
                    {
                        onError?.Invoke(response);
                    });

            // Any error reported for the query yields null, so callers must handle a missing
            // customization. Otherwise only the customization part of the response is returned.
            if (Query.QueryUtils.CheckHasErrors(customization, onError))
            {
                return null;
            }

            return customization.customization;
        }
    }
}
