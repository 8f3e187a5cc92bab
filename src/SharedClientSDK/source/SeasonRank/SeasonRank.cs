/*
 * Static facade over season-rank data: every property and method forwards to the single
 * ISeasonRankQuery held in helper. helper is null until one of the Setup overloads runs, so every
 * member dereferences null before then. The first overload builds a service-backed SeasonRankQuery
 * from its dependencies, and the second accepts any implementation, such as LocalSeasonRankQuery.
 * Calling Setup again replaces the helper for all later calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce;
using MatchLogic;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Query;
using SharedLogicUtils;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;

namespace RainierClientSDK.source.SeasonRank
{
    public static class SeasonRank
    {
        /// <summary>
        /// All members share this field. Because it is internal, code in the same assembly can also
        /// assign it directly, bypassing Setup.
        /// </summary>
        internal static ISeasonRankQuery helper;


        public static uint exp => helper.exp;

        public static Dictionary<GameMode, uint> competitiveElo => helper.competitiveElo;

        public static uint highestExp => helper.highestExp;
        public static uint losses => helper.losses;
        public static uint wins => helper.wins;
        public static uint seasonMatches => helper.seasonMatches;
        public static ReadOnlyCollection<string> claimedPrizes => helper.claimedPrizes;

        public static SeasonRewardsResponse claimedSeasonEndRewards => helper.seasonEndRewards;

        /// <summary>
        /// gets the latest season retrieved from the server
        /// </summary>
        public static uint seasonIndex => helper.currentSeason;
        public static int consecutiveWins => helper.consecutiveWins;

        public static int previousMatchExpDelta => helper.previousMatchExpDelta;


        /// <summary>
        /// Runs no query of its own: it only builds the helper and returns true. The cached values
        /// stay at their initial values until UpdateSeasonRankInfoAsync or another query fills
        /// them.
        /// </summary>
        public static async Task<bool> Setup(IServiceQuery serviceQuery,
                                             IConfigLoader configLoader,
                                             ICompendiumLoader compendiumLoader,
                                             OwnedItemsHelper ownedItemsHelper,
                                             DeckCollection deckCollection)
        {
            helper = new SeasonRankQuery(serviceQuery, configLoader, compendiumLoader, ownedItemsHelper, deckCollection);
            
            return true;
        }

        public static void Setup(ISeasonRankQuery seasonRankQuery)
        {
            helper = seasonRankQuery;
        }
        
        public static async Task UpdateSeasonRankInfoAsync(Action<ErrorResponse> onError)
        {
            await helper.UpdateSeasonInfoAsync(onError);
        }

        public static async Task<ReadOnlyCollection<ItemData>> ClaimPrizesAsync(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
           return await helper.ClaimRewardsAsync(actionGroupType, onError);
        }

        /// <summary>
        /// Returns the helper's GetPlayerRewards response rather than a flag. With SeasonRankQuery,
        /// that call also refreshes the cached season, exp, match count and Elo, and adds granted
        /// items to the owned-items cache.
        /// </summary>
        public static async Task<SeasonRewardsResponse_V_1_0> HasSeasonEnded(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            return await helper.GetPlayerRewards(actionGroupType, onError);
        }

        public static async Task ClearPreviousMatchExpDelta(Action<ErrorResponse> onError)
        {
            await helper.ClearPreviousMatchExpDelta(onError);
        }

        /// <summary>
        /// Looks the mode up in the helper's Elo table and falls back to
        /// helper.competitiveEloDefault when the table is null or has no entry. Example: if the
        /// table holds 1620 for the mode, 1620 is returned. If the mode is absent and the default
        /// is 1500, 1500 is returned.
        /// </summary>
        public static uint GetCachedCompetitiveEloForMode(GameMode gameMode)
        {
            // SeasonRankQuery assigns the table straight from server responses without a null
            // check, so this guard keeps the lookup from throwing.
            if (competitiveElo != null)
            {
                return competitiveElo.GetValueOrDefault(gameMode, helper.competitiveEloDefault);
            }
            else
            {
                return helper.competitiveEloDefault;
            }
        }
    }
}
