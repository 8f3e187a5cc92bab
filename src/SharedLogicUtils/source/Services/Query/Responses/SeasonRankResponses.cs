/*
 * Season rank answers: a query returns season experience, wins, losses, match count, win streak,
 * per-mode Elo with a default and the claimed prizes; a claim returns the granted currencies,
 * items and prize ids; the versioned season rewards answer reports the new season's state and
 * granted items.
 */
using System.Collections.Generic;
using MatchLogic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class SeasonRankQueryResponse : RainierResponse
    {
        public uint exp;
        public uint highestExp;
        public uint currentSeason;
        public uint wins;
        public uint losses;
        public uint seasonMatches;
        public int consecutiveWins;
        /// <summary>
        /// A signed int, unlike the uint experience counters, so the last match's experience change
        /// can be negative.
        /// </summary>
        public int previousMatchExpDelta;
        public Dictionary<GameMode, uint> competitiveElo;
        public uint competitiveEloDefault;
        public List<string> claimedPrizeValues_V_1_0;
    }

    public class SeasonRankClaimResponse : RainierResponse
    {
        public Dictionary<CurrencyType, long> grantedCurrencies;
        // item key -> amount
        public Dictionary<string, int> grantedItems;
        public List<string> claimedPrizes_V_1_0;
    }

    public class SeasonRewardsResponse_V_1_0 : RainierResponse
    {
        public uint currentSeason;
        public uint newSeasonExp;
        public uint seasonMatches;
        public Dictionary<GameMode, uint> competitiveElo;
        public List<ItemData> grantedItems;
    }

    /// <summary>
    /// Holds only the inherited error and message, unlike the versioned type above.
    /// </summary>
    public class SeasonRewardsResponse : RainierResponse
    {
    }
}
