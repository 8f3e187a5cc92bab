/*
 * Exposes a player's season rank state as read-only properties, plus async calls that update that
 * state, claim or read rewards per action group, and clear the last match's exp change.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using MatchLogic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.SeasonRank
{
    public interface ISeasonRankQuery
    {
        uint exp { get; }
        /// <summary>
        /// Keyed by game mode; competitiveEloDefault is a separate value.
        /// </summary>
        Dictionary<GameMode, uint> competitiveElo { get; }
        uint competitiveEloDefault { get; }
        uint highestExp { get; }
        uint currentSeason { get; }
        uint wins { get; }
        uint losses { get; }
        uint seasonMatches { get; }
        int consecutiveWins { get; }
        /// <summary>
        /// Signed, unlike the exp and match counters, so it can hold a negative change.
        /// </summary>
        int previousMatchExpDelta { get; }
        ReadOnlyCollection<string> claimedPrizes { get; }
        SeasonRewardsResponse seasonEndRewards { get; }

        /// <summary>
        /// EndGameStatsQuery awaits this after loading end-game stats without errors.
        /// </summary>
        Task UpdateSeasonInfoAsync(Action<ErrorResponse> onError);
        Task<ReadOnlyCollection<ItemData>> ClaimRewardsAsync(ActionGroupType actionGroupType, Action<ErrorResponse> onError);
        Task<SeasonRewardsResponse_V_1_0> GetPlayerRewards(ActionGroupType actionGroupType, Action<ErrorResponse> onError);
        Task ClearPreviousMatchExpDelta(Action<ErrorResponse> onError);
    }
}
