/*
 * Exercises the wallet, the shop and code cards against the in-process platform after
 * SetUpPlatformAsync, or after the local mock set-up. The tests check both the SDK's caches and,
 * by asking the platform again, the platform's own state. Listen replaces the Commerce facade's
 * static callbacks with recorders in a new Heard, so it is called after set-up and records only
 * what follows. Offerings and coupons are added to the platform before set-up, and the wallet is
 * seeded through the set-up's seed callback with the new account's ID. Purchase counts are read
 * from the platform through the commerce service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using Newtonsoft.Json;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.CodeCardRedemption;
using RainierClientSDK.source.CodeCardRedemption.DataTypes;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Utils;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // Wallet, shop and code cards through the Commerce and CodeCardRedemption facades after the set-ups.
    public class EconomyTests
    {
        // What the Commerce facade's callbacks told the game.
        private sealed class Heard
        {
            /// <summary>
            /// Each currency change is stored as its type and the signed change, so decreases
            /// arrive negative.
            /// </summary>
            public readonly List<(CurrencyType, long)> incremented = new List<(CurrencyType, long)>();
            public readonly List<(CurrencyType, long)> decremented = new List<(CurrencyType, long)>();
            /// <summary>
            /// The number of OnCurrencyUpdated calls.
            /// </summary>
            public int updated;
            /// <summary>
            /// Stays null until a purchase succeeds, so a null here shows that none did.
            /// </summary>
            public List<RainierShopOffering> purchased;
        }

        /// <summary>
        /// Each call overwrites all four callbacks, so a recorder from an earlier call hears
        /// nothing more.
        /// </summary>
        private static Heard Listen()
        {
            var heard = new Heard();
            Commerce.OnCurrencyIncremented = (type, amount) => heard.incremented.Add((type, amount));
            Commerce.OnCurrencyDecremented = (type, amount) => heard.decremented.Add((type, amount));
            Commerce.OnCurrencyUpdated = currency => heard.updated++;
            Commerce.OnPurchaseSuccess = offerings => heard.purchased = offerings.ToList();
            return heard;
        }

        // An offering of three shipped boosters.
        private static void AddOffering(string id, long hardCurrencyPrice)
        {
            // The offering runs from a day before now to a day after, so it is on sale when the
            // test runs. The price is a string-to-string dictionary serialized to JSON, and each
            // unit bought grants three of BoosterGuid.
            InProcessPlatform.AddShopOffering(new ShopOfferingInfo
            {
                shopOfferingId = id,
                name = id,
                offerStartsOn = DateTime.UtcNow.AddDays(-1),
                offerEndsOn = DateTime.UtcNow.AddDays(1),
                priceData = JsonConvert.SerializeObject(new Dictionary<string, string> { ["HardCurrency"] = hardCurrencyPrice.ToString() }),
                offeringData = JsonConvert.SerializeObject(new { items = new Dictionary<string, int> { [BoosterGuid] = 3 } })
            });
        }

        private static async Task<Dictionary<string, int>> PurchaseCountsAsync(params string[] offeringIds)
        {
            BatchPurchaseCountsResponse counts = await Commerce.CommerceService.Commerce.GetPurchaseCountsAsync(
                new BatchPurchaseCountsRequest { shopOfferingIds = offeringIds.ToList() }, Fail);
            // Offerings that were never bought have no entry, which is why a refused purchase
            // leaves the dictionary empty.
            return counts.purchaseCounts.ToDictionary(c => c.shopOfferingId, c => c.purchaseCount);
        }

        // Wallet

        [Fact]
        public async Task PlatformWalletIsCachedAndFollowsThePlatformWithCallbacks()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("wallet", seed: account =>
            {
                InProcessPlatform.SeedWallet(account, "HardCurrency", 500);
                InProcessPlatform.SeedWallet(account, "SoftCurrency", 200);
            });

            Assert.Equal(500, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(200, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);

            // The platform's amounts change after set-up, but the cache keeps 500 until the next
            // fetch.
            InProcessPlatform.SeedWallet(rainier.AccountID, "HardCurrency", 400);
            InProcessPlatform.SeedWallet(rainier.AccountID, "SoftCurrency", 260);
            Heard heard = Listen();
            Assert.Equal(500, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);

            // The fetch compares old and new amounts. Soft currency going from 200 to 260 is an
            // increment of 60, and hard currency going from 500 to 400 is a decrement given as
            // -100. The whole refresh raises OnCurrencyUpdated once.
            var currency = await Commerce.GetCurrencyAsync(Fail);

            Assert.Equal(400, currency[CurrencyType.HardCurrency]);
            Assert.Equal(260, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { (CurrencyType.SoftCurrency, 60L) }, heard.incremented);
            Assert.Equal(new[] { (CurrencyType.HardCurrency, -100L) }, heard.decremented);
            Assert.Equal(1, heard.updated);
        }

        // The wallet's first read, as Commerce.Setup makes it (in the whole set-up the inventory download also sets the wallet,
        // from the platform's own amounts, at the same time).
        [Fact]
        public async Task DustSparkBecomesSoftCurrencyOnlyWhenTheConversionFlagIsOn()
        {
            InProcessPlatform.Reset();
            const long dustSpark = 30;
            int conversions = 0;
            // the server converts the account's dust sparks at 10 soft currency each and answers the amount granted
            InProcessPlatform.RegisterQueryHandler("inventory-setup-convert-softcurrency", context =>
            {
                // Counts its calls and answers 30 times 10, which is 300.
                conversions++;
                return JsonConvert.SerializeObject(dustSpark * 10);
            });
            Action<string> seedWallet = account =>
            {
                InProcessPlatform.SeedWallet(account, "SoftCurrency", 100);
                InProcessPlatform.SeedWallet(account, "DustSpark", dustSpark);
            };

            // The flag is off here, so the dust spark stays and the handler is not called.
            WalletService flagOff = await CreateWalletAsync("flag-off", seedWallet);
            await flagOff.GetCurrencyAsync(Fail);
            WalletService flagOn = await CreateWalletAsync("flag-on", account =>
            {
                seedWallet(account);
                // The feature flag is set inside the seed, which runs as part of creating this
                // wallet.
                SetDocument("feature-flags_0.0", "flags", "{\"ConvertSoftCurrencyToHardCurrency\":true}");
            });
            await flagOn.GetCurrencyAsync(Fail);

            Assert.Equal((100, dustSpark), (flagOff.currency[CurrencyType.SoftCurrency], flagOff.currency[CurrencyType.DustSpark]));
            // With the flag on, soft currency is 100 plus the 300 granted and dust spark drops to
            // 0. The single handler call shows the flag-off wallet made none.
            Assert.Equal((400, 0), (flagOn.currency[CurrencyType.SoftCurrency], flagOn.currency[CurrencyType.DustSpark]));
            Assert.Equal(1, conversions);
        }

        // Shop

        [Fact]
        public async Task PlatformPurchaseIsPaidFromTheWalletAndGrantsItsItems()
        {
            InProcessPlatform.Reset();
            AddOffering("booster-bundle", 100);
            await SetUpPlatformAsync("purchase", seed: account => InProcessPlatform.SeedWallet(account, "HardCurrency", 500));
            Heard heard = Listen();

            Assert.True(Commerce.TryGetCachedShopOffering("booster-bundle", out RainierShopOffering offering));
            // The cached offering keeps its price as the string from priceData.
            Assert.Equal("100", offering.PriceEntry[CurrencyType.HardCurrency]);
            Assert.Single(Commerce.GetCachedShopOfferings());

            // Two units at 100 each take 200 of the 500, which leaves 300, and grant 2 times 3
            // boosters.
            RainierPurchaseShopOfferingsResponse result = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["booster-bundle"] = 2 }, ActionGroupType.None, Fail);

            Assert.Equal("PAID", result.purchaseStatus);
            Assert.Equal(300, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(new[] { (CurrencyType.HardCurrency, -200L) }, heard.decremented);
            Assert.Equal(6, Cached(InventoryService.GetCachedBoosters)["bst_swsh12-5"]);
            Assert.Equal(2, Assert.Single(heard.purchased).quantity);
            // the platform took the same
            Assert.Equal(300, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Equal(2, (await PurchaseCountsAsync("booster-bundle"))["booster-bundle"]);
        }

        [Fact]
        public async Task RefusedPurchasesLeaveWalletItemsAndCountsAlone()
        {
            InProcessPlatform.Reset();
            AddOffering("booster-bundle", 100);
            await SetUpPlatformAsync("refused", seed: account => InProcessPlatform.SeedWallet(account, "HardCurrency", 150));
            Heard heard = Listen();
            var errors = new List<ErrorResponse>();

            // not in the shop: refused before it is sent
            RainierPurchaseShopOfferingsResponse unknown = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["gone"] = 1 }, ActionGroupType.None, errors.Add);
            Assert.Equal("DENIED", unknown.purchaseStatus);
            Assert.Equal(42033, Assert.Single(errors).errors[0].code);

            // Two units cost 200 against the 150 held, so the answer is INSUFFICIENT_FUNDS with 50
            // missing.
            RainierPurchaseShopOfferingsResponse tooDear = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["booster-bundle"] = 2 }, ActionGroupType.None, Fail);
            Assert.Equal("INSUFFICIENT_FUNDS", tooDear.purchaseStatus);
            Assert.Equal(50, tooDear.missingFunds[CurrencyType.HardCurrency]);

            // Neither refusal raised a callback or touched the cached wallet, the boosters, or the
            // platform's wallet and counts.
            Assert.Null(heard.purchased);
            Assert.Empty(heard.decremented);
            Assert.Equal(150, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Empty(Cached(InventoryService.GetCachedBoosters));
            Assert.Equal(150, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Empty(await PurchaseCountsAsync("booster-bundle"));
        }

        // A purchase still in progress when its retries run out keeps its idempotency key on disk; the next session
        // polls its invoice, keeps the key while it is open, and buying the same again reuses it: paid once.
        [Fact]
        public async Task PurchaseInProgressIsPaidOnceAfterARestart()
        {
            InProcessPlatform.Reset();
            AddOffering("booster-bundle", 100);
            string localStorageDirectory = NewTempDirectory();
            await SetUpPlatformAsync("restart", seed: account => InProcessPlatform.SeedWallet(account, "HardCurrency", 500),
                localStorageDirectory: localStorageDirectory);
            Heard heard = Listen();
            var bundle = new Dictionary<string, int> { ["booster-bundle"] = 1 };

            // Held purchases stay unsettled, so the answer is InProgress and nothing is charged,
            // granted or reported yet.
            InProcessPlatform.HoldPurchases(true);
            RainierPurchaseShopOfferingsResponse unsettled = await Commerce.PurchaseAsync(bundle, ActionGroupType.None, Fail);

            Assert.Equal("InProgress", unsettled.purchaseStatus);
            Assert.Null(heard.purchased);
            Assert.Equal(500, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Empty(Cached(InventoryService.GetCachedBoosters));

            // The second set-up uses the same account name and storage folder with no seed, so the
            // stored key and the platform's wallet carry over.
            await SetUpPlatformAsync("restart", localStorageDirectory: localStorageDirectory);
            InProcessPlatform.HoldPurchases(false);
            // Buying the same bundle again reuses the stored key, so the held purchase is paid
            // once: 500 minus 100 is 400, with 3 boosters and a count of 1.
            RainierPurchaseShopOfferingsResponse settled = await Commerce.PurchaseAsync(bundle, ActionGroupType.None, Fail);

            Assert.Equal("PAID", settled.purchaseStatus);
            Assert.Equal(400, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(3, Cached(InventoryService.GetCachedBoosters)["bst_swsh12-5"]);
            Assert.Equal(400, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Equal(1, (await PurchaseCountsAsync("booster-bundle"))["booster-bundle"]);

            // settled, the key is gone: the next purchase is a new one
            await Commerce.PurchaseAsync(bundle, ActionGroupType.None, Fail);
            // A new key charges again: 400 minus 100 is 300, and the count becomes 2.
            Assert.Equal(300, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Equal(2, (await PurchaseCountsAsync("booster-bundle"))["booster-bundle"]);
        }

        [Fact]
        public async Task LocalMockSetUpSellsTheShippedOfferingsFromTheMockWallet()
        {
            await SetUpAsync(new LocalRainierClient(), "economy-mock", true, onError: Fail);
            Heard heard = Listen();

            // The mock wallet starts at 99999 hard currency, and the shipped shop has two
            // offerings.
            Assert.Equal(99999, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(new[] { "energy-refill", "soft-currency-pack" }, Commerce.GetCachedShopOfferings().Keys.OrderBy(id => id));

            // The soft currency pack costs 100 hard currency, which takes it from 99999 to 99899.
            // It grants 1000 soft currency, so soft currency rises from 99999 to 100999.
            RainierPurchaseShopOfferingsResponse result = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["soft-currency-pack"] = 1 }, ActionGroupType.None, Fail);

            Assert.Equal("PAID", result.purchaseStatus);
            Assert.Equal(99899, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(100999, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { (CurrencyType.SoftCurrency, 1000L) }, heard.incremented);
            Assert.Equal(new[] { (CurrencyType.HardCurrency, -100L) }, heard.decremented);
            Assert.Equal("soft-currency-pack", Assert.Single(heard.purchased).shopOfferingId);
            // The mock set-up counts purchases as well.
            Assert.Equal(1, (await PurchaseCountsAsync("soft-currency-pack"))["soft-currency-pack"]);
            // Ends the connection on ClientHandler's shared instance.
            ClientHandler.instance.Disconnect();
        }

        // Code cards

        [Fact]
        public async Task CouponIsVerifiedThenRedeemedIntoTheCaches()
        {
            InProcessPlatform.Reset();
            // The granted card is Card111Guid, expressed as a CountedItem's hi, lo and count
            // values, with 2 copies.
            CountedItem card = InventoryServiceUtils.GuidToCountedItem(Card111Guid, 2);
            InProcessPlatform.AddCoupon("WELCOME", new CouponRedeemData
            {
                grantedItems = new List<PlayerItem> { new PlayerItem { hi = card.hi, lo = card.lo, count = card.count } },
                grantedCurrency = new List<PlayerCurrency> { new PlayerCurrency { name = "SoftCurrency", count = 150 } }
            });
            await SetUpPlatformAsync("coupon", seed: account => InProcessPlatform.SeedWallet(account, "SoftCurrency", 100));
            Heard heard = Listen();

            // Both codes are checked in one request, and their statuses come back in request
            // order. Verifying does not use up WELCOME, since it is redeemed below.
            VerifyResponse verified = await CodeCardRedemption.VerifyCodeCards(new VerifyCouponsRequest { couponCodes = new List<string> { "WELCOME", "NOPE" } }, Fail);

            Assert.Equal(Status.Success, verified.status);
            Assert.Equal(new[] { VerifyResponse.Validation.Valid, VerifyResponse.Validation.Invalid }, verified.successResponse.couponStatuses.Select(verified.GetValidationStatus));

            // Redeeming updates the caches at once: 2 copies of the card, soft currency at 100
            // plus 150, and one increment callback.
            RedeemResponse redeemed = await CodeCardRedemption.RedeemCodeCards(new RedeemCouponsRequest { couponCodes = new List<string> { "WELCOME" } }, Fail);

            Assert.Equal(Status.Success, redeemed.status);
            Assert.Equal(2, Cached(InventoryService.GetCachedOwnedCards)["swsh12-5_111"]);
            Assert.Equal(250, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { (CurrencyType.SoftCurrency, 150L) }, heard.incremented);
            // The difference is read back as 150, from 100 to 250.
            Assert.True(CodeCardRedemption.TryGetCurrencyDifferenceSinceRedemption(CurrencyType.SoftCurrency, out long diff, out long oldValue, out long newValue));
            Assert.Equal((150L, 100L, 250L), (diff, oldValue, newValue));

            // what the game shows for the grants
            CouponRedeemData granted = Assert.Single(redeemed.successResponse.redeemCouponResults);
            PlayerItem grantedCard = Assert.Single(granted.grantedItems);
            // The hi, lo pair maps back to the card's client ID and keeps the count.
            ItemData cardData = CodeCardRedemption.TryGetItemDataFromHiLo(grantedCard.hi, grantedCard.lo, grantedCard.count, Fail).itemData;
            Assert.Equal((ItemData.ItemType.Card, "swsh12-5_111", 2), (cardData.itemType, cardData.clientId, cardData.amount));
            ItemData currencyData = CodeCardRedemption.GetCurrencyItemData("SoftCurrency", 150);
            Assert.Equal((ItemData.ItemType.SoftCurrency, 150), (currencyData.itemType, currencyData.amount));

            // A redeemed code now verifies as Consumed. No error callback is passed here.
            VerifyResponse again = await CodeCardRedemption.VerifyCodeCards(new VerifyCouponsRequest { couponCodes = new List<string> { "WELCOME" } });
            Assert.Equal(VerifyResponse.Validation.Consumed, again.GetValidationStatus(Assert.Single(again.successResponse.couponStatuses)));
        }

        [Fact]
        public async Task InvalidCouponIsReportedAndGrantsNothing()
        {
            InProcessPlatform.Reset();
            await SetUpPlatformAsync("coupon-invalid", seed: account => InProcessPlatform.SeedWallet(account, "SoftCurrency", 100));
            Heard heard = Listen();
            // Redemption errors use the ClientNetworking ErrorResponse type, not the
            // SharedLogicUtils type that the other tests collect.
            var errors = new List<ClientNetworking.Models.ErrorResponse>();

            // The unknown code fails the whole request with Fail_ErrorResponse and one error that
            // names the code.
            RedeemResponse redeemed = await CodeCardRedemption.RedeemCodeCards(new RedeemCouponsRequest { couponCodes = new List<string> { "NOPE" } }, errors.Add);

            Assert.Equal(Status.Fail_ErrorResponse, redeemed.status);
            Assert.Contains("NOPE", Assert.Single(errors).ToString());
            Assert.Empty(Cached(InventoryService.GetCachedOwnedCards));
            Assert.Empty(heard.incremented);
            Assert.Equal(100, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            // With nothing redeemed, no currency difference is available.
            Assert.False(CodeCardRedemption.TryGetCurrencyDifferenceSinceRedemption(CurrencyType.SoftCurrency, out _, out _, out _));
        }
    }
}
