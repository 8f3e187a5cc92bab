/*
 * Declares the player profile operations: fetching the profile or reading the cached one, setting
 * or unsetting the active deck per game mode, FTUE checkpoints and version, and the preferred
 * locale.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.Player
{
    public interface IPlayerQuery
    {
        Task<PlayerProfileInfo> GetPlayerInfoAsync(Action<ErrorResponse> onError);
        /// <summary>
        /// The only synchronous member.
        /// </summary>
        PlayerProfileInfo GetCachedPlayerInfo();
        /// <summary>
        /// The example program awaits this for GameMode.local_pvp with a deck's collectionID before
        /// entering matchmaking.
        /// </summary>
        Task<PlayerProfileInfo> SetActiveDeckAsync(GameMode gameMode, string collectionID, Action<ErrorResponse> onError);
        Task<PlayerProfileInfo> UnsetActiveDeckAsync(GameMode gameMode, Action<ErrorResponse> onError);
        Task<int> SetFTUECheckpointAsync(int checkpoint, int timeSpent, List<Dictionary<string, object>> keysToAdd, bool checkQuest, Action<ErrorResponse> onError);
        Task<FTUEVersionResponse> GetFTUEVersionAsync(Action<ErrorResponse> onError);
        Task<string> SetPreferredLocale(string locale, Action<ErrorResponse> onError);
    }
}
