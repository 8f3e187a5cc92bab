/*
 * Keeps the client's copy of the active shop offerings and runs purchases against an
 * ICommerceService backend. GetPurchaseOfferingsAsync replaces the offering cache with the
 * backend's list. MakePurchase refuses any offering id not in that cache, so offerings must be
 * fetched before a purchase can reach the backend. After a response with no errors and a PAID
 * status, OnPurchaseSuccess builds the list of bought offerings and raises onPurchaseSuccess with
 * it. Inside this class both caches are touched only under cacheLock, while callers read them
 * through read-only views.
 */
using ClientNetworking.Models.Commerce;
using RainierClientSDK.source.Commerce;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedLogicUtils.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace RainierClientSDK.source.Commerce
{
    public class CommerceService
    {
        /// <summary>
        /// Lock object taken around each read or write of shopOfferingCache and
        /// lastCompletedPurchaseCache in this class.
        /// </summary>
        private readonly string cacheLock = string.Empty;
        private readonly Dictionary<string, RainierShopOffering> shopOfferingCache = new Dictionary<string, RainierShopOffering>();
        private readonly List<RainierShopOffering> lastCompletedPurchaseCache = new List<RainierShopOffering>();
        private readonly ReadOnlyCollection<RainierShopOffering> purchasedOfferings;

        public ICommerceService Commerce { get; }
        public ReadOnlyDictionary<string, RainierShopOffering> shopOfferings { get; }
        public Action<ReadOnlyCollection<RainierShopOffering>> onPurchaseSuccess { get; set; }

        public CommerceService(ICommerceService commerceService)
        {
            this.Commerce = commerceService;
            // Both views wrap the private collections rather than copying them. So shopOfferings
            // and purchasedOfferings show later refreshes and purchases without being rebuilt.
            this.shopOfferings = new ReadOnlyDictionary<string, RainierShopOffering>(shopOfferingCache);
            this.purchasedOfferings = new ReadOnlyCollection<RainierShopOffering>(lastCompletedPurchaseCache);
        }

        public bool TryGetCachedShopOffering(string id, out RainierShopOffering offering)
        {
            bool success = false;
            lock (cacheLock)
            {
                success = shopOfferingCache.TryGetValue(id, out offering);
            }

            return success;
        }


        public async System.Threading.Tasks.Task<ReadOnlyDictionary<string, RainierShopOffering>> 
            GetPurchaseOfferingsAsync(Action<ErrorResponse> onError)
        {
            var offerings = await Commerce.GetActiveShopOfferingsAsync(onError);
            lock (cacheLock)
            {
                // The cache is cleared before it is refilled, so an offering missing from the new
                // backend result drops out of the cache.
                shopOfferingCache.Clear();
                foreach (KeyValuePair<string, RainierShopOffering> offeringEntry in offerings)
                {
                    shopOfferingCache.Add(offeringEntry.Key, offeringEntry.Value);
                }
            }
            return shopOfferings;
        }

        public async System.Threading.Tasks.Task<RainierPurchaseShopOfferingsResponse>
            MakePurchase(Dictionary<string, int> offerings, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            RainierPurchaseShopOfferingsResponse purchaseResponse = new RainierPurchaseShopOfferingsResponse();
            
            //Perform some basic validation where we can on whether this is a valid purchase from the client.
            foreach (KeyValuePair<string, int> offeringEntry in offerings)
            {
                // Client-side check: the first id not found in the cache invokes onError with code
                // 42033 and marks the response DENIED, then break ends the loop. For example, with
                // purchases {a:2, b:1} where only a is cached, b is reported and the backend is
                // never called.
                lock (cacheLock)
                {
                    if (!shopOfferingCache.ContainsKey(offeringEntry.Key))
                    {
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42033, 
                                                                                 $"failed to purchase because the shop offering '{offeringEntry.Key}' does not exist in cache. This is either a bad request or the cache is out of date.", null));
                        purchaseResponse = new RainierPurchaseShopOfferingsResponse()
                        {
                            purchaseStatus = PurchaseStatus.DENIED.ToString()
                        };
                        break;
                    }
                }
            }

            // Only the loop above can set DENIED here, since purchaseResponse was freshly
            // constructed before it.
            if (purchaseResponse.purchaseStatus == PurchaseStatus.DENIED.ToString())
            {
                return purchaseResponse;
            }

            purchaseResponse = await Commerce.PurchaseCatalogAsync(offerings, actionGroupType, onError);
            // The success event fires only when the response has no errors and its status string
            // equals PAID. Any other response is returned to the caller unchanged.
            if (!Query.QueryUtils.CheckHasErrors(purchaseResponse, onError))
            {
                if (purchaseResponse.purchaseStatus == PurchaseStatus.PAID.ToString())
                {
                    OnPurchaseSuccess(offerings);
                }
            }

            return purchaseResponse;
        }


        private void OnPurchaseSuccess(Dictionary<string, int> purchases)
        {
            lock (cacheLock)
            {
                // The previous purchase's list is cleared, so a subscriber still holding
                // purchasedOfferings from an earlier call sees its contents replaced.
                lastCompletedPurchaseCache.Clear();
                foreach (KeyValuePair<string, int> offeringEntry in purchases)
                {
                    // An id that left the cache after validation is logged and skipped, so it does
                    // not stop the rest of the notification.
                    if (!shopOfferingCache.TryGetValue(offeringEntry.Key, out RainierShopOffering shopOffering))
                    {
                        Console.WriteLine($"Failed to get offering for purchase '{offeringEntry.Key}'. Cache is likely out of date.");
                        continue;
                    }
                    
                    // quantity is written on the offering taken from the cache and is set to the
                    // count bought in this purchase.
                    shopOffering.quantity = offeringEntry.Value;
                    lastCompletedPurchaseCache.Add(shopOffering);
                }
            }
            // Invoked after the lock block has ended, so handlers run without cacheLock held.
            onPurchaseSuccess?.Invoke(purchasedOfferings);
        }
    }
}
