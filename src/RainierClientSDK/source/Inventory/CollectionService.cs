/*
 * Fetches inventory collections through an IInventoryService and keeps them in a per-instance
 * cache keyed by collection id. Fetched collections pass through SaveCollectionData, which
 * resolves each item against the compendium and overwrites the cached entry in place. Returned
 * objects are therefore the cached ones, and later refreshes change them. Creating a collection
 * only reads the cache and never writes to it. Failures are reported through the optional onError
 * callback and yield null or an empty CollectionData; exceptions from directly awaited service
 * calls still propagate.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using Platform.Sdk.Models.Inventory;
using SharedLogicUtils.Utils;
using System;

namespace RainierClientSDK.Inventory {
    public class CollectionService
    {
        // items will be added to the cache on the first api call.
        private readonly Dictionary<string, CollectionData> cache = new Dictionary<string, CollectionData>();

        public async Task<CollectionData> CreateCollectionAsync(IInventoryService service, Action<ErrorResponse> onError = null)
        {
            return await CreateCollectionAsync(service, new CollectionData(), onError);
        }

        public async Task<CollectionData> CreateCollectionAsync(IInventoryService service, CollectionData startingData, Action<ErrorResponse> onError = null)
        {
            // If the caller passes an id that is already cached, the cached collection is returned
            // and the service is not called. A null id always goes to the service.
            if (startingData.id != null && cache.ContainsKey(startingData.id))
            {
                return cache[startingData.id];
            }

            CollectionData result = await service.CreateCollectionAsync(startingData, onError);

            // A result without an id counts as a failed create and becomes an empty
            // CollectionData. Neither outcome is added to the cache.
            if (string.IsNullOrEmpty(result.id))
            {
                return new CollectionData();
            }

            return result;
        }

        /// <summary>
        /// Lists all collections and fetches in parallel those not yet cached, or all of them when
        /// forceUpdate is true. It merges them into the cache and returns the cache dictionary
        /// itself, not a copy, so collections cached earlier are included.
        /// </summary>
        public async Task<Dictionary<string, CollectionData>> GetCollectionsAsync(IInventoryService service, Action<ErrorResponse> onError = null, bool forceUpdate = false)
        {
            ListCollectionsResponse listCollectionsResponse = await service.ListCollectionsAsync(onError);

            // A null listing or compendium ends the call with null before anything is fetched.
            if (listCollectionsResponse is null)
            {
                return null;
            }

            ICompendiumLoader compendium = await service.GetCompendiumAsync(onError, forceUpdate);

            if (compendium is null)
            {
                return null;
            }

            List<Task<GetCollectionResponse>> getCollectionTasks = new List<Task<GetCollectionResponse>>();

            foreach (CollectionInfo collectionInfo in listCollectionsResponse.collections)
            {
                // Example: with A cached and B not, only B is fetched. With forceUpdate true, both
                // are.
                if (!cache.ContainsKey(collectionInfo.collectionId) || forceUpdate)
                {
                    getCollectionTasks.Add(service.GetCollectionAsync(collectionInfo.collectionId, onError));
                }
            }

            try
            {
                // WhenAll waits for every task before throwing. The exception is swallowed so each
                // task's outcome can be checked one by one below.
                await Task.WhenAll(getCollectionTasks);
            }
            catch (Exception)
            {
                // each faulted task is reported below
            }

            // One ErrorResponse gathers the fetch failures of all collections, so onError is
            // called at most once for them, after the loop.
            ErrorResponse error = new ErrorResponse();

            foreach (Task<GetCollectionResponse> getCollectionTask in getCollectionTasks)
            {
                // A faulted fetch is recorded and skipped, and its collection keeps any value
                // cached earlier.
                if (getCollectionTask.IsFaulted)
                {
                    InventoryServiceUtils.GetErrorResponse(
                        42007,
                        $"exception: '{getCollectionTask.Exception}'",
                        error);

                    continue;
                }

                GetCollectionResponse response = getCollectionTask.Result;

                if (response is null)
                {
                    InventoryServiceUtils.GetErrorResponse(
                        42007,
                        "null response for collection",
                        error);

                    continue;
                }

                // SaveCollectionData reports unknown-item errors through onError on its own,
                // separately from the combined error.
                SaveCollectionData(response, compendium, onError);
            }

            if (error.errors != null)
            {
                onError?.Invoke(error);
            }

            return cache;
        }

        /// <summary>
        /// Returns the cached collection unless forceUpdate is true. Otherwise it fetches the
        /// compendium and the collection and stores the result. Failures return an empty
        /// CollectionData.
        /// </summary>
        public async Task<CollectionData> GetCollection(IInventoryService service, string collectionID, Action<ErrorResponse> onError = null, bool forceUpdate = false)
        {
            if (cache.ContainsKey(collectionID) && !forceUpdate)
            {
                return cache[collectionID];
            }

            ICompendiumLoader compendium = await service.GetCompendiumAsync(onError, forceUpdate);

            if (compendium is null)
            {
                return new CollectionData();
            }

            GetCollectionResponse response = await service.GetCollectionAsync(collectionID, onError);

            if (response is null)
            {
                // Unlike in GetCollectionsAsync, no error object is passed here, and onError is
                // not invoked for a null response.
                InventoryServiceUtils.GetErrorResponse(
                    42007,
                    "null response for collection",
                    null);

                return new CollectionData();
            }

            return SaveCollectionData(response, compendium, onError);
        }

        // WARNING cache only used when GetCollection is filled with values, not when CreateCollection is used
        private CollectionData SaveCollectionData(GetCollectionResponse response, ICompendiumLoader compendium, Action<ErrorResponse> onError)
        {
            // On the first sight of a collection id, creates an empty entry with a concurrent item
            // map. Later calls reuse and overwrite that same object, so anyone holding it sees the
            // update.
            if (!cache.ContainsKey(response.collectionId))
            {
                cache.Add(
                    response.collectionId,
                    new CollectionData
                    {
                        id = response.collectionId,
                        items = new ConcurrentDictionary<string, int>()
                    }
                );
            }

            CollectionData cacheData = cache[response.collectionId];

            // Checks that the cached entry's id still matches its key. On a mismatch the entry is
            // left as is and an empty CollectionData is returned.
            if (cacheData.id != response.collectionId)
            {
                InventoryServiceUtils.GetErrorResponse(
                    42008,
                    "collection " + response.collectionId + " cache is invalid. Was previously '" + cacheData.id + "'",
                    null);

                return new CollectionData();
            }

            cacheData.metadata = response.metadata;
            cacheData.name = response.name;
            // Items are cleared before refilling, so the cache reflects only this response and
            // items the server dropped disappear here too.
            cacheData.items.Clear();

            ErrorResponse error = new ErrorResponse();

            foreach (CountedItem responseItem in response.items)
            {
                // Each item becomes a key string that is looked up in the compendium. Only known
                // items are kept, stored under the key the compendium returns.
                string itemKey = InventoryServiceUtils.ToGuidString(responseItem);

                if (!compendium.TryGetKey(itemKey, out string foundKey))
                {
                    InventoryServiceUtils.GetErrorResponse(
                        42004,
                        "item '" + itemKey + "' was not found in the compendium. Not adding to inventory.",
                        error);

                    continue;
                }

                // If two response items resolve to the same key, TryAdd keeps the first count.
                cacheData.items.TryAdd(foundKey, responseItem.count);
            }

            cache[response.collectionId] = cacheData;

            // Unknown-item errors are reported only when at least one was recorded and a callback
            // exists.
            if (error.errors != null && onError != null)
            {
                onError(error);
            }

            return cacheData;
        }
    }
}
