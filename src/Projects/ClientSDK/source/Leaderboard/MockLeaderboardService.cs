/*
 * Provides an ILeaderboardService whose every read throws NotSupportedException. The methods are
 * not async, so the exception is thrown at the moment of the call, before any Task exists, rather
 * than when the result is awaited.
 */
using ClientNetworking.Models.Leaderboard;
using SharedLogicUtils.DataTypes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Leaderboard
{
    public class MockLeaderboardService : ILeaderboardService
    {
        public Task<LeaderboardEntries> ReadScoresAsync(string leaderboardId, string tier, string version, int offset, int limit, Action<ErrorResponse> onError)
        {
            throw new NotSupportedException();
        }

        public Task<LeaderboardEntries> ReadPlayerScoresAsync(string leaderboardId, string version, IReadOnlyList<string> accountIds, Action<ErrorResponse> onError)
        {
            throw new NotSupportedException();
        }

        public Task<LeaderboardEntries> ReadScoresByRangeAsync(string leaderboardId, string version, string accountId, int range, Action<ErrorResponse> onError)
        {
            throw new NotSupportedException();
        }
    }
}
