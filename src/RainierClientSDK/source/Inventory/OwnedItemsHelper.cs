using ClientNetworking.Models.Inventory;
using RainierClientSDK.source.Utils;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.BattleBox;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace RainierClientSDK.Inventory
{
    /// <summary>
    /// Keeps per-type dictionaries of owned item counts, keyed by compendium client ID, and
    /// rebuilds them from the inventory service. Which cache an item lands in is decided by which
    /// compendium knows it, not by its declared item type.
    /// </summary>
    public class OwnedItemsHelper
    {
        ICompendiumLoader compendiumLoader;
        WalletService walletService;
        ILogger logger;

        // Cached owned items
        private readonly Dictionary<string, int> cardsCache = new Dictionary<string, int>();
        private readonly Dictionary<string, int> outfitsCache = new Dictionary<string, int>();
        private readonly Dictionary<string, int> boostersCache = new Dictionary<string, int>();
        private readonly Dictionary<string, int> deckCustomizationsCache = new Dictionary<string, int>();
        private readonly Dictionary<string, int> battleBoxCache = new Dictionary<string, int>();

        /// <summary>
        /// One lock object guards all five caches and is held while copying from or writing to
        /// them, so a copy never sees a cache half rebuilt by LoadItemsAsync.
        /// </summary>
        private string cacheLock = "";

        public OwnedItemsHelper(ICompendiumLoader compendiumLoader, WalletService walletService, ILogger logger)
        {
            this.compendiumLoader = compendiumLoader;
            this.walletService = walletService;
            this.logger = logger;
        }

        /// <summary>
        /// Keepsake, toy and swap-card items share one cache. For any other type the reference is
        /// left as given and false is returned.
        /// </summary>
        public bool GetCachedItemsForItemType(ItemData.ItemType itemType, ref Dictionary<string, int> cachedItemsOfType)
        {
            switch (itemType)
            {
                case ItemData.ItemType.Outfit:
                    GetCachedOutfitItems(ref cachedItemsOfType);
                    break;
                case ItemData.ItemType.Booster:
                    GetCachedBoosters(ref cachedItemsOfType);
                    break;
                case ItemData.ItemType.Card:
                    GetCachedCards(ref cachedItemsOfType);
                    break;
                case ItemData.ItemType.KeepsakeMultiUse:
                case ItemData.ItemType.ToyMultiUse:
                case ItemData.ItemType.SwapCard:
                    GetCachedDeckCustomizations(ref cachedItemsOfType);
                    break;
                case ItemData.ItemType.BattleBoxMultiUse:
                    GetCachedBattleBoxes(ref cachedItemsOfType);
                    break;
                default:
                    return false;
            }

            return true;
        }

        #region Cached Item Getters

        /// <summary>
        /// Gets the cached cards, updating the reference dictionary or creating a new one.
        /// </summary>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        public void GetCachedCards(ref Dictionary<string, int> reference)
        {
            GetCached(cardsCache, ref reference);
        }

        /// <summary>
        /// Tries to update the reference dictionary of requested cards. If it's unable to do 
        /// so for whatever reason, new data will be requested asynchronously. If no reference
        /// was given, a new dictionary will be created.
        /// </summary>
        /// <param name="service"> The service, required to request data if needed. </param>
        /// <param name="loader"> The loader, required to request data if needed. </param>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        /// <param name="onError"> Optional error response handler. </param>
        /// <param name="forceUpdate"> Whether to skip the cache no matter what. </param>
        public async Task<Dictionary<string, int>> GetCardsAsync(IInventoryService service, IConfigLoader loader, Dictionary<string, int> reference, Action<ErrorResponse> onError = null, bool forceUpdate = false)
        {
            return await GetItemsAsync(service, loader, cardsCache, reference, onError, forceUpdate);
        }

        /// <summary>
        /// Gets the cached outfits, updating the reference dictionary or creating a new one.
        /// </summary>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        public void GetCachedOutfitItems(ref Dictionary<string, int> reference)
        {
            GetCached(outfitsCache, ref reference);
        }

        /// <summary>
        /// Tries to update the reference dictionary of requested outfits. If it's unable to do 
        /// so for whatever reason, new data will be requested asynchronously. If no reference
        /// was given, a new dictionary will be created.
        /// </summary>
        /// <param name="service"> The service, required to request data if needed. </param>
        /// <param name="loader"> The loader, required to request data if needed. </param>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        /// <param name="onError"> Optional error response handler. </param>
        /// <param name="forceUpdate"> Whether to skip the cache no matter what. </param>
        public async Task<Dictionary<string, int>> GetOutfitItemsAsync(IInventoryService service, IConfigLoader loader, Dictionary<string, int> reference, Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            return await GetItemsAsync(service, loader, outfitsCache, reference, onError, forceUpdate);
        }

        /// <summary>
        /// Gets the cached boosters, updating the reference dictionary or creating a new one.
        /// </summary>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        public void GetCachedBoosters(ref Dictionary<string, int> reference)
        {
            GetCached(boostersCache, ref reference);
        }

        /// <summary>
        /// Tries to update the reference dictionary of requested boosters. If it's unable to do 
        /// so for whatever reason, new data will be requested asynchronously. If no reference
        /// was given, a new dictionary will be created.
        /// </summary>
        /// <param name="service"> The service, required to request data if needed. </param>
        /// <param name="loader"> The loader, required to request data if needed. </param>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        /// <param name="onError"> Optional error response handler. </param>
        /// <param name="forceUpdate"> Whether to skip the cache no matter what. </param>
        public async Task<Dictionary<string, int>> GetBoostersAsync(IInventoryService service, IConfigLoader loader, Dictionary<string, int> reference, Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            return await GetItemsAsync(service, loader, boostersCache, reference, onError, forceUpdate);
        }

        /// <summary>
        /// Gets the cached customizations, updating the reference dictionary or creating a new one.
        /// </summary>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        public void GetCachedDeckCustomizations(ref Dictionary<string, int> reference)
        {
            GetCached(deckCustomizationsCache, ref reference);
        }

        /// <summary>
        /// Tries to update the reference dictionary with requested battle boxes from the cache. 
        /// </summary>
        /// <param name="service"> The service, required to request data if needed. </param>
        /// <param name="loader"> The loader, required to request data if needed. </param>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        /// <param name="onError"> Optional error response handler. </param>
        /// <param name="forceUpdate"> Whether to skip the cache no matter what. </param>
        public async Task<Dictionary<string, int>> GetBattleBoxesAsync(IInventoryService service, IConfigLoader loader, Dictionary<string, int> reference, Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            return await GetItemsAsync(service, loader, battleBoxCache, reference, onError, forceUpdate);
        }

        /// <summary>
        /// Updates the reference dictionary with requested battle boxes from the cache.
        /// </summary>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        public void GetCachedBattleBoxes(ref Dictionary<string, int> reference)
        {
            GetCached(battleBoxCache, ref reference);
        }

        /// <summary>
        /// Tries to update the reference dictionary of requested deck customizations. If it's unable to do 
        /// so for whatever reason, new data will be requested asynchronously. If no reference
        /// was given, a new dictionary will be created.
        /// </summary>
        /// <param name="service"> The service, required to request data if needed. </param>
        /// <param name="loader"> The loader, required to request data if needed. </param>
        /// <param name="reference"> Data reference container to update, or to create if null. </param>
        /// <param name="onError"> Optional error response handler. </param>
        /// <param name="forceUpdate"> Whether to skip the cache no matter what. </param>
        public async Task<Dictionary<string, int>> GetDeckCustomizationsAsync(IInventoryService service, IConfigLoader loader, Dictionary<string, int> reference, Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            return await GetItemsAsync(service, loader, deckCustomizationsCache, reference, onError, forceUpdate);
        }

        /// <summary>
        /// Update a reference dictionary with the values of the requested cache. If the reference dictionary is not
        /// given, or is null, a new dictionary will be instantiated and returned.
        /// </summary>
        /// <param name="cache"> Cached dictionary to be referenced. </param>
        /// <param name="reference"> Dictionary to be updated. If null, a new dictionary will be created. </param>
        private void GetCached(Dictionary<string, int> cache, ref Dictionary<string, int> reference)
        {
            // The new dictionary reaches the caller only through ref, so callers of the Get*Async
            // wrappers see it only via the returned value.
            if (reference == null)
            {
                logger.Log($"Reference dictionary was null. Instantiating new dictionary.", LogFlag.NetworkActivity);
                reference = new Dictionary<string, int>();
            }

            // The reference ends up an exact copy of the cache, not a merge; entries it held
            // before are discarded.
            reference.Clear();

            lock (cacheLock)
            {
                foreach (var pair in cache)
                {
                    reference.Add(pair.Key, pair.Value);
                }
            }
        }

        private async Task<Dictionary<string, int>> GetItemsAsync(IInventoryService service, IConfigLoader loader, Dictionary<string, int> cache, Dictionary<string, int> reference, Action<ErrorResponse> onError, bool forceUpdate = false)
        {
            // An empty cache counts as not loaded, so for a user who owns nothing of this type
            // every call fetches the full inventory again. forceUpdate bypasses a filled cache.
            if (cache.Count > 0 && !forceUpdate)
            {
                GetCached(cache, ref reference);
                return reference;
            }

            // Reloads all five caches, not just the one requested. If the fetch or manifest fails,
            // the caches keep their previous contents and those are returned.
            await LoadItemsAsync(service, loader, onError);
            GetCached(cache, ref reference);
            return reference;
        }

        #endregion

        #region Manually Adding Items
        /// <summary>
        /// Runs a full reload, then asks the inventory queries to remap items no compendium
        /// recognised and adds the remapped ones on top of the rebuilt caches.
        /// </summary>
        public async Task UpdateAllItemsAsync(IInventoryService service, IInventoryQueries inventoryQueries, IConfigLoader loader, Action<ErrorResponse> onError)
        {
            var missingItems = await LoadItemsAsync(service, loader, onError);
            if (missingItems.Count > 0)
            {
                var remappedItems = await inventoryQueries.RepairMissingGuidsAsync(missingItems, onError);
                if (remappedItems.Length > 0)
                {
                    // AddItemsToCacheByGuid takes the same lock again; C# monitors are reentrant,
                    // so the nested lock on this thread does not block.
                    lock (cacheLock)
                    {
                        foreach (CountedItem item in remappedItems)
                        {
                            var guid = InventoryServiceUtils.ToGuidString(item);
                            logger.Log($"Adding remapped item to cache: {guid} x{item.count}", LogFlag.NetworkActivity);
                            // No error callback is passed, so a remapped GUID still unknown to
                            // every compendium is dropped without a report. Counts add to any
                            // existing entry.
                            AddItemsToCacheByGuid(guid, item.count);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Update the item cache with items from the inventory. This will only process items it recognizes from the loaded compendiums, any unknown items will just be ignored.
        /// </summary>
        /// <returns> Missing client items, returned in case they were remapped to be repaired. </returns>
        private async Task<List<CountedItem>> LoadItemsAsync(IInventoryService service, IConfigLoader loader, Action<ErrorResponse> onError)
        {
            // Both null checks below return before any cache is cleared, so a failed request
            // leaves the previous data in place and the missing list comes back empty.
            var missingItems = new List<CountedItem>();

            var inventoryResponse = await service.GetInventoryAsync(onError);

            // Check the response, if it's null the items are not able to be updated
            if (inventoryResponse == null)
            {
                return missingItems;
            }

            var manifest = await InventoryServiceUtils.GetSetManifestAsync(loader, onError);

            // Check the manifest, if it's null the items are not able to be updated
            if (manifest == null)
            {
                return missingItems;
            }

            var errors = new ErrorResponse();
            // Clearing and refilling happen under one lock so concurrent GetCached copies see
            // either the old set or the complete new one.
            lock (cacheLock)
            {
                cardsCache.Clear();
                outfitsCache.Clear();
                boostersCache.Clear();
                deckCustomizationsCache.Clear();
                battleBoxCache.Clear();
                foreach (var item in inventoryResponse.items)
                {
                    // Only items unknown to every compendium are returned for repair; duplicates
                    // count as found and are recorded in errors instead.
                    if (!TryUpdateCacheWithCountedItem(item, errors))
                    {
                        missingItems.Add(item);
                    }
                }
            }

            // Get the wallet's currencies and quantities
            var walletMap = new Dictionary<CurrencyType, long>();
            // Wallet currencies are replaced on every successful load, even when some items failed
            // to resolve.
            foreach (var currency in inventoryResponse.currencies)
            {
                // Enum.TryParse is case-sensitive in this overload and also accepts numeric
                // strings. Each unknown name is reported on its own and skipped.
                if (!Enum.TryParse(currency.name, out CurrencyType type))
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.UnknownCurrency, $"unknown currency with name '{currency.name}'"));
                    continue;
                }

                // Add throws if two currency names parse to the same type, for example a name and
                // its numeric value.
                walletMap.Add(type, currency.quantity);
            }

            walletService.SetCachedCurrency(walletMap);

            // Item integrity errors are collected and reported once, after the wallet has been
            // updated.
            if (errors.errors.Count > 0)
            {
                onError?.Invoke(errors);
            }

            return missingItems;
        }

        /// <summary>
        /// Resolves an inventory item's GUID to a client ID by trying the compendiums in a fixed
        /// order. The first match wins, so a GUID present in two compendiums always lands in the
        /// earlier one's cache.
        /// </summary>
        private bool TryUpdateCacheWithCountedItem(CountedItem item, ErrorResponse errors)
        {
            // create a GUID to look up the counted item in the loaded CompendiumSystem             
            var asGuidString = InventoryServiceUtils.ToGuidString(item);

            // Check the different compendiums
            Dictionary<string, int> cacheToUpdate;
            if (compendiumLoader.TryGetKey("booster-compendium_0.0", asGuidString, out var foundClientId))
            {
                cacheToUpdate = boostersCache;
            }
            else if (compendiumLoader.TryGetKey("avatar-compendium_0.0", asGuidString, out foundClientId))
            {
                cacheToUpdate = outfitsCache;
            }
            else if (compendiumLoader.TryGetKey("deck-customization-compendium_0.0", asGuidString, out foundClientId))
            {
                cacheToUpdate = deckCustomizationsCache;
            }
            else if (compendiumLoader.TryGetKey("card-compendium", asGuidString, out foundClientId))
            {
                cacheToUpdate = cardsCache;
            }
            else if (compendiumLoader.TryGetKey(BattleBoxConfig.DOC_COMPENDIUM, asGuidString, out foundClientId))
            {
                cacheToUpdate = battleBoxCache;
            }
            else
            {
                logger.Log($"failed to find item '{asGuidString}' in loaded compendiums. Either the item does not exist or the compendium cache is out of date.", LogFlag.Warning);
                return false;
            }

            // Returning true even when UpdateCache rejects a duplicate keeps that item out of the
            // repair list.
            UpdateCache(cacheToUpdate, foundClientId, item.count, errors);
            return true;
        }

        /// <summary>
        /// Updates the requested cache with the given key and quantity.
        /// </summary>
        /// <param name="cache"> The requested cache to update. </param>
        /// <param name="key"> Key of the desired item, no assumptions are made so provide the full unique ID. </param>
        /// <param name="count"> Count to be added to the cache. </param>
        /// <param name="errors"> Error response to store errors if they arise. </param>
        private void UpdateCache(Dictionary<string, int> cache, string key, int count, ErrorResponse errors)
        {
            // During a full load each client ID should arrive once, so a repeat keeps the first
            // count and is recorded as an integrity error rather than summed, unlike the
            // AddItemsToCache methods.
            if (cache.ContainsKey(key))
            {
                ErrorResponseUtils.GetErrorResponse(ErrorCode.IntegrityCheckFailed, $"the cache already contains an item with key '{key}'. The user data is likely malformed.", errors);
                return;
            }

            cache.Add(key, count);
        }

        /// <summary>
        /// Grabs the client ID of the given ItemData object and attempts to add it to the cache.
        /// </summary>
        /// <param name="item"> The item of which you want to add to the cache. </param>
        /// <returns> True if the caching was successful. </returns>
        public bool AddItemsToCacheByItemData(ItemData item, Action<ErrorResponse> onError)
        {
            // The type only gates entry; the destination cache is still picked by compendium
            // lookup. Returns true for these types even if that lookup then fails, which is
            // reported only through onError.
            switch (item.itemType)
            {
                case ItemData.ItemType.Card:
                case ItemData.ItemType.Booster:
                case ItemData.ItemType.KeepsakeMultiUse:
                case ItemData.ItemType.ToyMultiUse:
                case ItemData.ItemType.SwapCard:
                case ItemData.ItemType.Outfit:
                case ItemData.ItemType.BattleBoxMultiUse:
                    break;
                default:
                    return false;
            }

            AddItemsToCacheByClientId(item.clientId, item.amount, onError);
            return true;
        }

        /// <summary>
        /// Updates the records of what cards the user owns (and how many they own).
        /// </summary>
        /// <param name="clientId"> Client ID of the item to be recorded. </param>
        public void AddItemsToCacheByClientId(string clientId, int count, Action<ErrorResponse> onError)
        {
            // The lookup by client ID here only decides which cache to use; the cache key stays
            // the given client ID.
            lock (cacheLock)
            {
                Dictionary<string, int> cacheToUpdate;
                if (compendiumLoader.TryGetGuid("booster-compendium_0.0", clientId, out var foundGuid))
                {
                    cacheToUpdate = boostersCache;
                }
                else if (compendiumLoader.TryGetGuid("avatar-compendium_0.0", clientId, out foundGuid))
                {
                    cacheToUpdate = outfitsCache;
                }
                else if (compendiumLoader.TryGetGuid("deck-customization-compendium_0.0", clientId, out foundGuid))
                {
                    cacheToUpdate = deckCustomizationsCache;
                }
                else if (compendiumLoader.TryGetGuid("card-compendium", clientId, out foundGuid))
                {
                    cacheToUpdate = cardsCache;
                }
                else if (compendiumLoader.TryGetGuid(BattleBoxConfig.DOC_COMPENDIUM, clientId, out foundGuid))
                {
                    cacheToUpdate = battleBoxCache;
                }
                else
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.JsonRoot, $"could not find '{clientId}' in loaded compendiums."));
                    return;
                }

                // Counts accumulate. A negative count lowers the total, and an entry reaching zero
                // or below is kept, not removed.
                if (!cacheToUpdate.ContainsKey(clientId))
                {
                    cacheToUpdate.Add(clientId, count);
                }
                else
                {
                    cacheToUpdate[clientId] += count;
                }
            }
        }

        /// <summary>
        /// Counterpart of AddItemsToCacheByClientId for service GUIDs: the GUID is translated to
        /// its client ID because every cache is keyed by client ID. The compendium order matches
        /// LoadItemsAsync, so the item lands where a full reload would put it.
        /// </summary>
        public void AddItemsToCacheByGuid(string guid, int count, Action<ErrorResponse> onError = null)
        {
            lock (cacheLock)
            {
                Dictionary<string, int> cacheToUpdate;
                if (compendiumLoader.TryGetKey("booster-compendium_0.0", guid, out var foundClientId))
                {
                    cacheToUpdate = boostersCache;
                }
                else if (compendiumLoader.TryGetKey("avatar-compendium_0.0", guid, out foundClientId))
                {
                    cacheToUpdate = outfitsCache;
                }
                else if (compendiumLoader.TryGetKey("deck-customization-compendium_0.0", guid, out foundClientId))
                {
                    cacheToUpdate = deckCustomizationsCache;
                }
                else if (compendiumLoader.TryGetKey("card-compendium", guid, out foundClientId))
                {
                    cacheToUpdate = cardsCache;
                }
                else if (compendiumLoader.TryGetKey(BattleBoxConfig.DOC_COMPENDIUM, guid, out foundClientId))
                {
                    cacheToUpdate = battleBoxCache;
                }
                else
                {
                    // onError defaults to null, so without a handler an unknown GUID is silently
                    // ignored.
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorCode.JsonRoot, $"could not find '{guid}' in loaded compendiums."));
                    return;
                }

                if (!cacheToUpdate.ContainsKey(foundClientId))
                {
                    cacheToUpdate.Add(foundClientId, count);
                }
                else
                {
                    cacheToUpdate[foundClientId] += count;
                }
            }
        }
        #endregion
    }
}
