// Stand-in for the platform client library (ClientNetworking): shop, purchase, wallet and granted-content models.
using System;
using System.Collections.Generic;

namespace ClientNetworking.Models.Commerce
{
    // InProgress/Failed, PAID/DENIED and INSUFFICIENT_FUNDS come from different versions; all are compared as strings.
    public enum PurchaseStatus
    {
        InProgress,
        Failed,
        PAID,
        DENIED,
        INSUFFICIENT_FUNDS,
    }

    public class PurchaseRequestDatum
    {
        public string shopOfferingId;
        public int quantity;

        public PurchaseRequestDatum(string shopOfferingId, int quantity)
        {
            this.shopOfferingId = shopOfferingId;
            this.quantity = quantity;
        }
    }

    public class PurchaseShopOfferingsResponse
    {
        public string invoiceId;
        public PurchaseStatus purchaseStatus;
        public string message;
        public List<string> invalidShopOfferings;
        public string engineResponse;
    }

    public class BatchPurchaseCountsRequest
    {
        public List<string> shopOfferingIds;
    }

    public class BatchPurchaseCountsResponse
    {
        public List<PurchaseCountInfo> purchaseCounts;

        public BatchPurchaseCountsResponse(List<PurchaseCountInfo> purchaseCounts)
        {
            this.purchaseCounts = purchaseCounts;
        }
    }

    public class PurchaseCountInfo
    {
        public string shopOfferingId;
        public int purchaseCount;

        public PurchaseCountInfo(string accountId, string shopOfferingId, int purchaseCount)
        {
            this.shopOfferingId = shopOfferingId;
            this.purchaseCount = purchaseCount;
        }
    }

    public class GetActiveShopOfferingsResponse
    {
        public List<ShopOfferingInfo> shopOfferingInfos;
    }

    // priceData: {"<currency>": "<amount>"}; offeringData: {"currencies": {"<currency>": n}, "items": {"<item guid>": n}}.
    public class ShopOfferingInfo
    {
        public string shopOfferingId;
        public string creatorId;
        public string name;
        public string description;
        public DateTime offerStartsOn;
        public DateTime offerEndsOn;
        public bool limited;
        public int limitCount;
        public string offeringData;
        public string priceData;
    }

    public class GetInvoiceStatusResponse
    {
        // PENDING, SUCCEEDED or FAILED
        public string status;
    }

    public class GetWalletResponse
    {
        public List<CurrencyStackInfo> currencyStacks;
    }

    public class CurrencyStackInfo
    {
        public string name;
        public long quantity;
    }

    public class PlayerCollection
    {
        public string id;
        public string name;
        public string metadata;
        public string serverAuthoritativeMetadata;
        public List<PlayerItem> items;
    }

    public class PlayerItem
    {
        public long hi;
        public long lo;
        public int count;
    }

    public class PlayerCurrency
    {
        public string name;
        public long count;
    }
}
