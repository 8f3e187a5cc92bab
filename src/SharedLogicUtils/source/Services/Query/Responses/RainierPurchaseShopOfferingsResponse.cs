using System.Collections.Generic;
using SharedLogicUtils.source.DataTypes;

namespace SharedLogicUtils.source.Services.Query.Responses
{
    // The shop engine's answer to a purchase (the platform's engineResponse JSON).
    public class RainierPurchaseShopOfferingsResponse : RainierResponse
    {
        // a ClientNetworking PurchaseStatus name
        public string purchaseStatus;
        public string invoiceId;
        // ids of the requested shop offerings that could not be bought
        public List<string> invalidShopOfferings;
        public Dictionary<CurrencyType, long> missingFunds;
    }
}
