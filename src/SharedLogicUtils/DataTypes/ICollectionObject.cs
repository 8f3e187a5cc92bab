using System;

namespace SharedLogicUtils.DataTypes
{
    // A typed view of a CollectionData (decks, outfits) that CollectionHelper<T> caches and saves.
    public interface ICollectionObject
    {
        string collectionID { get; set; }

        string metadataTag { get; }

        CollectionData ToData();

        ICollectionObject FromData(CollectionData data, Action<ErrorResponse> onError);
    }
}
