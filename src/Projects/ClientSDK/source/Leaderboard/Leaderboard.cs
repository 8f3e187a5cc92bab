/*
 * Holds one process-wide ILeaderboardService in the static helper field; Setup replaces it, and
 * helper stays null until Setup has run.
 */
using ClientNetworking;
using ClientNetworking.Models.Leaderboard;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Leaderboard
{
    public static class Leaderboard
    {
        public static ILeaderboardService helper;

        public static void Setup(ILeaderboardService service)
        {
            helper = service;
        }
    }
}
