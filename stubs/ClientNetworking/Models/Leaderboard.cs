// Stand-in for the platform client library (ClientNetworking): leaderboard reads and entries.
using System.Collections.Generic;

namespace ClientNetworking.Models.Leaderboard
{
    public class ReadScores
    {
        public string leaderboardId;
        public string tier;
        public string version;
        public int offset;
        public int limit;

        public ReadScores(string leaderboardId, string tier, string version, int offset, int limit)
        {
            this.leaderboardId = leaderboardId;
            this.tier = tier;
            this.version = version;
            this.offset = offset;
            this.limit = limit;
        }
    }

    public class ReadScoresForPlayers
    {
        public string leaderboardId;
        public string version;
        public IReadOnlyList<string> accountIds;

        public ReadScoresForPlayers(string leaderboardId, string version, IReadOnlyList<string> accountIds)
        {
            this.leaderboardId = leaderboardId;
            this.version = version;
            this.accountIds = accountIds;
        }
    }

    public class ReadScoresByRange
    {
        public string leaderboardId;
        public string version;
        public string accountId;
        public int range;

        public ReadScoresByRange(string leaderboardId, string version, string accountId, int range)
        {
            this.leaderboardId = leaderboardId;
            this.version = version;
            this.accountId = accountId;
            this.range = range;
        }
    }

    public class LeaderboardEntries
    {
        public List<LeaderboardEntry> entries;
    }

    public class LeaderboardEntry
    {
        public string accountId;
        public string tier;
        public long score;
        // 1 = highest score on the board
        public int rank;
    }
}
