using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    public class ItemGrantResponse : RainierResponse
    {
    }

    public class DustResponse : RainierResponse
    {
        public List<DustResult> results;
    }

    public class DustResult
    {
        public string clientId;
        public int howManyTurnedToDust;
        public CurrencyType currencyType;
        public long currencyRewarded;
        public int maximumOwnedItems;
        public int currentOwned;
    }

    public class InventoryRepairResponse : RainierResponse
    {
        // item guid -> count, under the guid the item now has
        public Dictionary<string, int> remappedItems;
        // item guid -> count of the items that could not be remapped
        public Dictionary<string, int> failedItems;
    }
}
