/*
 * Implements ISeasonRankQuery with fixed values and no service calls. Its counters read as zero,
 * its Elo table is empty and its default Elo is 1500. Passing an instance to
 * SeasonRank.Setup(ISeasonRankQuery) makes the SeasonRank facade return these constants.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;
using MatchLogic;

namespace RainierClientSDK.source.SeasonRank
{
    public class LocalSeasonRankQuery : ISeasonRankQuery
    {
        public uint exp => 0;
        /// <summary>
        /// Each read builds a new empty dictionary, so entries a caller adds are gone on the next
        /// read. SeasonRank.GetCachedCompetitiveEloForMode therefore returns competitiveEloDefault
        /// (1500) for every mode.
        /// </summary>
        public Dictionary<GameMode, uint> competitiveElo => new Dictionary<GameMode, uint>();
        public uint competitiveEloDefault => 1500;
        public uint highestExp => 0;
        public uint currentSeason => 0;
        public uint wins => 0;
        public uint losses => 0;
        public uint seasonMatches => 0;
        public int consecutiveWins => 0;
        public int previousMatchExpDelta => 0;
        public ReadOnlyCollection<string> claimedPrizes { get; }
        public SeasonRewardsResponse seasonEndRewards { get; }
        public SeasonRewardsResponse_V_1_0 seasonEndRewards_V_1_0 { get; }

        public async Task UpdateSeasonInfoAsync(Action<ErrorResponse> onError)
        {
            throw new NotImplementedException();
        }
        
        public async Task<ReadOnlyCollection<ItemData>> ClaimRewardsAsync(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            throw new NotImplementedException();
        }
        
        /// <summary>
        /// Completes at once with a default-constructed response. No query is sent and nothing is
        /// cached, so the SeasonRank.HasSeasonEnded caller gets an empty reward result.
        /// </summary>
        public Task<SeasonRewardsResponse_V_1_0> GetPlayerRewards(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            return Task.FromResult(new SeasonRewardsResponse_V_1_0());
        }

        public async Task ClearPreviousMatchExpDelta(Action<ErrorResponse> onError)
        {
            throw new NotImplementedException();
        }

        public void UpdateInfoCache(SeasonRankQueryResponse response)
        {
            throw new NotImplementedException();
        }
    }
}
