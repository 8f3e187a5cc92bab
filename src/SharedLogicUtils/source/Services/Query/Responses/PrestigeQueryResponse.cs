/*
 * Reports prestige progress as current and pending pairs for tier, level, prestige experience,
 * level experience and match experience, plus total experience, the previous match's experience,
 * newly reached level rewards and granted currency.
 */
using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Prestige;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class PrestigeQueryResponse : RainierResponse
    {
        public uint CurrentPrestigeTier;
        public uint PendingPrestigeTier;
        public uint CurrentLevel;
        public uint PendingLevel;
        public uint CurrentPrestigeExperience;
        public uint PendingPrestigeExperience;
        public uint CurrentLevelExperience;
        public uint PendingLevelExperience;
        /// <summary>
        /// The only ulong counter here; every other experience and level value is a uint.
        /// </summary>
        public ulong TotalExperience;
        public uint CurrentMatchExperience;
        public uint PendingMatchExperience;
        public uint PreviousMatchExperience;
        // level -> rewards granted for reaching it
        public SortedDictionary<int, List<LevelRewards>> NewRewards;
        public Dictionary<CurrencyType, long> currencyGranted;
    }
}
