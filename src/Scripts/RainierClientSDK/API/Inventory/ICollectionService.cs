/*
 * Collection management with events for creation and updates: the create, list, get, update and
 * delete calls each take the inventory service to work through, the list and get calls accept a
 * force-update flag, and failures go to error callbacks that are optional for create, list and get
 * but required for update and delete.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.Inventory {
    public interface ICollectionService {
        event CollectionCreatedDelegate OnCollectionCreated;
        event CollectionUpdatedDelegate OnCollectionUpdated;
        Task<CollectionData> CreateCollectionAsync(CollectionData data, IInventoryService service, Action<ErrorResponse> onError = null);

        /// <summary>
        /// Overload of the call above that takes the service first; the parameter types, not the
        /// names, select which one runs.
        /// </summary>
        Task<CollectionData> CreateCollectionAsync(IInventoryService service, CollectionData startingData, Action<ErrorResponse> onError = null);

        Task<ConcurrentDictionary<string, CollectionData>> GetCollectionsAsync(IInventoryService service, Action<ErrorResponse> onError = null, bool forceUpdate = false);

        Task<CollectionData> GetCollectionAsync(IInventoryService service, string collectionID, Action<ErrorResponse> onError = null, bool forceUpdate = false);

        Task<bool> UpdateCollectionAsync(IInventoryService inventoryService, CollectionData data, Action<ErrorResponse> onError);

        Task<bool> DeleteCollectionAsync(IInventoryService service, string collectionID, Action<ErrorResponse> onError);
    }
}
