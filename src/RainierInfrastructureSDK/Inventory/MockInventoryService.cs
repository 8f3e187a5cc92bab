/*
 * Answers IInventoryService calls locally, without reading any store. The read methods return
 * newly constructed response objects, CreateCollectionAsync returns the default CollectionData,
 * and GetCompendiumAsync wraps the compendiumLoader property in an already completed task. In the
 * methods that return a value, none of the arguments change the result and no onError callback is
 * invoked.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Inventory;
using Newtonsoft.Json;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
namespace RainierClientSDK.Inventory;

public class MockInventoryService : IInventoryService
{
    public Task<ListCollectionsResponse> ListCollectionsAsync(System.Action<ErrorResponse> onError)
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// A new object is built on each call whatever collectionID is, so repeated calls never share a
    /// response instance.
    /// </summary>
    public async Task<GetCollectionResponse> GetCollectionAsync(string collectionID, System.Action<ErrorResponse> onError)
    {
        return new();
    }

    public async Task<CollectionDetailsResponse> GetCollectionsAsync(List<string> collectionIDs, System.Action<ErrorResponse> onError)
    {
        return new();
    }

    public async Task<CollectionDetailsResponse> GetAllCollectionsAsync(System.Action<ErrorResponse> onError)
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// The id-to-version map is not read, so the same kind of empty response comes back whatever
    /// versions are passed.
    /// </summary>
    public async Task<CollectionDetailsResponse> GetUpdatedCollectionsAsync(Dictionary<string, long> collectionIdsAndVersions, System.Action<ErrorResponse> onError)
    {
        return new();
    }

    public async Task<CollectionData> CreateCollectionAsync(CollectionData data, System.Action<ErrorResponse> onError)
    {
        return default;
    }

    public async Task<GetInventoryResponse> GetInventoryAsync(System.Action<ErrorResponse> onError)
    {
        return new();
    }

    /// <summary>
    /// forceUpdate has no effect, and the returned task is already completed, so awaiting it does
    /// not yield.
    /// </summary>
    public Task<ICompendiumLoader> GetCompendiumAsync(System.Action<ErrorResponse> onError, bool forceUpdate = false)
    {
        return Task.FromResult(compendiumLoader);
    }

    /// <summary>
    /// Get-only auto-property with no initializer and no constructor that assigns it, so it keeps
    /// its default value.
    /// </summary>
    public ICompendiumLoader compendiumLoader { get; }
    public ICompendiumLoader GetCompendium()
    {
        throw new System.NotImplementedException();
    }

    public Task<bool> UpdateCollectionAsync(CollectionData data, System.Action<ErrorResponse> onError)
    {
        throw new System.NotImplementedException();
    }

    public Task<bool> DeleteCollectionAsync(string collectionID, System.Action<ErrorResponse> onError)
    {
        throw new System.NotImplementedException();
    }
}
