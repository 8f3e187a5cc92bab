// Stand-in for the platform server behind the client library (ClientNetworking): wallet, shop offerings, purchases and coupons.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using ClientNetworking.Models.Inventory;
using Newtonsoft.Json;
using CountedItem = SharedLogicUtils.DataTypes.CountedItem;

namespace ClientNetworking
{
    public static partial class InProcessPlatform
    {
        // An offering is on sale from offerStartsOn until offerEndsOn.
        public static void AddShopOffering(ShopOfferingInfo offering)
        {
            lock (Sync)
            {
                state.offerings[offering.shopOfferingId] = offering;
            }
        }

        // A coupon with null grants exists but has no offer assigned.
        public static void AddCoupon(string couponCode, CouponRedeemData grants)
        {
            lock (Sync)
            {
                state.coupons[couponCode] = grants;
            }
        }

        private sealed class OfferingContents
        {
            public Dictionary<string, long> currencies = new Dictionary<string, long>();
            public Dictionary<string, int> items = new Dictionary<string, int>();
        }

        // An offering without price or content data costs or grants nothing.
        private static T FromJson<T>(string json) where T : new()
        {
            return string.IsNullOrEmpty(json) ? new T() : JsonConvert.DeserializeObject<T>(json);
        }

        internal static GetWalletResponse GetWallet(string accountId)
        {
            lock (Sync)
            {
                return new GetWalletResponse { currencyStacks = CurrencyStacks(GetAccount(accountId)) };
            }
        }

        private static bool OnSale(ShopOfferingInfo offering, DateTime now)
        {
            return offering.offerStartsOn <= now && now < offering.offerEndsOn;
        }

