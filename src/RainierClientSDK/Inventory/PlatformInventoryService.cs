/*
 * Wraps an IClient's callback-based inventory and collection calls as awaitable methods, and maps
 * compendium item keys to service GUIDs when collections are written. Each call passes the client
 * a success callback that stores the reply in a local and an error callback that converts the
 * error with InventoryServiceUtils.ToShared and hands it to onError. Once the client call is
 * awaited, the stored value is returned. If the success callback never ran, that value is still
 * null, false or default. Create and update first load the compendium through GetCompendiumAsync,
 * then turn each key and count into a CountedItem for the request.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Collections.Generic;
using ClientNetworking;
using System.Threading.Tasks;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Utils;
using System.Collections.Concurrent;
using RainierClientSDK.source.Utils;
using ClientNetworking.Models.Inventory;

namespace RainierClientSDK.Inventory
{
  public class PlatformInventoryService : IInventoryService
  {
    /// <summary>
    /// Every request goes through this client; no caller can replace it after construction.
    /// </summary>
    private readonly IClient client;

    /// <summary>
    /// Create and update reassign this property with the result of GetCompendiumAsync, so later
    /// calls get the loader in whatever state that load left it.
    /// </summary>
    public ICompendiumLoader compendiumLoader { get; private set; }

    const int ERROR_INVALID_SET_MANIFEST = 41001;
    const int ERROR_FAILED_TO_GET_CONFIG = 41002;

    public PlatformInventoryService(IClient client, ICompendiumLoader compendiumLoader)
    {
      this.client = client;
      this.compendiumLoader = compendiumLoader;
    }

    public async Task<ListCollectionsResponse> ListCollectionsAsync(Action<ErrorResponse> onError)
    {
      ListCollectionsResponse listResponse = null;
      // The reply is kept only if the success callback runs; when the error callback runs instead,
      // the caller gets null and learns the cause through onError.
      await this.client.ListCollectionsAsync((sdk, message) => { listResponse = message; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });
      return listResponse;
    }

    public async Task<GetCollectionResponse> GetCollectionAsync(string collectionID, Action<ErrorResponse> onError)
    {
      GetCollectionResponse collectionResponse = null;
      await this.client.GetCollectionAsync(collectionID, (sdk, message) => { collectionResponse = message; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });
      return collectionResponse;
    }

    public async Task<CollectionDetailsResponse> GetCollectionsAsync(List<string> collectionIDs, Action<ErrorResponse> onError)
    {
      CollectionDetailsResponse collectionDetailsResponse = null;
      await this.client.GetCollectionsAsync(collectionIDs, (sdk, message) => { collectionDetailsResponse = message; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });
      return collectionDetailsResponse;
    }

    public async Task<CollectionDetailsResponse> GetAllCollectionsAsync(Action<ErrorResponse> onError)
    {
      CollectionDetailsResponse collectionDetailsResponse = null;
      await this.client.GetCollectionDetailsAsync((sdk, message) => { collectionDetailsResponse = message; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });
      return collectionDetailsResponse;
    }

    public async Task<CollectionDetailsResponse> GetUpdatedCollectionsAsync(Dictionary<string, long> collectionIdsAndVersions, Action<ErrorResponse> onError)
    {
      CollectionDetailsResponse collectionDetailsResponse = null;
      await this.client.GetUpdatedCollectionDetailsAsync(collectionIdsAndVersions, (sdk, message) => { collectionDetailsResponse = message; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });
      return collectionDetailsResponse;
    }

    public async Task<CollectionData> CreateCollectionAsync(CollectionData data, Action<ErrorResponse> onError)
    {
      // A null item list is rejected before the compendium is loaded or the service is called, and
      // the caller gets default.
      if (data.items == null)
      {
        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42017, "Collections cannot be created with null item lists.", null));
        return default;
      }

      // The id is cleared so that the returned data has an id only when the service's success
      // callback assigns one.
      data.id = null;

      this.compendiumLoader = await GetCompendiumAsync(onError, false);

      if (compendiumLoader == null)
      {
        return default;
      }

      var countedItems = new List<CountedItem>();

      // Per-item failures are gathered here rather than aborting, so one unresolved key skips only
      // that item and the rest are still sent.
      var return_error = new ErrorResponse();

      // Holds only the keys that produced a CountedItem. For example, items {a:2, b:1} where b has
      // no guid sends a single item with count 2, and data.items becomes {a:2}.
      var itemsWithNoGuid = new ConcurrentDictionary<string, int>();

      foreach (var kvp in data.items)
      {
        var itemKey = kvp.Key;

        if (!compendiumLoader.TryGetGuid(itemKey, out string guid))
        {
          _ = ErrorResponseUtils.GetErrorResponse(42004, $"failed to get service guid for item '{itemKey}'. Will not add to collection id:'{data.id}' name:'{data.name}'", return_error);

          continue;
        }

        var serviceItem = new CountedItem();

        if (!InventoryServiceUtils.SetItemFromGuid(serviceItem, guid))
        {
          _ = ErrorResponseUtils.GetErrorResponse(
            42038, $"failed to set item from guid '{guid}' retrieved from key '{itemKey}'",
            return_error);

          continue;
        }

        serviceItem.count = kvp.Value;

        countedItems.Add(serviceItem);

        itemsWithNoGuid.TryAdd(itemKey, kvp.Value);
      }

      // Replacing data.items makes the returned data match what was actually sent, not what was
      // asked for.
      data.items = itemsWithNoGuid;

      // Gathered item errors are reported in one call before the request goes out, and the request
      // is still sent afterwards.
      if (return_error.errors.Count > 0) onError?.Invoke(return_error);

      var request = new CreateCollectionRequest(data.name, countedItems, data.metadata);

      // If the create fails, data is still returned but its id stays null.
      await client.CreateCollectionAsync(request, (sdk, message) => { data.id = message.collectionId; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });

      return data;
    }

    public async Task<bool> UpdateCollectionAsync(CollectionData data, Action<ErrorResponse> onError)
    {
      // Unlike create, update is all or nothing: the first key without a guid, or a guid that
      // cannot be set, returns false and sends no request.
      this.compendiumLoader = await GetCompendiumAsync(onError, false);

      if (compendiumLoader == null)
      {
        return false;
      }

      var countedItems = new List<CountedItem>();

      foreach (var kvp in data.items)
      {
        var itemKey = kvp.Key;

        if (!compendiumLoader.TryGetGuid(itemKey, out string guid))
        {
          onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42004, $"No guid for key '{itemKey}' in compendium!", null));

          return false;
        }

        var serviceItem = new CountedItem();

        if (!InventoryServiceUtils.SetItemFromGuid(serviceItem, guid))
        {
          onError?.Invoke(ErrorResponseUtils.GetErrorResponse(
            42038, $"failed to set item from guid '{guid}' retrieved from key '{itemKey}'", null));

          return false;
        }

        serviceItem.count = kvp.Value;

        countedItems.Add(serviceItem);
      }


      var request = new UpdateCollectionRequest(data.id, data.name, countedItems, data.metadata);
      // Stays false unless the success callback runs, so a failed or skipped update reads as
      // false.
      var success = false;
      await client.UpdateCollectionAsync(request, (sdk, message) =>
      {
        success = true;
      }, (sdk, response, error) =>
      {
        success = false;
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });

      return success;
    }

    public async Task<bool> DeleteCollectionAsync(string collectionID, Action<ErrorResponse> onError = null)
    {
      var success = false;
      // Returns true only when the service reports success; onError is optional here and may be
      // null.
      await client.DeleteCollectionAsync(collectionID, (sdk, message) =>
      {
        success = true;
      }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });

      return success;
    }

    public async Task<GetInventoryResponse> GetInventoryAsync(System.Action<ErrorResponse> onError = null)
    {
      GetInventoryResponse inventoryResponse = null;
      await client.GetInventoryAsync((sdk, message) => { inventoryResponse = message; }, (sdk, response, error) =>
      {
        onError?.Invoke(InventoryServiceUtils.ToShared(error));
      });
      return inventoryResponse;
    }

    public async Task<ICompendiumLoader> GetCompendiumAsync(Action<ErrorResponse> onError, bool forceUpdate)
    {
      // A loaded compendium is reused without a network call unless forceUpdate is set.
      if (compendiumLoader.isLoaded && !forceUpdate)
      {
        return compendiumLoader;
      }

      // forceUpdate and onError are passed through to the loader, and this same loader instance is
      // returned once loading has been awaited.
      await compendiumLoader.LoadCompendiums(forceUpdate, onError);

      return compendiumLoader;
    }
  }
}
