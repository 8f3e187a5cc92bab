/*
 * Keeps a client-side cache of the player's season rank and fills it from service queries.
 * UpdateSeasonInfoAsync and ClearPreviousMatchExpDelta each send a named SeasonRankContext query.
 * When the response passes QueryUtils.CheckHasErrors, they copy its fields in through
 * UpdateInfoCache. ClaimRewardsAsync and GetPlayerRewards send the cached season plus a
 * comma-joined list of needed config names, then apply what was granted to this cache,
 * OwnedItemsHelper and DeckCollection. Cache writes happen under cacheLock, but the public getters
 * read without it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using ClientNetworking.Models.Commerce;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Query;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using MatchLogic;
namespace RainierClientSDK.source.SeasonRank
{
    public class SeasonRankQuery : ISeasonRankQuery
    {
        public uint exp { get; private set; } = 0;
        /// <summary>
        /// Replaced wholesale by each response that carries it, never merged, so whatever table the
        /// response holds, including null, becomes the cache.
        /// </summary>
        public Dictionary<GameMode, uint> competitiveElo { get; private set; } = new Dictionary<GameMode, uint>();
        /// <summary>
        /// Has no initializer, so it reads 0 until the first UpdateInfoCache.
        /// </summary>
        public uint competitiveEloDefault { get; private set; }
        public uint highestExp { get; private set; } = 0;
        public uint currentSeason { get; private set; } = 0;
        public uint wins { get; private set; } = 0;
        public uint losses { get; private set; } = 0;
        public uint seasonMatches { get; private set; } = 0;
        public int consecutiveWins { get; private set; } = 0;
        public int previousMatchExpDelta { get; private set; } = 0;
        /// <summary>
        /// A read-only view over cacheClaimedPrizes, created once in the constructor. Later Clear
        /// and AddRange calls on that list show through it, so callers holding this object see
        /// updates without fetching it again.
        /// </summary>
        public ReadOnlyCollection<string> claimedPrizes { get; }
        public SeasonRewardsResponse seasonEndRewards { get; }
        
        /// <summary>
        /// Serialises writes to the cached fields and cacheClaimedPrizes in UpdateInfoCache,
        /// UpdatePrizeCache and GetPlayerRewards.
        /// </summary>
        private readonly object cacheLock = new object();
        
        private readonly List<string> cacheClaimedPrizes = new List<string>();
        private readonly IServiceQuery serviceQuery;
        
        private readonly IConfigLoader configLoader;
        private readonly ICompendiumLoader compendiumLoader;
        private readonly OwnedItemsHelper ownedItemsHelper;
        private readonly DeckCollection deckCollection;
        
        public SeasonRankQuery(IServiceQuery serviceQuery,
                               IConfigLoader configLoader,
                               ICompendiumLoader compendiumLoader,
                               OwnedItemsHelper ownedItemsHelper,
                               DeckCollection deckCollection)
        {
            this.serviceQuery = serviceQuery;
            this.configLoader = configLoader;
            this.compendiumLoader = compendiumLoader;
            this.ownedItemsHelper = ownedItemsHelper;
            this.deckCollection = deckCollection;
            claimedPrizes = new ReadOnlyCollection<string>(cacheClaimedPrizes);
        }

        /// <summary>
        /// Overwrites every cached field from the response rather than merging, so a response value
        /// of 0 replaces an earlier non-zero value.
        /// </summary>
        public void UpdateInfoCache(SeasonRankQueryResponse response)
        {
            lock (cacheLock)
            {
                exp = response.exp;
                highestExp = response.highestExp;
                currentSeason = response.currentSeason;
                wins = response.wins;
                losses = response.losses;
                seasonMatches = response.seasonMatches;
                consecutiveWins = response.consecutiveWins;
                previousMatchExpDelta = response.previousMatchExpDelta;
                competitiveElo = response.competitiveElo;
                competitiveEloDefault = response.competitiveEloDefault;
                // Claimed prizes are cleared first and refilled only when claimedPrizeValues_V_1_0
                // is non-null, so a null list leaves the cache empty.
                cacheClaimedPrizes.Clear();
                if (response.claimedPrizeValues_V_1_0 != null)
                    cacheClaimedPrizes.AddRange(response.claimedPrizeValues_V_1_0);
            }
        }

        /// <summary>
        /// Turns a claim response into the granted ItemData list: currencies first, then items,
        /// each in dictionary enumeration order. Items are also pushed into OwnedItemsHelper, and
        /// returned collections go to DeckCollection. Currency entries are only returned, not added
        /// to any cache here.
        /// </summary>
        private ReadOnlyCollection<ItemData> UpdatePrizeCache(SeasonRankClaimResponse response, List<PlayerCollection> playerCollections, Action<ErrorResponse> onError)
        {
            List<ItemData> granted = new List<ItemData>();
            
            lock (cacheLock)
            {
                foreach (KeyValuePair<CurrencyType, long> entry in response.grantedCurrencies)
                {
                    // Stays (ItemData.ItemType)(-1) when the currency has no entry in
                    // CurrencyConversion.ItemTypeForCurrency. Such a currency is still added to
                    // the result with that type.
                    ItemData.ItemType itemType = (ItemData.ItemType) (-1);
                    if (CurrencyConversion.ItemTypeForCurrency.TryGetValue(entry.Key, out ItemData.ItemType convertedItemType))
                    {
                        itemType = convertedItemType;
                    }

                    // The long amount is cast to int. In an unchecked context, amounts outside the
                    // int range wrap, e.g. 2147483648 becomes -2147483648.
                    ItemData currency = new ItemData
                    {
                        amount = (int)entry.Value,
                        itemType = itemType
                    };
                    granted.Add(currency);
                }

                foreach (KeyValuePair<string, int> entry in response.grantedItems)
                {
                    // Each granted item is resolved through the compendium loader before it is
                    // returned and added to the owned-items cache.
                    ItemData item = CompendiumLoaderUtils.CreateItemData(compendiumLoader, entry.Key, entry.Value);
                    granted.Add(item);
                    
                    ownedItemsHelper.AddItemsToCacheByItemData(item, onError);
                }

                // Unlike UpdateInfoCache, a null claimed list here keeps the existing cache
                // instead of clearing it.
                if (response.claimedPrizes_V_1_0 != null)
                {
                    cacheClaimedPrizes.Clear();
                    cacheClaimedPrizes.AddRange(response.claimedPrizes_V_1_0);
                }
                
                // The collections come from the response envelope rather than the claim body and
                // may be null.
                if (playerCollections != null)
                {
                    foreach (var playerCollection in playerCollections)
                    {
                        deckCollection.AddOrUpdateCollection(playerCollection);
                    }
                }
            }
            
            return new ReadOnlyCollection<ItemData>(granted);
        }
        
        /// <summary>
        /// Fetches the current rank info. If CheckHasErrors reports errors, it reports them through
        /// onError and the cache keeps its previous values.
        /// </summary>
        public async Task UpdateSeasonInfoAsync(Action<ErrorResponse> onError)
        {
            SeasonRankContext context = new SeasonRankContext("season-rank-get-season-rank-info");
            SeasonRankQueryResponse response = await serviceQuery.SelectQueryAsync<SeasonRankContext, SeasonRankQueryResponse>(context, onError);
            
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                UpdateInfoCache(response);
            }
        }
        
        /// <summary>
        /// Builds meta from the card-set compendium ids followed by the deck definition names,
        /// joined by commas. Example: ids A and B plus deck D give "A,B,D". The context carries the
        /// cached currentSeason, so before any UpdateSeasonInfoAsync it sends season 0.
        /// </summary>
        public async Task<ReadOnlyCollection<ItemData>> ClaimRewardsAsync(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            List<string> neededConfigs = await QueryUtils.GetCardSetCompendiumIdsFromManifestAsync(configLoader);
            neededConfigs.AddRange(await QueryUtils.GetDeckDefinitionNamesAsync(configLoader, onError));

            CollectionsResponse<SeasonRankClaimResponse> getResponse = await serviceQuery.SelectQueryAsyncWithCollections<SeasonRankContext, SeasonRankClaimResponse>(
                new SeasonRankContext("season-rank-setup-claim-rewards-v-1-0", currentSeason)
                {
                    meta = string.Join(",", neededConfigs),
                    actionGroupType = actionGroupType
                },
            errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });

            // On error, returns an empty collection and leaves every cache untouched.
            if (!QueryUtils.CheckHasErrors(getResponse.response, onError))
                return UpdatePrizeCache(getResponse.response, getResponse.collections, onError);

            return new ReadOnlyCollection<ItemData>(new List<ItemData>());
        }

        /// <summary>
        /// Fetches rewards for the cached season. On success it moves the cache to the response's
        /// season, sets both exp and highestExp to newSeasonExp, and updates the match count and
        /// Elo. Wins, losses and the other fields keep their old values. The response is returned
        /// even when it has errors.
        /// </summary>
        public async Task<SeasonRewardsResponse_V_1_0> GetPlayerRewards(ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            List<string> neededConfigs = await QueryUtils.GetCardSetCompendiumIdsFromManifestAsync(configLoader);

            SeasonRewardsResponse_V_1_0 response = await serviceQuery.SelectQueryAsync<SeasonRankContext, SeasonRewardsResponse_V_1_0>(
                new SeasonRankContext("season-rewards-get-v-1-0", currentSeason)
                {
                    meta = string.Join(",", neededConfigs),
                    actionGroupType = actionGroupType
                },
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });

            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                lock (cacheLock)
                {
                    currentSeason = response.currentSeason;
                    exp = response.newSeasonExp;
                    highestExp = response.newSeasonExp;
                    seasonMatches = response.seasonMatches;
                    competitiveElo = response.competitiveElo;
                }

                // Granted items are added outside cacheLock. A null list is skipped.
                if (response.grantedItems != null)
                {
                    foreach (ItemData item in response.grantedItems)
                    {
                        ownedItemsHelper.AddItemsToCacheByItemData(item, onError);
                    }
                }
            }

            return response;
        }

        /// <summary>
        /// Asks the service to reset the stored previous-match exp delta. The response carries full
        /// rank info, which replaces the whole cache through UpdateInfoCache.
        /// </summary>
        public async Task ClearPreviousMatchExpDelta(Action<ErrorResponse> onError)
        {
            SeasonRankQueryResponse response = await serviceQuery.SelectQueryAsync<SeasonRankContext, SeasonRankQueryResponse>(new SeasonRankContext("season-rank-clear-previous-match-exp-delta"),
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
                            
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                UpdateInfoCache(response);
            }
        }
    }

}
