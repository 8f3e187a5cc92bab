using ClientNetworking.Models.Commerce;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.Platform;
using SharedLogicUtils.source.Services.Query.Responses;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace RainierClientSDK.source.Commerce
{
    /// <summary>
    /// Static entry point for commerce. Setup must run before any other member, because the
    /// services stay null until it assigns them.
    /// </summary>
    public static class Commerce
    {
        public static CommerceService CommerceService { get; private set; }

        // Commerce Callbacks:
        public static event Action<InAppPurchaseFulfillmentResponse> OnInAppPurchaseFulfillmentSuccess;

        public static event Action<InAppPurchaseFulfillmentResponse> OnInAppPurchaseFulfillmentFailed;

        // Client Callbacks:
        public static Action<ReadOnlyDictionary<CurrencyType, long>> OnCurrencyUpdated;

        public static Action<CurrencyType, long> OnCurrencyIncremented;
        public static Action<CurrencyType, long> OnCurrencyDecremented;
        public static Action<ReadOnlyCollection<RainierShopOffering>> OnPurchaseSuccess;

        private static WalletService walletService;
        private static OwnedItemsHelper ownedItemsHelper;

        /// <summary>
        /// Setup
        /// 
        /// This method implements dependency injection and sets up the commerce module.
        /// </summary>
        /// <param name="commerceService"></param>
        /// <param name="walletService"></param>
        /// <param name="ownedItemsHelper"></param>
        public static async Task<bool> Setup(CommerceService commerceService, WalletService walletService, OwnedItemsHelper ownedItemsHelper)
        {
            // The fields are stored before subscribing so that Destroy can later detach from these
            // same instances.
            CommerceService = commerceService;
            Commerce.walletService = walletService;
            Commerce.ownedItemsHelper = ownedItemsHelper;

            //Subscribe to all client events.
            commerceService.onPurchaseSuccess += OnHelperPurchaseSuccess;
            // Wallet and purchase events are re-raised through the static callbacks below. Client
            // code subscribes once here, whichever service instances were injected.
            walletService.onCurrencyUpdated   += OnHelperCurrencyUpdated;
            walletService.onCurrencyIncremented   += OnHelperCurrencyIncremented;
            walletService.onCurrencyDecremented   += OnHelperCurrencyDecremented;
            
            //Resync currency balance for local cache.
            await walletService.GetCurrencyAsync(null);

            return true;
        }

        private static void OnHelperCurrencyDecremented(CurrencyType type, long amount)
        {
            OnCurrencyDecremented?.Invoke(type, amount);
        }

        private static void OnHelperCurrencyIncremented(CurrencyType type, long amount)
        {
            OnCurrencyIncremented?.Invoke(type, amount);
        }

        /// <summary>
        /// Destroy
        ///
        /// This method removes all subscription callbacks.  It should be called any time the Commerce Module is disposed.
        /// </summary>
        public static void Destroy()
        {
            // Destroy assumes Setup ran. Otherwise CommerceService is null and this line throws.
            CommerceService.onPurchaseSuccess -= OnHelperPurchaseSuccess;

            walletService.onCurrencyUpdated -= OnHelperCurrencyUpdated;
            walletService.onCurrencyIncremented -= OnHelperCurrencyIncremented;
            walletService.onCurrencyDecremented -= OnHelperCurrencyDecremented;
        }

        private static void OnHelperCurrencyUpdated(ReadOnlyDictionary<CurrencyType, long> currencies)
        {
            OnCurrencyUpdated?.Invoke(currencies);
        }

        private static void OnHelperPurchaseSuccess(ReadOnlyCollection<RainierShopOffering> offerings)
        {
            OnPurchaseSuccess?.Invoke(offerings);
        }

        /*
     * ================ CLIENT API ================ 
     */

        /// <summary>
        /// GetShopOfferingsAsync
        ///
        /// This method gets all active shop offerings from the server and refreshes the client cache.
        /// </summary>
        /// <param name="onError">callback for optional local error handling</param>
        public static async Task<ReadOnlyDictionary<string, RainierShopOffering>> GetShopOfferingsAsync(Action<ErrorResponse> onError)
        {
            return await CommerceService.GetPurchaseOfferingsAsync(onError);
        }

        /// <summary>
        /// GetCachedShopOfferings
        ///
        /// This method gets all active shop offerings from the client cache.
        /// </summary>
        public static ReadOnlyDictionary<string, RainierShopOffering> GetCachedShopOfferings()
        {
            // Returns the service's live read-only view, so its contents change whenever
            // GetShopOfferingsAsync refreshes the cache.
            return CommerceService.shopOfferings;
        }

        /// <summary>
        /// TryGetCachedShopOffering
        ///
        /// This method attempts to find the shop offering with id in the client cache. If the shop attempt failed, the cache may be out of date and need to refresh.
        /// </summary>
        /// <param name="shopOfferingId">key of the shop offering in the cache</param>
        /// <param name="offering">output reference to the shop offering</param>
        public static bool TryGetCachedShopOffering(string shopOfferingId, out RainierShopOffering offering)
        {
            return CommerceService.TryGetCachedShopOffering(shopOfferingId, out offering);
        }


        /// <summary>
        /// PurchaseAsync
        ///
        /// This method makes a purchase on the server using the items in the shop offering's entry. It is validated on the server
        /// using the prices defined from the shop offering's price entry. The local cache is automatically updated after server validation.
        /// </summary>
        /// <param name="purchases">dictionary mapping the shop offering id to the quantity to purchase</param>
        /// <param name="onError">callback for local error handling</param>
        public static async Task<RainierPurchaseShopOfferingsResponse> PurchaseAsync(Dictionary<string, int> purchases, ActionGroupType actionGroupType, Action<ErrorResponse> onError)
        {
            var result = await CommerceService.MakePurchase(purchases, actionGroupType, onError);
            // The status is compared as a string against the enum name.
            if (result.purchaseStatus == PurchaseStatus.PAID.ToString())
            {
                // The scratch dictionary is shared across calls. Clearing it first keeps deltas
                // from an earlier purchase out of this one.
                currenciesToUpdate.Clear();

                // If any purchased offering is not in the local cache, the locally computed deltas
                // are incomplete, so the balance is refetched from the server instead.
                bool updateCurrencyFromServer = true;
                foreach (KeyValuePair<string, int> offeringEntry in purchases)
                {
                    
                    if (!TryGetCachedShopOffering(offeringEntry.Key, out RainierShopOffering offering))
                    {
                        updateCurrencyFromServer = false;
                    }
                    int quantity = offeringEntry.Value;
                    
                    //Price Entry - Remove
                    foreach (KeyValuePair<CurrencyType, string> kvp in offering.PriceEntry)
                    {
                        // Only these four currency types are deducted locally. Any other price
                        // type in the entry is ignored.
                        if (kvp.Key == CurrencyType.HARDCURRENCY ||
                            kvp.Key == CurrencyType.CURRENCY ||
                            kvp.Key == CurrencyType.CURRENCY2 ||
                            kvp.Key == CurrencyType.TOKEN)
                        {
                            if (!currenciesToUpdate.ContainsKey(kvp.Key))
                            {
                                currenciesToUpdate.Add(kvp.Key, 0);
                            }

                            // Prices are stored as strings. A value that does not parse adds no
                            // deduction, but its currency still gets a zero entry.
                            if (long.TryParse(kvp.Value, out long amount))
                            {
                                // For example, a price of 50 CURRENCY at quantity 3 subtracts 150.
                                currenciesToUpdate[kvp.Key] -= amount * quantity;
                            }
                        }
                    }

                    //Shop Offering Entry - Add
                    foreach (KeyValuePair<CurrencyType, long> rewardEntry in offering.Entry.currencies)
                    {
                        if (!currenciesToUpdate.ContainsKey(rewardEntry.Key))
                        {
                            currenciesToUpdate.Add(rewardEntry.Key, 0);
                        }

                        // Rewards add to the same delta. For example, a cost of 50 TOKEN and a
                        // reward of 10 TOKEN at quantity 3 gives 30 - 150 = -120.
                        currenciesToUpdate[rewardEntry.Key] += rewardEntry.Value * quantity;
                    }

                    //Update owned items in cache
                    foreach (KeyValuePair<string, int> itemEntry in offering.Entry.items)
                    {
                        // Item counts scale by quantity in the same way. For example, 2 of an item
                        // at quantity 3 adds 6 to the cached count.
                        ownedItemsHelper.AddItemsToCacheByGuid(itemEntry.Key, (itemEntry.Value * quantity),
                                                               onError);
                    }
                }

                if (!updateCurrencyFromServer)
                {
                    //It's safer to resync balance with server after a successful purchase.
                    await walletService.GetCurrencyAsync(onError);
                }
                else
                {
                    // Applies the net per-currency deltas to the wallet cache, without a server
                    // round trip.
                    walletService.UpdateCachedCurrency(currenciesToUpdate);
                }

                // Raised on both paths, so listeners get the wallet balance after either the
                // resync or the local update.
                OnCurrencyUpdated?.Invoke(walletService.currency);
            }

            return result;
        }

        /// <summary>
        /// GetCurrencyAsync
        ///
        /// This method updates the cached currency from the server and returns the updated cached currency.
        /// </summary>
        /// <param name="onError">callback for optional local error handling</param>
        public static async Task<ReadOnlyDictionary<CurrencyType, long>> GetCurrencyAsync(Action<ErrorResponse> onError)
        {
            return await walletService.GetCurrencyAsync(onError);
        }

        /// <summary>
        /// GetCachedCurrency
        ///
        /// This method returns the cached currency balance.
        /// </summary>
        public static ReadOnlyDictionary<CurrencyType, long> GetCachedCurrency()
        {
            return walletService.currency;
        }

        private static async void RefreshCurrency(Action<ErrorResponse> onError)
        {
            await GetCurrencyAsync(onError);
        }

        /// <summary>
        /// One shared buffer, reused by every PurchaseAsync call.
        /// </summary>
        private static readonly Dictionary<CurrencyType, long> currenciesToUpdate = new Dictionary<CurrencyType, long>();
    }
}
