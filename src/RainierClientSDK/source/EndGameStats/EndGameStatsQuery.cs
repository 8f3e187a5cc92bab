/*
 * Fetches a match's end-game stats, and the id of the player's active match, through the service
 * query. When the stats come back without errors, prestige and then season rank info are refreshed
 * in turn. Each refresh is awaited, so the stats response is returned only after both have
 * finished.
 */
using System;
using System.Threading.Tasks;
using RainierClientSDK.Query;
using RainierClientSDK.source.Prestige;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.SeasonRank;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.EndGameStats
{
    public class EndGameStatsQuery
    {
        private readonly IServiceQuery serviceQuery;
        private readonly PrestigeQuery prestigeQuery;
        private readonly ISeasonRankQuery seasonRankQuery;

        public EndGameStatsQuery(IServiceQuery serviceQuery, PrestigeQuery prestigeQuery, ISeasonRankQuery seasonRankQuery)
        {
            this.serviceQuery = serviceQuery;
            this.prestigeQuery = prestigeQuery;
            this.seasonRankQuery = seasonRankQuery;
        }

        // The match changed the player's prestige and season rank, so their caches are refreshed with the stats.
        public async Task<EndGameStatsResponse> GetEndGameStatsAsync(string matchID, Action<ErrorResponse> onError)
        {
            // The match id goes in the context, and the same onError callback is passed to the
            // query and to both refreshes.
            var response = await serviceQuery.SelectQueryAsync<EndGameStatsContext, EndGameStatsResponse>(
                new EndGameStatsContext("end-game-stats-get-stats")
                {
                    matchID = matchID
                }, onError);

            // When CheckHasErrors reports errors, both refreshes are skipped, but the response is
            // still returned.
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                await prestigeQuery.GetPrestigeInfoAsync(onError, true);
                await seasonRankQuery.UpdateSeasonInfoAsync(onError);
            }

            return response;
        }

        public async Task<string> GetActiveMatchIDAsync(Action<ErrorResponse> onError)
        {
            // The answer is a bare string rather than a response object, so no error check runs on
            // it here.
            return await serviceQuery.SelectQueryAsync<EndGameStatsContext, string>(
                new EndGameStatsContext("end-game-stats-get-active-match-id"), onError);
        }
    }
}
