/*
 * Inventory service calls behind collections and the compendium: list collections, fetch one,
 * several, all or only updated collections, create, update and delete collections, fetch the
 * inventory, and load a compendium, which is also exposed as a property and can be force-reloaded.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Inventory;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.Inventory {
    public interface IInventoryService {
        Task<ListCollectionsResponse> ListCollectionsAsync(Action<ErrorResponse> onError);
        Task<GetCollectionResponse> GetCollectionAsync(string collectionID, Action<ErrorResponse> onError);
        Task<CollectionDetailsResponse> GetCollectionsAsync(List<string> collectionIDs, Action<ErrorResponse> onError);
        Task<CollectionDetailsResponse> GetAllCollectionsAsync(Action<ErrorResponse> onError);
        /// <summary>
        /// Takes collection IDs paired with long version numbers, rather than the plain ID list
        /// used by the call above.
        /// </summary>
        Task<CollectionDetailsResponse> GetUpdatedCollectionsAsync(Dictionary<string, long> collectionIdsAndVersions, Action<ErrorResponse> onError);
        Task<CollectionData> CreateCollectionAsync(CollectionData data, Action<ErrorResponse> onError);
        Task<GetInventoryResponse> GetInventoryAsync(Action<ErrorResponse> onError);
        Task<ICompendiumLoader> GetCompendiumAsync(Action<ErrorResponse> onError, bool forceUpdate = false);
        ICompendiumLoader compendiumLoader { get; }
        /// <summary>
        /// Only update has an optional error callback here; every other call in this interface
        /// requires one.
        /// </summary>
        Task<bool> UpdateCollectionAsync(CollectionData data, Action<ErrorResponse> onError = null);
        Task<bool> DeleteCollectionAsync(string collectionID, Action<ErrorResponse> onError);
    }
}
