/*
 * Runs the client's inventory startup and its dust and guid-repair requests, all around one shared
 * OwnedItemsHelper cache. The constructor builds booster, outfit, card and grant query objects
 * from the same services, and it takes the deck queries ready-made. Setup runs new-account grants,
 * the compendium fetch, the collections fetch and a full owned-items refresh one after another,
 * then runs the four sub-query setups at the same time, moving status along at each stage. Each
 * dust call sends a query, adds the rewarded currency to the wallet cache and takes the dusted
 * counts off the owned-items cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking.Models.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Inventory.Booster;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;

namespace RainierClientSDK.Inventory
{
    public class InventoryQueries : IInventoryQueries
    {
        public ICompendiumLoader compendiumLoader { get; }
        /// <summary>
        /// Moves from SETUP through GRANT_STARTING_ITEMS, GET_COMPENDIUM and GET_COLLECTIONS to
        /// READY as Setup runs, or to FAILED when a NullReferenceException is caught;
        /// InventoryService.status reports whatever stage is current.
        /// </summary>
        public InventoryStatus status { get; private set; } = InventoryStatus.NONE;
        
        public IBoosterQueries boosterQueries { get; }
        public source.Inventory.Deck.IDeckQueries deckQueries { get; }
        public source.Inventory.Outfit.IOutfitQueries outfitQueries { get; }
        public ICardQueries cardQueries { get; }

        private readonly IInventoryService inventoryService;
        private readonly IConfigLoader configLoader;
        private readonly Query.IServiceQuery serviceQuery;
        private readonly ICollectionService collectionService;
        private readonly OwnedItemsHelper ownedItemsHelper;
        private readonly source.Wallet.WalletService walletService;
        private readonly ILogger logger;
        private readonly source.Inventory.Account.ItemGrantQueries itemGrantQueries;

        /// <summary>
        /// Reused buffer for the ids in a dust request; each DustItems call clears and refills it,
        /// and the DustContext is given this list rather than the caller's.
        /// </summary>
        private readonly List<string> dustList = new List<string>();
        /// <summary>
        /// Local snapshot that GetDeckCustomizationCount refills from the helper's cache on every
        /// call.
        /// </summary>
        private Dictionary<string, int> deckCustomizations = new Dictionary<string, int>();
        /// <summary>
        /// Per-currency totals, cleared and rebuilt on each dust response before one wallet update.
        /// </summary>
        private readonly Dictionary<CurrencyType, long> currenciesToUpdate = new Dictionary<CurrencyType, long>();
        
        /// <summary>
        /// Every built sub-query receives the same ownedItemsHelper, serviceQuery and configLoader,
        /// so they share one owned-items cache; localSaveDirectory is passed only to the outfit
        /// queries.
        /// </summary>
        public InventoryQueries(
            IInventoryService inventoryService,
            IConfigLoader configLoader,
            ICompendiumLoader compendiumLoader,
            Query.IServiceQuery serviceQuery,
            ICollectionService collectionService,
            source.Wallet.WalletService walletService,
            OwnedItemsHelper ownedItemsHelper,
            source.Inventory.Deck.DeckQueries deckQueries,
            ILogger logger,
            string localSaveDirectory)
        {
            this.inventoryService = inventoryService;
            this.configLoader = configLoader;
            this.compendiumLoader = compendiumLoader;
            this.serviceQuery = serviceQuery;
            this.collectionService = collectionService;
            this.walletService = walletService;
            this.logger = logger;
            this.ownedItemsHelper = ownedItemsHelper;

            this.boosterQueries = new source.Inventory.Booster.BoosterQueries(inventoryService, configLoader, serviceQuery, ownedItemsHelper, logger);
            this.deckQueries = deckQueries;
            this.outfitQueries = new source.Inventory.Outfit.OutfitQueries(inventoryService,
                collectionService, configLoader, compendiumLoader, serviceQuery, ownedItemsHelper, localSaveDirectory, logger);
            this.cardQueries = new CardQueries(inventoryService, configLoader, serviceQuery, ownedItemsHelper, logger);
            
            itemGrantQueries = new source.Inventory.Account.ItemGrantQueries(serviceQuery, configLoader);
        }

        /// <summary>
        /// Returns true only if status reaches READY. The first four stages are awaited in
        /// sequence, and only the sub-query setups overlap. Only NullReferenceException is caught;
        /// any other exception leaves Setup with status at the stage it reached.
        /// </summary>
        public async Task<bool> Setup(InventoryConfig inventoryConfig, ILogger logger, Action<ErrorResponse> onError)
        {
            status = InventoryStatus.SETUP;
            try
            {
                logger.Log("[InventoryQueries] Begin InventoryQueries.Setup", LogFlag.PublicAPI);

                // One stopwatch times the whole setup; the other is restarted after each stage so
                // each log line reports that stage alone.
                var overallStopwatch = Stopwatch.StartNew();
                var partStopwatch = Stopwatch.StartNew();
                
                status= InventoryStatus.GRANT_STARTING_ITEMS;
                await itemGrantQueries.GrantsNewAccountAsync(onError);
                logger.Log($"completed {nameof(itemGrantQueries.GrantsNewAccountAsync)} in {partStopwatch.ElapsedMilliseconds}ms", LogFlag.PublicAPI);
                partStopwatch.Restart();
                
                status = InventoryStatus.GET_COMPENDIUM;
                await inventoryService.GetCompendiumAsync(onError, true);
                logger.Log($"completed {nameof(itemGrantQueries.GrantsNewAccountAsync)} in {partStopwatch.ElapsedMilliseconds}ms", LogFlag.PublicAPI);
                partStopwatch.Restart();
                
                status= InventoryStatus.GET_COLLECTIONS;
                await collectionService.GetCollectionsAsync(inventoryService, onError, false);
                logger.Log($"completed {nameof(collectionService.GetCollectionsAsync)} in {partStopwatch.ElapsedMilliseconds}ms", LogFlag.PublicAPI);
                partStopwatch.Restart();

                logger.Log("[InventoryQueries] Begin UpdateAllItemsAsync", LogFlag.PublicAPI);
                // The full owned-items refresh completes before any sub-query setup is started,
                // since those are queued only after this await returns.
                await ownedItemsHelper.UpdateAllItemsAsync(inventoryService, this, configLoader, onError);
                logger.Log($"[InventoryQueries] End UpdateAllItemsAsync after " +
                    $"'{partStopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.PublicAPI);
                partStopwatch.Restart();

                List<Task> tasks = new List<Task>();

                // The lambda returns the setup's task, so Task.Run unwraps it and WhenAll waits
                // for each setup to finish, not merely to start.
                tasks.Add(Task.Run(() =>
                {
                    return cardQueries.Setup(inventoryConfig, onError, false, true);
                }));

                tasks.Add(Task.Run(() =>
                {
                    return outfitQueries.Setup(inventoryConfig, onError, false, true);
                }));

                tasks.Add(Task.Run(() =>
                {
                    return deckQueries.Setup(
                        inventoryConfig, configLoader, onError,
                        false, true, true);
                }));

                tasks.Add(Task.Run(() =>
                {
                    return boosterQueries.Setup(inventoryConfig, onError, false, true);
                }));

                // If any setup throws, awaiting WhenAll rethrows its exception here, and the
                // stages after it do not run.
                await Task.WhenAll(tasks);
                tasks.Clear();
                logger.Log($"completed {nameof(itemGrantQueries.GrantsNewAccountAsync)} in {partStopwatch.ElapsedMilliseconds}ms", LogFlag.PublicAPI);

                logger.Log($"[InventoryQueries] End InventoryQueries.setup after " +
                    $"'{overallStopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.PublicAPI);

                status = InventoryStatus.READY;
            }
            catch (NullReferenceException ex)
            {
                // The exception text is sent through onError, and the FAILED status makes the
                // method return false.
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42030, ex.ToString()));
                status = InventoryStatus.FAILED;
            }
            
            return status == InventoryStatus.READY;
        }

        /// <summary>
        /// Reloads the snapshot from the cache, then looks up id; a missing id returns 0 because
        /// TryGetValue leaves count at its default, and a null id makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public int GetDeckCustomizationCount(string id)
        {
            ownedItemsHelper.GetCachedDeckCustomizations(ref deckCustomizations);
            deckCustomizations.TryGetValue(id, out var count);
            return count;
        }

        public void GetCachedDeckCustomizations(ref Dictionary<string, int> reference)
        {
            ownedItemsHelper.GetCachedDeckCustomizations(ref reference);
        }

        /// <summary>
        /// Passes true as the last flag; the helper decides what that flag does.
        /// </summary>
        public async Task<Dictionary<string, int>> GetDeckCustomizationsAsync(
            Dictionary<string, int> reference, Action<ErrorResponse> onError)
        {
            return await ownedItemsHelper.GetDeckCustomizationsAsync(
                inventoryService, configLoader, reference, onError, true);
        }
        
        public async Task<bool> SetHasRandomizedAvatar(bool hasRandomizedAvatar, Action<ErrorResponse> onError)
        {
            return await outfitQueries.SetHasRandomizedAvatar(hasRandomizedAvatar, onError);
        }

        public source.Inventory.Outfit.UserAvatarSettings GetUserAvatarSettings()
        {
            return outfitQueries.userAvatarSettings;
        }
        
        /// <summary>
        /// Forwards with ActionGroupType.None.
        /// </summary>
        [Obsolete("replace with DustItems_V_0_1_Async using the ActionGroupType")]
        public async Task<DustResponse> DustItems_V_0_1_Async(
            List<string> items,
            Action<ErrorResponse> onError)
        {
            return await DustItems_V_0_1_Async(items, ActionGroupType.None, onError);
        }
        
        /// <summary>
        /// An error response is returned as is, and no cache is touched. Otherwise the wallet cache
        /// is credited, each dusted count is taken off the owned-items cache by client id, and the
        /// result is a response rebuilt per requested id.
        /// </summary>
        public async Task<DustResponse> DustItems_V_0_1_Async(
            List<string> items, 
            ActionGroupType actionGroupType,
            Action<ErrorResponse> onError)
        {
            dustList.Clear();
            dustList.AddRange(items);
            // The set names are joined with commas into the request's meta, for example "a,b".
            string[] set_names = await QueryUtils.GetSetNamesAsync(configLoader, onError);
            DustResponse dustResponse = await serviceQuery.SelectQueryAsync<DustContext, DustResponse>(
                new DustContext("dust-items-v-0-1")
                {
                    itemIds = dustList,
                    meta = string.Join(",", set_names),
                    actionGroupType = actionGroupType
                },
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                }
            );

            // CheckHasErrors reports any error through onError itself, so this branch only
            // returns.
            if (QueryUtils.CheckHasErrors(dustResponse, onError))
            {
                return dustResponse;
            }
            
            UpdateCachedCurrencyFromDustResponse(dustResponse);

            foreach (DustResult result in dustResponse.results)
            {
                // The count is negated to remove items, so howManyTurnedToDust 3 lowers that id's
                // cached count by 3.
                ownedItemsHelper.AddItemsToCacheByClientId(result.clientId, -result.howManyTurnedToDust, onError);
            }
            
            return GetCustomDustResponse(dustResponse, items, onError);
        }
        
        [Obsolete("replace with DustAllItems_V_0_1_Async using the ActionGroupType")]
        public async Task<DustResponse> DustAllItems_V_0_1_Async(Action<ErrorResponse> onError)
        {
            return await DustAllItems_V_0_1_Async(ActionGroupType.None, onError);
        }
        
        /// <summary>
        /// Unlike DustItems, returns the raw service response, with service client ids and total
        /// rewards per result, and returns it even when it has errors.
        /// </summary>
        public async Task<DustResponse> DustAllItems_V_0_1_Async(
            ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            string[] set_names = await QueryUtils.GetSetNamesAsync(configLoader, onError);
            DustResponse response = await serviceQuery.SelectQueryAsync<DustContext, DustResponse>(
                new DustContext("dust-all-items-v-0-1")
                {
                    meta = string.Join(",", set_names),
                    actionGroupType = actionGroupType
                },
                errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                }
            );
            
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                UpdateCachedCurrencyFromDustResponse(response);

                foreach (DustResult result in response.results)
                {
                    ownedItemsHelper.AddItemsToCacheByClientId(result.clientId, -result.howManyTurnedToDust, onError);
                }
            }

            return response;
        }

        /// <summary>
        /// Adds up currencyRewarded per currency type across all results, so results of 10 and 15
        /// of the same type become one entry of 25. The totals go to the wallet in one call.
        /// </summary>
        private void UpdateCachedCurrencyFromDustResponse(DustResponse response)
        {
            currenciesToUpdate.Clear();

            foreach (DustResult result in response.results)
            {
                if (!currenciesToUpdate.ContainsKey(result.currencyType))
                {
                    currenciesToUpdate.Add(result.currencyType, 0);
                }

                currenciesToUpdate[result.currencyType] += result.currencyRewarded;
            }

            walletService.UpdateCachedCurrency(currenciesToUpdate);
        }

        /// <summary>
        /// Rebuilds the results in the order and spelling of the requested ids. Service results are
        /// keyed by clientId, and each requested id is looked up lower-cased, so a request for
        /// "CardA" matches a result "carda" and is returned as "CardA". Dictionary.Add throws if
        /// the response repeats a clientId. A requested id with no match is reported through
        /// onError and left out.
        /// </summary>
        private DustResponse GetCustomDustResponse(
            DustResponse response, List<string> items, Action<ErrorResponse> onError)
        {
            DustResponse customResponse = new DustResponse()
            {
                message = response.message,
                results = new List<DustResult>()
            };
            
            var resultsDict = new Dictionary<string, DustResult>();
            foreach (DustResult result in response.results)
            {
                resultsDict.Add(result.clientId, result);
            }
            
            foreach (string itemId in items)
            {
                string lowerItemId = itemId.ToLower();
                if (resultsDict.ContainsKey(lowerItemId))
                {
                    DustResult baseDustResult = resultsDict[lowerItemId];
                    var dustResult = new DustResult
                    {
                        clientId = itemId,
                        howManyTurnedToDust = baseDustResult.howManyTurnedToDust,
                        currencyType = baseDustResult.currencyType,
                        maximumOwnedItems = baseDustResult.maximumOwnedItems,
                        currentOwned = baseDustResult.currentOwned,
                    };
                    if (baseDustResult.howManyTurnedToDust > 0)
                    {
                        // Turns the total reward into an amount per item with integer division, so
                        // 25 for 3 items gives 8 and the remainder is dropped; when nothing was
                        // dusted, currencyRewarded is left unset rather than dividing by zero.
                        dustResult.currencyRewarded = baseDustResult.currencyRewarded / baseDustResult.howManyTurnedToDust;
                    }
                    
                    customResponse.results.Add(dustResult);
                }
                else 
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42043,
                        $"Response did not return dust result for item '{lowerItemId}'"));
                }
            }
            return customResponse;
        }
        
        /// <summary>
        /// A null or empty list returns an empty array without sending a request. Each item is
        /// keyed by its guid string with its count, and ToDictionary throws if two items give the
        /// same guid string. Any error response also yields an empty array.
        /// </summary>
        public async Task<CountedItem[]> RepairMissingGuidsAsync(List<CountedItem> missingItems, Action<ErrorResponse> onError)
        {
            if (missingItems == null || missingItems.Count == 0)
            {
                return Array.Empty<CountedItem>();
            }
            
            InventoryRepairResponse response = await serviceQuery
                .SelectQueryAsync<InventoryContext, InventoryRepairResponse>(
                    new InventoryContext("inventory-setup-repair-item-guids")
                    {
                        itemsToRepair = missingItems.ToDictionary(
                            item => InventoryServiceUtils.ToGuidString(item), 
                            item => item.count)
                    }, 
                    errorResponse =>
                {
                    onError?.Invoke(errorResponse);
                });
            
            if (!QueryUtils.CheckHasErrors(response, onError))
            {
                // recover from the saved ids
                CountedItem[] recoveredItems = new CountedItem[response.remappedItems.Count];
                int index = 0;
                
                foreach (var item in response.remappedItems)
                {
                    CountedItem recoveredItem = new CountedItem();
                    InventoryServiceUtils.SetItemFromGuid(recoveredItem, item.Key);
                    recoveredItem.count = item.Value;
                    
                    recoveredItems[index] = recoveredItem;
                    index += 1;
                }

                // Failed items are logged by guid but not reported through onError, and they are
                // left out of the result.
                if (response.failedItems.Count > 0)
                {
                    logger.Log("Inventory failed to remap GUIDs: " + 
                               string.Join(",", response.failedItems.Keys), LogFlag.Error);
                }
                
                return recoveredItems;
            }

            return Array.Empty<CountedItem>();
        }
    }
}
