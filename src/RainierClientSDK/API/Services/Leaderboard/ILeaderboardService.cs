/*
 * Leaderboard reads, each asynchronous with an error callback and scoped by leaderboard ID and
 * version: a tier page selected by offset and limit, scores for listed account IDs, or entries
 * within a range tied to one account.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Leaderboard;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Leaderboard {
    public interface ILeaderboardService {
        public Task<LeaderboardEntries> ReadScoresAsync(string leaderboardId, string tier, string version, int offset, int limit, System.Action<ErrorResponse> onError);
        public Task<LeaderboardEntries> ReadPlayerScoresAsync(string leaderboardId, string version, IReadOnlyList<string> accountIds, System.Action<ErrorResponse> onError);
        public Task<LeaderboardEntries> ReadScoresByRangeAsync(string leaderboardId, string version, string accountId, int range, System.Action<ErrorResponse> onError);
    }
}
