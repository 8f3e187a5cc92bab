// Stand-in for the platform client library (ClientNetworking): inventory, collection and card dex models.
using System.Collections.Generic;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.CardDex;
using ClientNetworking.Models.Commerce;

namespace ClientNetworking.Models.Inventory
{
    public class GetInventoryResponse
    {
        public List<CountedItem> items = new List<CountedItem>();
        public List<CurrencyStackInfo> currencies = new List<CurrencyStackInfo>();
    }

    public class ListCollectionsResponse
    {
    }

    public class GetCollectionResponse
    {
        public string collectionId;
        public string name;
        public string metadata;
        public string serverAuthoritativeMetadata;
        public long version;
        public List<CountedItem> items = new List<CountedItem>();
    }

    public class CollectionDetailsResponse
    {
        public List<GetCollectionResponse> collections = new List<GetCollectionResponse>();
    }

    public class CollectionResponse
    {
        public string collectionId;
    }

    public class CreateCollectionRequest
    {
        public string name;
        public List<CountedItem> items;
        public string metadata;

        public CreateCollectionRequest(string name, List<CountedItem> items, string metadata)
        {
            this.name = name;
            this.items = items;
            this.metadata = metadata;
        }
    }

    public class UpdateCollectionRequest
    {
        public string collectionId;
        public string name;
        public List<CountedItem> items;
        public string metadata;

        public UpdateCollectionRequest(string collectionId, string name, List<CountedItem> items, string metadata)
        {
            this.collectionId = collectionId;
            this.name = name;
            this.items = items;
            this.metadata = metadata;
        }
    }

    public class CardDexResponse
    {
        public Dictionary<string, CardDexEntry> CardIdToDataDictionary;
    }

    public class CardDexViewedRequest
    {
        public List<string> CardIds;
    }

    public class CardDexViewedResponse
    {
    }

    public class GetProgressionsRequest
    {
    }

    public class GetProgressionsResponse
    {
    }
}
