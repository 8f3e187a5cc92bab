/*
 * Turns leaderboard reads into IClient calls. Each method packs its arguments into a query model,
 * awaits the client, and takes the result from the success callback. Client errors are converted
 * with InventoryServiceUtils.ToShared and passed to onError, which may be null. All three methods
 * follow the same shape and differ only in the query model and the client method.
 */
using ClientNetworking;
using ClientNetworking.Models.Leaderboard;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Leaderboard
{
    public class LeaderboardService : ILeaderboardService
    {
        // - PRIVATE AND PROTECTED MEMBERS  -----------------------------------------------------------------------
        private readonly IClient _client;

        public LeaderboardService(IClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Reads one page of scores for a tier; offset and limit go into the ReadScores query
        /// unchanged.
        /// </summary>
        public async Task<LeaderboardEntries> ReadScoresAsync(
            string leaderboardId,
            string tier,
            string version,
            int offset,
            int limit,
            Action<ErrorResponse> onError)
        {
            var queryData = new ReadScores(leaderboardId, tier, version, offset, limit);

            // Stays null unless the success callback runs, so on a client error the caller gets
            // null and learns of the error only through onError.
            LeaderboardEntries result = null;

            await _client.ReadScoresAsync(
                queryData,
                (sdk, leaderboardEntriesMessage) =>
                {
                    result = leaderboardEntriesMessage;
                },
                (sdk, response, error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }
            );
            return result;
        }

        /// <summary>
        /// Reads the scores of the given accounts; the list is passed to the query as it is.
        /// </summary>
        public async Task<LeaderboardEntries> ReadPlayerScoresAsync(
            string leaderboardId,
            string version,
            IReadOnlyList<string> accountIds,
            Action<ErrorResponse> onError)
        {
            var queryData = new ReadScoresForPlayers(leaderboardId, version, accountIds);

            LeaderboardEntries result = null;

            await _client.ReadPlayerScoresAsync(
                queryData,
                (sdk, leaderboardEntriesMessage) =>
                {
                    result = leaderboardEntriesMessage;
                },
                (sdk, response, error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }
            );
            return result;
        }

        /// <summary>
        /// Reads the scores around accountId, with range passed unchanged into the query.
        /// </summary>
        public async Task<LeaderboardEntries> ReadScoresByRangeAsync(
            string leaderboardId,
            string version,
            string accountId,
            int range,
            Action<ErrorResponse> onError)
        {
            var queryData = new ReadScoresByRange(leaderboardId, version, accountId, range);

            LeaderboardEntries result = null;

            await _client.ReadScoresByRangeAsync(
                queryData,
                (sdk, leaderboardEntriesMessage) =>
                {
                    result = leaderboardEntriesMessage;
                },
                (sdk, response, error) =>
                {
                    onError?.Invoke(InventoryServiceUtils.ToShared(error));
                }
            );
            return result;
        }
    }
}