        internal static GetActiveShopOfferingsResponse GetActiveShopOfferings(string accountId)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                DateTime now = Now;
                return new GetActiveShopOfferingsResponse { shopOfferingInfos = state.offerings.Values.Where(o => OnSale(o, now)).ToList() };
            }
        }

        // While purchases are held they are taken but not settled, as while a payment goes through: they answer InProgress
        // and their invoice stays PENDING. Releasing settles the held purchases in order.
        public static void HoldPurchases(bool hold)
        {
            lock (Sync)
            {
                state.holdPurchases = hold;
                if (!hold)
                {
                    foreach (HeldPurchase held in state.heldPurchases)
                    {
                        PurchaseShopOfferingsResponse settled = Settle(held.account, held.purchases, held.invoiceId);
                        if (held.idempotencyKey != null)
                        {
                            held.account.purchasesByIdempotencyKey[held.idempotencyKey] = settled;
                        }
                    }
                    state.heldPurchases.Clear();
                }
            }
        }

        private sealed class HeldPurchase
        {
            public Account account;
            public List<PurchaseRequestDatum> purchases;
            public string idempotencyKey;
            public string invoiceId;
        }

        // A purchase repeated with the same idempotency key answers as the first did.
        internal static PurchaseShopOfferingsResponse Purchase(string accountId, List<PurchaseRequestDatum> purchases, string idempotencyKey)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                if (idempotencyKey != null && account.purchasesByIdempotencyKey.TryGetValue(idempotencyKey, out PurchaseShopOfferingsResponse earlier))
                {
                    return earlier;
                }

                PurchaseShopOfferingsResponse response;
                if (state.holdPurchases)
                {
                    response = new PurchaseShopOfferingsResponse { invoiceId = Guid.NewGuid().ToString(), purchaseStatus = PurchaseStatus.InProgress, message = "in progress", invalidShopOfferings = new List<string>() };
                    response.engineResponse = JsonConvert.SerializeObject(new { purchaseStatus = response.purchaseStatus.ToString(), response.invoiceId, response.message });
                    state.invoiceStatuses[response.invoiceId] = "PENDING";
                    state.heldPurchases.Add(new HeldPurchase { account = account, purchases = purchases, idempotencyKey = idempotencyKey, invoiceId = response.invoiceId });
                }
                else
                {
                    response = Settle(account, purchases, Guid.NewGuid().ToString());
                }
                if (idempotencyKey != null)
                {
                    account.purchasesByIdempotencyKey[idempotencyKey] = response;
                }
                return response;
            }
        }

        // Pays the offerings from the wallet and grants their contents; the caller holds Sync. The engine response carries
        // the outcome as the game's shop engine reports it.
        private static PurchaseShopOfferingsResponse Settle(Account account, List<PurchaseRequestDatum> purchases, string invoiceId)
        {
            DateTime now = Now;
            List<string> invalid = purchases.Where(p => !state.offerings.TryGetValue(p.shopOfferingId, out ShopOfferingInfo o) || !OnSale(o, now) || p.quantity <= 0
                    || o.limited && account.purchaseCounts.GetValueOrDefault(p.shopOfferingId) + p.quantity > o.limitCount)
                .Select(p => p.shopOfferingId).ToList();

            var price = new Dictionary<string, long>();
            foreach (PurchaseRequestDatum p in purchases.Where(p => !invalid.Contains(p.shopOfferingId)))
            {
                foreach (KeyValuePair<string, string> cost in FromJson<Dictionary<string, string>>(state.offerings[p.shopOfferingId].priceData))
                {
                    price[cost.Key] = price.GetValueOrDefault(cost.Key) + long.Parse(cost.Value) * p.quantity;
                }
            }
            Dictionary<string, long> missingFunds = price.Where(c => c.Value > account.wallet.GetValueOrDefault(c.Key))
                .ToDictionary(c => c.Key, c => c.Value - account.wallet.GetValueOrDefault(c.Key));

            PurchaseStatus status;
            string message;
            if (invalid.Count > 0)
            {
                status = PurchaseStatus.DENIED;
                message = "shop offerings not on sale or over their limit: " + string.Join(", ", invalid);
            }
            else if (missingFunds.Count > 0)
            {
                status = PurchaseStatus.INSUFFICIENT_FUNDS;
                message = "insufficient funds";
            }
            else
            {
                foreach (KeyValuePair<string, long> cost in price)
                {
                    account.wallet[cost.Key] -= cost.Value;
                }
                foreach (PurchaseRequestDatum p in purchases)
                {
                    OfferingContents contents = FromJson<OfferingContents>(state.offerings[p.shopOfferingId].offeringData);
                    foreach (KeyValuePair<string, long> currency in contents.currencies)
                    {
                        AddCurrency(account, currency.Key, currency.Value * p.quantity);
                    }
                    foreach (KeyValuePair<string, int> item in contents.items)
                    {
                        AddItem(account, ItemKey(item.Key), item.Value * p.quantity);
                    }
                    account.purchaseCounts[p.shopOfferingId] = account.purchaseCounts.GetValueOrDefault(p.shopOfferingId) + p.quantity;
                }
                status = PurchaseStatus.PAID;
                message = "paid";
            }

            var response = new PurchaseShopOfferingsResponse
            {
                invoiceId = invoiceId,
                purchaseStatus = status,
                message = message,
                invalidShopOfferings = invalid
            };
            response.engineResponse = JsonConvert.SerializeObject(new
            {
                purchaseStatus = status.ToString(),
                response.invoiceId,
                message,
                invalidShopOfferings = invalid,
                missingFunds
            });
            state.invoiceStatuses[response.invoiceId] = status == PurchaseStatus.PAID ? "SUCCEEDED" : "FAILED";
            return response;
        }

        internal static BatchPurchaseCountsResponse GetPurchaseCounts(string accountId, BatchPurchaseCountsRequest request)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                return new BatchPurchaseCountsResponse(request.shopOfferingIds.Where(account.purchaseCounts.ContainsKey)
                    .Select(id => new PurchaseCountInfo(account.id, id, account.purchaseCounts[id])).ToList());
            }
        }

        internal static GetInvoiceStatusResponse GetInvoiceStatus(string accountId, string invoiceId)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                if (invoiceId == null || !state.invoiceStatuses.TryGetValue(invoiceId, out string status))
                {
                    throw new PlatformException(HttpStatusCode.NotFound, $"no invoice '{invoiceId}'");
                }
                return new GetInvoiceStatusResponse { status = status };
            }
        }

        // Coupons are single use across all accounts.

        private static string CouponStatus(string couponCode)
        {
            if (!state.coupons.TryGetValue(couponCode, out CouponRedeemData grants))
            {
                return "invalid";
            }
            if (state.consumedCoupons.Contains(couponCode))
            {
                return "consumed";
            }
            return grants == null ? "noOfferAssigned" : "valid";
        }

        internal static VerifyCouponsResponse VerifyCoupons(string accountId, VerifyCouponsRequest request)
        {
            lock (Sync)
            {
                GetAccount(accountId);
                return new VerifyCouponsResponse
                {
                    couponStatuses = request.couponCodes.Select(c => new CouponStatusData { validationStatus = CouponStatus(c) }).ToList()
                };
            }
        }

        // Redeems all the coupons or none.
        internal static RedeemCouponsResponse RedeemCoupons(string accountId, RedeemCouponsRequest request)
        {
            lock (Sync)
            {
                Account account = GetAccount(accountId);
                string refused = request.couponCodes.FirstOrDefault(c => CouponStatus(c) != "valid");
                if (refused != null)
                {
                    throw new PlatformException(HttpStatusCode.BadRequest, $"coupon '{refused}' is {CouponStatus(refused)}");
                }
                return new RedeemCouponsResponse { redeemCouponResults = request.couponCodes.Distinct().Select(c => Redeem(account, c)).ToList() };
            }
        }

        private static CouponRedeemData Redeem(Account account, string couponCode)
        {
            state.consumedCoupons.Add(couponCode);
            CouponRedeemData grants = state.coupons[couponCode];
            foreach (PlayerItem item in grants.grantedItems ?? new List<PlayerItem>())
            {
                AddItem(account, (item.hi, item.lo), item.count);
            }
            foreach (PlayerCurrency currency in grants.grantedCurrency ?? new List<PlayerCurrency>())
            {
                AddCurrency(account, currency.name, currency.count);
            }
            var collections = new List<PlayerCollection>();
            foreach (PlayerCollection granted in grants.grantedCollections ?? new List<PlayerCollection>())
            {
                GetCollectionResponse collection = AddCollection(account, granted.name, granted.metadata, granted.serverAuthoritativeMetadata,
                    granted.items.Select(i => new CountedItem { hi = i.hi, lo = i.lo, count = i.count }).ToList());
                collections.Add(new PlayerCollection { id = collection.collectionId, name = granted.name, metadata = granted.metadata, serverAuthoritativeMetadata = granted.serverAuthoritativeMetadata, items = granted.items });
            }
            return new CouponRedeemData { grantedItems = grants.grantedItems, grantedCurrency = grants.grantedCurrency, grantedCollections = collections };
        }
    }
}
