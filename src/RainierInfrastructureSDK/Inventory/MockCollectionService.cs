/*
 * Keeps collections in a concurrent in-memory dictionary keyed by collection id, so create,
 * update, get, list and delete all act on that one map. The IInventoryService arguments and
 * onError callbacks are accepted but not used, and no method reports an error through them. Create
 * and update are upserts: a later call with the same id replaces the stored value, and each
 * returns its input. GetCollectionsAsync returns the live dictionary itself, so callers see later
 * writes and can change the store directly.
 */
using System.Collections.Concurrent;
using System.Threading.Tasks;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.Inventory;

public class MockCollectionService : ICollectionService
{
    /// <summary>
    /// Entries are keyed by CollectionData.id, so a null id makes the dictionary throw
    /// ArgumentNullException.
    /// </summary>
    private ConcurrentDictionary<string, CollectionData> collectionDatas = new();
    public async Task<CollectionData> CreateCollectionAsync(CollectionData data, IInventoryService service, System.Action<ErrorResponse> onError = null)
    {
        if (!collectionDatas.ContainsKey(data.id))
        {
            collectionDatas.TryAdd(data.id, default);
        }
        // The indexer assignment overwrites any existing entry, so two calls with the same id
        // leave only the second data stored.
        collectionDatas[data.id] = data;
        return data;
    }

    /// <summary>
    /// Same upsert as the overload above, with the parameters in the other order.
    /// </summary>
    public async Task<CollectionData> CreateCollectionAsync(IInventoryService service, CollectionData startingData, System.Action<ErrorResponse> onError = null)
    {
        if (!collectionDatas.ContainsKey(startingData.id))
        {
            collectionDatas.TryAdd(startingData.id, default);
        }
        collectionDatas[startingData.id] = startingData;
        return startingData;
    }

    public async Task<ConcurrentDictionary<string, CollectionData>> GetCollectionsAsync(IInventoryService service, System.Action<ErrorResponse> onError = null, bool forceUpdate = false)
    {
        return collectionDatas;
    }

    /// <summary>
    /// An unknown id leaves result at its default value, and that value is returned.
    /// </summary>
    public async Task<CollectionData> GetCollectionAsync(IInventoryService service, string collectionID, System.Action<ErrorResponse> onError = null, bool forceUpdate = false)
    {
        collectionDatas.TryGetValue(collectionID, out CollectionData result);
        return result;
    }

    public async Task<bool> UpdateCollectionAsync(IInventoryService inventoryService, CollectionData data, System.Action<ErrorResponse> onError)
    {
        if (!collectionDatas.ContainsKey(data.id))
        {
            collectionDatas.TryAdd(data.id, default);
        }
        collectionDatas[data.id] = data;
        return true;
    }

    /// <summary>
    /// Returns false when the id is absent and true once the entry has been removed.
    /// </summary>
    public async Task<bool> DeleteCollectionAsync(IInventoryService service, string collectionID, System.Action<ErrorResponse> onError)
    {
        if (collectionDatas.ContainsKey(collectionID))
        {
            collectionDatas.TryRemove(collectionID, out var _);
            return true;
        }
        return false;
    }
    public event CollectionCreatedDelegate OnCollectionCreated;
    public event CollectionUpdatedDelegate OnCollectionUpdated;
}
