/*
 * Static facade over one shared EndGameStatsQuery. Setup builds it from the three query services.
 * Both async methods only await and return its match-stats and active-match-ID lookups, passing
 * onError through.
 */
using RainierClientSDK.source.Prestige;
using RainierClientSDK.Query;
using RainierClientSDK.source.SeasonRank;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;
using System;
using System.Threading.Tasks;

namespace RainierClientSDK.source.EndGameStats
{
    public class EndGameStats
    {
        private static EndGameStatsQuery helper;
        public static bool Setup(IServiceQuery serviceQuery, PrestigeQuery prestigeQuery, ISeasonRankQuery seasonRankQuery)
        {
            // Each call replaces the shared helper, which starts out null, so Setup must run
            // before either lookup.
            helper = new EndGameStatsQuery(serviceQuery, prestigeQuery, seasonRankQuery);
            return true;
        }
        public static async Task<EndGameStatsResponse> GetEndGameStatsAsync(string matchID, Action<ErrorResponse> onError)
        {
            return await helper.GetEndGameStatsAsync(matchID, onError);
        }
        public static async Task<string> GetActiveMatchIDAsync(Action<ErrorResponse> onError)
        {
            return await helper.GetActiveMatchIDAsync(onError);
        }
    }
}
