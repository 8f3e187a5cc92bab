/*
 * Keeps a local cache of the user's inventory collections, keyed by collection id, and keeps it in
 * step with the server through an IInventoryService passed into each call. Create, update and
 * delete go to the server first and change the cache only when the server succeeds, raising the
 * created or updated events on the way. Fetches turn the server's GUID-based item lists into item
 * keys through the compendium, so a loaded compendium is needed before any collection can be built
 * or updated. When the remapping feature flag is on, GUIDs unknown to the compendium can be
 * repaired through the mismatch loader, written back to the server and reported to analytics.
 */
using ClientNetworking;
using ClientNetworking.Models.Inventory;
using MatchLogic;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using RainierClientSDK.source.ClientAnalytics;
using RainierClientSDK.source.Utils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace RainierClientSDK.Inventory
{
    public class PlatformCollectionService: ICollectionService
    {
        public event CollectionCreatedDelegate OnCollectionCreated;

        public event CollectionUpdatedDelegate OnCollectionUpdated;

        /// <summary>
        /// Maps collection id to the CollectionData instance the rest of the service hands out;
        /// fetches edit these instances in place, so callers holding one see later server changes.
        /// </summary>
        private readonly ConcurrentDictionary<string, CollectionData> cache = new();
        private ILogger logger;

        /// <summary>
        /// Optional; when null, unknown GUIDs are only logged and no repair or server write-back
        /// happens.
        /// </summary>
        private ICompendiumMismatchLoader compendiumMismatchLoader;

        /// <summary>
        /// Optional; when null, no mismatch analytics are sent even after a successful repair.
        /// </summary>
        private IClientAnalyticsQuery clientAnalyticsQuery;
        /// <summary>
        /// Optional; when null the remapping path is never taken and every fetch uses
        /// UpdateCollectionCache.
        /// </summary>
        private readonly FeatureFlagService featureFlagService;

        /// <summary>
        /// Event name and property keys for each analytics row built by
        /// CreateGuidMismatchAnalyticsData; the last constant is the feature flag that switches
        /// fetches to the repair path.
        /// </summary>
        private const string COLLECTION_GUID_MISMATCH_EVENT = "collection-guid-mismatch";
        private const string PROPERTY_COLLECTION_ID = "collection_id";
        private const string PROPERTY_BAD_GUID = "bad_guid";
        private const string PROPERTY_SUCCESSFULLY_REMAPPED = "successfully_remapped";
        private const string PROPERTY_GOOD_GUID = "good_guid";
        private const string COLLECTION_GUID_REMAPPING_FLAG = "CollectionGuidRemapping";

        /// <summary>
        /// Only logger is always used (by GetCollectionsAsync); each optional dependency left null
        /// turns its feature off as described on its field.
        /// </summary>
        public PlatformCollectionService(ILogger logger, ICompendiumMismatchLoader compendiumMismatchLoader = null, IClientAnalyticsQuery clientAnalyticsQuery = null,
            FeatureFlagService featureFlagService = null)
        {
            this.logger = logger;
            this.compendiumMismatchLoader = compendiumMismatchLoader;
            this.clientAnalyticsQuery = clientAnalyticsQuery;
            this.featureFlagService = featureFlagService;
        }

        /// <summary>
        /// Creates a collection on the server and returns a collection object.
        /// </summary>
        /// <returns></returns>
        public async Task<CollectionData> CreateCollectionAsync(CollectionData data, IInventoryService service,
            Action<ErrorResponse> onError = null)
        {
            // Only swaps the argument order and forwards to the overload below.
            return await CreateCollectionAsync(service, data, onError);
        }

        /// <summary>
        /// Creates a collection on the server and returns a collection object.
        /// If a collection with the same id is already cached, the cached one is returned.
        /// </summary>
        public async Task<CollectionData> CreateCollectionAsync(IInventoryService service,CollectionData startingData,
            Action<ErrorResponse> onError = null)
        {
            // A non-empty id already in the cache skips the server entirely, so a second create
            // with the same id returns the first object unchanged and raises no event.
            if (!string.IsNullOrEmpty(startingData.id) && cache.ContainsKey(startingData.id))
            {
                return cache[startingData.id];
            }

            var data = await service.CreateCollectionAsync(startingData, onError);
            // An empty id from the server is treated as failure: the caller gets a blank
            // CollectionData, no event fires and nothing is cached.
            if (string.IsNullOrEmpty(data.id))
            {
                return new CollectionData();
            }

            // The event fires before the cache insert, so handlers that query this service will
            // not yet find the new collection; TryAdd leaves any entry already stored under the id
            // in place.
            OnCollectionCreated?.Invoke(data);
            cache.TryAdd(data.id, data);
            return data;
        }

        /// <summary>
        /// Updates a collection with the given collectionID.
        /// 
        /// Errors are reported through onError; the caller has to handle error messaging.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> UpdateCollectionAsync(IInventoryService service, CollectionData data, Action<ErrorResponse> onError)
        {
            // Checks run in a fixed order: empty id, then not cached, then cached entry whose id
            // no longer matches its key; each reports through onError and returns false without
            // contacting the server.
            if (string.IsNullOrEmpty(data.id))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_ARGUMENT_FAILURE, "cannot update a collection with an empty id,"));
                return false;
            }

            if (!cache.ContainsKey(data.id))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_REQUEST_FAILED, $"cannot update collection '{data.id}' because it doesn't exist in the cache. It must be created first."));
                return false;
            }

            if (cache[data.id].id != data.id)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_REQUEST_FAILED, $"collection '{data.id}' cache is invalid. Was previously '{cache[data.id].id}'"));
                return false;
            }

            // build a list of errors where we failed to build all items from the collection. we won't try to update the collection if invalid, so it won't persist locally or on the server
            var compendium = await service.GetCompendiumAsync(onError);
            if (compendium == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COMPENDIUM_NOT_LOADED,
                    "Compendium not loaded. Collection cannot be updated without a compendium"));
                return false;
            }
            var errors = new ErrorResponse();
            // Maps item keys to GUIDs, the reverse of the load path; every unknown key is
            // collected so the caller sees all bad items at once rather than only the first.
            foreach (var countedItem in data.items)
            {
                if (!compendium.TryGetGuid(countedItem.Key, out string guid))
                {
                    // The returned value is ignored; the shared errors object is passed in so each
                    // failure accumulates there for the count check below.
                    ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_BUILD_REQUEST_ITEM_FAILURE,
                        $"item '{countedItem.Key}' was not found in the compendium.", errors);
                }
            }

            if (errors.errors.Count > 0)
            {
                onError?.Invoke(errors);
                return false;
            }

            // Only after the server accepts the update does the cache change; a false result
            // leaves the old cached instance in place.
            var returnVal = await service.UpdateCollectionAsync(data, onError);
            if (returnVal)
            {
                // Handlers get the previous cached object and the new data before the entry is
                // replaced, so they can compare the two.
                OnCollectionUpdated?.Invoke(cache[data.id], data);
                cache[data.id] = data;
            }

            return returnVal;
        }

        /// <summary>
        /// Deletes a collection from the server.
        /// 
        /// Errors are reported through onError; the caller has to handle error messaging.
        /// </summary>
        public async Task<bool> DeleteCollectionAsync(IInventoryService service, string collectionID, Action<ErrorResponse> onError)
        {
            if (string.IsNullOrEmpty(collectionID))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_COLLECTION_ID_MISSING,
                    "no collectionID provided!"));
                return false;
            }

            // A collection the service never created or fetched cannot be deleted through it, even
            // if it exists on the server.
            if (!cache.ContainsKey(collectionID))
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_REQUEST_FAILED, $"cannot delete collection '{collectionID}' because it doesn't exist in the cache. It must be created first."));
                return false;
            }
        
            if (cache[collectionID].id != collectionID)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_REQUEST_FAILED, $"collection '{collectionID}' cache is invalid. Was previously '{cache[collectionID].id}'"));
                return false;
            }

            var returnVal = await service.DeleteCollectionAsync(collectionID, onError);
            if (returnVal)
            {
                // The entry is removed only after server success; objects already handed out keep
                // their data.
                cache.TryRemove(collectionID, out _);
            }
            return returnVal;
        }

        /// <summary>
        /// Returns a dictionary of collections the user has.
        /// If forceUpdate is true, all collections are fetched instead of only the updated ones.
        /// </summary>
        public async Task<ConcurrentDictionary<string, CollectionData>> GetCollectionsAsync(IInventoryService service, Action<ErrorResponse> onError = null, bool forceUpdate = false)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            CollectionDetailsResponse collectionResponse;
            // forceUpdate also forces a compendium refresh further down, since it is passed to
            // GetCompendiumAsync.
            if (forceUpdate)
            {
                // Get ALL collections the user has, instead of just the ones that have updated, for cases where we want to do a full refresh.
                collectionResponse = await service.GetAllCollectionsAsync(onError);
                stopwatch.Stop();
                logger.Log($"completed ({collectionResponse.collections.Count}) collectionDetailsResponse in {stopwatch.ElapsedMilliseconds}ms",
                    LogFlag.ServerService);
            }
            else
            {
                // Get only the collection versions that have changed.
                var collectionVersions = new Dictionary<string, long>();
                // Sends each cached id with its version so the server can answer with only the
                // collections whose versions differ; with an empty cache, the map sent is empty.
                foreach (var collection in cache)
                {
                    collectionVersions[collection.Key] = collection.Value.version;
                }
                collectionResponse = await service.GetUpdatedCollectionsAsync(collectionVersions, onError);
                stopwatch.Stop();
                logger.Log($"completed ({collectionResponse.collections.Count}) {nameof(service.GetUpdatedCollectionsAsync)} in {stopwatch.ElapsedMilliseconds}ms",
                    LogFlag.ServerService);
            }
            // restart the timer for the compendium step
            stopwatch.Start();

            var compendium = await service.GetCompendiumAsync(onError, forceUpdate);
            // Unlike UpdateCollectionAsync, this also rejects a compendium that exists but reports
            // isLoaded false; the caller gets an empty dictionary, not the cache.
            if (compendium == null || !compendium.isLoaded)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COMPENDIUM_NOT_LOADED,
                    "Compendium not loaded. Collections cannot be built without a compendium"));
                return new ConcurrentDictionary<string, CollectionData>();
            }

            stopwatch.Stop();
            logger.Log($"completed {nameof(service.GetCompendiumAsync)} in {stopwatch.ElapsedMilliseconds}ms",
                LogFlag.ServerService);
            // restart the timer for the full function step
            stopwatch.Start();

            // Update all the local cached collection's vs the server's data... this might include new collections or just newer versions of collections we know about
            var inventoryRequestErrors = new ErrorResponse();
            // Each returned collection is merged into the cache; nothing here removes cached
            // collections that the response does not mention.
            foreach (var collectionData in collectionResponse.collections)
            {
                if (collectionData == null)
                {
                    // Null entries are the only errors gathered in inventoryRequestErrors; they
                    // are reported once after the loop, while per-collection failures go straight
                    // to onError.
                    ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_GET_ID_NULL, "null response for collection", inventoryRequestErrors);
                    continue;
                }

                if (featureFlagService != null && featureFlagService.IsFeatureEnabled(COLLECTION_GUID_REMAPPING_FLAG))
                {
                    await RepairCollectionAndUpdateCacheAsync(collectionData, compendium, service, onError);
                }
                else
                {
                    UpdateCollectionCache(collectionData, compendium, onError);
                }
            }
            stopwatch.Stop();
            logger.Log($"completed {nameof(UpdateCollectionCache)} in {stopwatch.ElapsedMilliseconds}ms",
                LogFlag.ServerService);
            if (inventoryRequestErrors.errors.Count > 0)
            {
                onError?.Invoke(inventoryRequestErrors);
            }
            // Returns the live cache dictionary itself, so callers see, and can change, every
            // later update made through this service.
            return cache;
        }

        /// <summary>
        /// Returns a requested collection.
        /// If it was previously loaded, it will be returned from the cache unless forceUpdate is true.
        /// </summary>
        public async Task<CollectionData> GetCollectionAsync(IInventoryService service, string collectionID,
            Action<ErrorResponse> onError = null, bool forceUpdate = false)
        {
            // A cache hit returns before any compendium or server call; collectionID must be
            // non-null because ConcurrentDictionary.ContainsKey throws on a null key.
            if (cache.ContainsKey(collectionID) && !forceUpdate)
            {
                return cache[collectionID];
            }

            var compendium = await service.GetCompendiumAsync(onError, forceUpdate);
            if (compendium == null || !compendium.isLoaded)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COMPENDIUM_NOT_LOADED,
                    "Compendium not loaded. Collection cannot be built without a compendium"));
                return new CollectionData();
            }

            var inventoryResponse = await service.GetCollectionAsync(collectionID, onError);
            if (inventoryResponse == null)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_GET_ID_NULL, "null response for collection"));
                return new CollectionData();
            }

            CollectionData collection;
            if (featureFlagService != null && featureFlagService.IsFeatureEnabled(COLLECTION_GUID_REMAPPING_FLAG))
            {
                collection = await RepairCollectionAndUpdateCacheAsync(inventoryResponse, compendium, service, onError);
            }
            else
            {
                collection = UpdateCollectionCache(inventoryResponse, compendium, onError);
            }
            return collection;
        }

        /// <summary>
        /// Fills a cached or new CollectionData from a server response: metadata, name and version
        /// are copied and items are rebuilt from scratch by mapping each GUID to its compendium
        /// key.
        /// </summary>
        private CollectionData UpdateCollectionCache(GetCollectionResponse response, ICompendiumLoader compendium, Action<ErrorResponse> onError)
        {
            // We might not have this collection in our cache yet, or we need to update version
            if (!cache.ContainsKey(response.collectionId))
            {
                // A new placeholder with an empty item map is stored first so the steps below can
                // always read the entry from the cache.
                cache.TryAdd(response.collectionId, new CollectionData { id = response.collectionId, items = new () });
            }
            var data = cache[response.collectionId];

            // Not sure how this would happen... but it should never be allowed to happen.
            if (data.id != response.collectionId)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_REQUEST_FAILED, $"collection {response.collectionId} cache is invalid. Was previously '{data.id}'"));
                return new CollectionData();
            }

            data.metadata = response.metadata;
            data.serverAuthoritativeMetadata = response.serverAuthoritativeMetadata;

            data.name = response.name;
            data.version = response.version;
            // Items are cleared, not merged, so items removed on the server disappear locally;
            // GUIDs without a compendium key are dropped with a warning and are not written back.
            data.items.Clear();
            foreach (var countedItem in response.items)
            {
                if (!compendium.TryGetKey(countedItem.ToGuidString(), out string itemID))
                {
                    RainierServiceLogger.Log($"item '{countedItem.ToGuidString()}' has no compendium entry. The item doesn't exist so we are skipping adding it to the collection.", RainierServiceLogger.LogLevel.Warning);
                    continue;
                }
                // TryAdd keeps the first count when two GUIDs map to the same key: GUIDs with
                // counts 2 then 5 that share one key leave that key at 2.
                data.items.TryAdd(itemID, countedItem.count);
            }

            RainierServiceLogger.Flush();
            // Stores the same edited instance again, so the entry is present even if it was
            // removed while this method ran.
            cache.AddOrUpdate(response.collectionId,
                data,
                (s, collectionData) => data);

            return data;
        }

        /// <summary>
        /// Same flow as UpdateCollectionCache, but unknown GUIDs go to
        /// BuildAndRepairCollectionDataIfNecessary, which may repair them and write the collection
        /// back to the server before the cache is stored.
        /// </summary>
        private async Task<CollectionData> RepairCollectionAndUpdateCacheAsync(GetCollectionResponse response,
            ICompendiumLoader compendium,
            IInventoryService service,
            Action<ErrorResponse> onError)
        {
            // We might not have this collection in our cache yet, or we need to update version
            if (!cache.TryGetValue(response.collectionId, out var data))
            {
                data = new CollectionData { id = response.collectionId, items = new () };
                cache.TryAdd(response.collectionId, data);
            }
            
            // Not sure how this would happen... but it should never be allowed to happen.
            if (data.id != response.collectionId)
            {
                onError?.Invoke(ErrorResponseUtils.GetErrorResponse(ErrorResponse.ERROR_CODE_COLLECTION_REQUEST_FAILED, $"collection {response.collectionId} cache is invalid. Was previously '{data.id}'"));
                return new CollectionData();
            }
            
            data.metadata = response.metadata;
            data.serverAuthoritativeMetadata = response.serverAuthoritativeMetadata;

            data.name = response.name;
            data.version = response.version;
            data.items.Clear();

            await BuildAndRepairCollectionDataIfNecessary(data, response.items, compendium, service);

            cache.AddOrUpdate(response.collectionId,
                data,
                (s, collectionData) => data);
            
            return data;
        }

        /// <summary>
        /// Fills data.items from the GUIDs the compendium knows and gathers the rest, with their
        /// counts, into badGuidMap; the repair, server write-back and analytics steps run only when
        /// at least one GUID was unknown and a mismatch loader is present.
        /// </summary>
        private async Task BuildAndRepairCollectionDataIfNecessary(CollectionData data, List<CountedItem> items,
            ICompendiumLoader compendiumLoader, IInventoryService service)
        {
            var badGuidMap = new Dictionary<string, int>();

            foreach (var countedItem in items)
            {
                string guid = countedItem.ToGuidString();

                if (compendiumLoader.TryGetKey(guid, out var itemID))
                {
                    data.items.TryAdd(itemID, countedItem.count);
                }
                else
                {
                    // Dictionary.Add throws ArgumentException if the same unknown GUID appears
                    // twice in one response.
                    badGuidMap.Add(guid, countedItem.count);
                }
            }

            if (badGuidMap.Count > 0)
            {
                RainierServiceLogger.Log($@"GUIDs not found in compendium for {data.name}: {string.Join(",", badGuidMap.Keys)}", RainierServiceLogger.LogLevel.Warning);
                if (compendiumMismatchLoader != null) // This could be a valid situation (i.e. display screen using collection service)
                {
                    // Loads the mismatch table before TryRepairingCollectionData needs it; the
                    // name implies repeat calls skip reloading.
                    await compendiumMismatchLoader.LoadMismatchDictionaryIfNecessary();

                    data.TryRepairingCollectionData(badGuidMap, compendiumLoader, compendiumMismatchLoader,
                        out var failures,
                        out var successes);

                    // failures.Count below badGuidMap.Count means at least one GUID was remapped:
                    // with 3 bad GUIDs and 1 failure the partial message is logged, with 0
                    // failures the full-success one, with 3 failures the failure one.
                    if (failures.Count < badGuidMap.Count)
                    {
                        if (failures.Count == 0)
                        {
                            RainierServiceLogger.Log($@"Successfully repaired all GUIDs for {data.name}. Update collection on server.", RainierServiceLogger.LogLevel.Warning);
                        }
                        else
                        {
                            RainierServiceLogger.Log($@"Successfully repaired some GUIDs for {data.name} except: {string.Join(",", failures)}. Remove invalid GUIDs and update collection on server.",
                                RainierServiceLogger.LogLevel.Warning);
                        }
                    }
                    else
                    {
                        RainierServiceLogger.Log($@"Failed to repair all GUIDs for {data.name}: {string.Join(",", failures)}. Remove invalid GUIDs and update collection on server.",
                            RainierServiceLogger.LogLevel.Warning);
                    }

                    // Runs whether or not any repair succeeded, sending data as rebuilt here; the
                    // log messages above state that invalid GUIDs are removed from the server
                    // copy.
                    bool collectionUpdateSuccessful = await service.UpdateCollectionAsync(data);

                    // don't send analytics if we fail to update cause we will likely do it again and have a discrepancy
                    if (collectionUpdateSuccessful && clientAnalyticsQuery != null)
                    {
                        var analyticsData = CreateGuidMismatchAnalyticsData(failures, successes, data.id);
                        // Sent on a background task that is not awaited, so this method returns
                        // without waiting for analytics to finish.
                        Task.Run(async () => await clientAnalyticsQuery.SendAnalyticsListAsync(COLLECTION_GUID_MISMATCH_EVENT, analyticsData));
                    }

                    RainierServiceLogger.Flush();
                }
                else
                {
                    RainierServiceLogger.Flush();
                }
            }
        }

        /// <summary>
        /// Builds one analytics row per GUID: failed ones with successfully_remapped false and a
        /// null good_guid, then remapped ones with their replacement; failures [A] and successes
        /// {B: C} give two rows, A unmapped and B mapped to C.
        /// </summary>
        private List<Dictionary<string, object>> CreateGuidMismatchAnalyticsData(List<string> failures,
            Dictionary<string, string> successes, string collectionId)
        {
            var analyticsData = new List<Dictionary<string, object>>();

            foreach (var failedGuid in failures)
            {
                var entry = new Dictionary<string, object>
                {
                    { PROPERTY_COLLECTION_ID, collectionId },
                    { PROPERTY_BAD_GUID, failedGuid },
                    { PROPERTY_SUCCESSFULLY_REMAPPED, false },
                    { PROPERTY_GOOD_GUID, null }
                };
                analyticsData.Add(entry);
            }

            foreach (var entry in successes)
            {
                var data = new Dictionary<string, object>
                {
                    { PROPERTY_COLLECTION_ID, collectionId },
                    { PROPERTY_BAD_GUID, entry.Key },
                    { PROPERTY_SUCCESSFULLY_REMAPPED, true },
                    { PROPERTY_GOOD_GUID, entry.Value }
                };
                analyticsData.Add(data);
            }

            return analyticsData;
        }
    }
}
