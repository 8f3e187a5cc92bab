using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using ClientNetworking.Models.Config;
using Newtonsoft.Json;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.CodeCardRedemption;
using RainierClientSDK.source.CodeCardRedemption.DataTypes;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Logging.Implementations;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;

namespace RainierClientSDK.Tests
{
    public class EconomyTests
    {
        private const string CardGuid = "5d0c3a9e-7b1f-4c2d-8e6a-0f1e2d3c4b01";
        private const string BoosterGuid = "5d0c3a9e-7b1f-4c2d-8e6a-0f1e2d3c4b02";

        // What the Commerce facade's callbacks told the game.
        private sealed class Heard
        {
            public readonly List<(CurrencyType, long)> incremented = new List<(CurrencyType, long)>();
            public readonly List<(CurrencyType, long)> decremented = new List<(CurrencyType, long)>();
            public int updated;
            public List<RainierShopOffering> purchased;
        }

        private static Heard Listen()
        {
            var heard = new Heard();
            Commerce.OnCurrencyIncremented = (type, amount) => heard.incremented.Add((type, amount));
            Commerce.OnCurrencyDecremented = (type, amount) => heard.decremented.Add((type, amount));
            Commerce.OnCurrencyUpdated = currency => heard.updated++;
            Commerce.OnPurchaseSuccess = offerings => heard.purchased = offerings.ToList();
            return heard;
        }

        // The platform set-up's services handed to Commerce and CodeCardRedemption as PlatformRainierClient.Setup does.
        private static async Task<TestPlatform.Services> JoinAsync(string installId, string localStorageDirectory = null)
        {
            TestPlatform.Services services = await TestPlatform.CreateServicesAsync(installId, localStorageDirectory ?? TestPlatform.NewTempDirectory());
            await Commerce.Setup(services.commerceService, services.wallet, services.ownedItems);
            await Commerce.GetShopOfferingsAsync(Fail);
            CodeCardRedemption.Setup(services.codeCardRedemptionService, services.wallet, services.configLoader, services.compendiumLoader);
            return services;
        }

        // One card set with one card, and a booster compendium with one booster.
        private static void SeedCompendiums()
        {
            SetDocument("set-manifest_0.0", "manifest", new { sets = new[] { "s1" } });
            SetDocument("s1-compendium_0.0", "compendium", new Dictionary<string, string> { ["card-1"] = CardGuid });
            SetDocument("booster-compendium_0.0", "compendium", new Dictionary<string, string> { ["booster-1"] = BoosterGuid });
        }

        private static void SetDocument(string docId, string key, object value)
        {
            InProcessPlatform.SetConfigDocument(docId, new Dictionary<string, ConfigDocumentValue>
            {
                [key] = new ConfigDocumentValue { contentType = "application/json", contentString = JsonConvert.SerializeObject(value) }
            });
        }

        private static void AddOffering(string id, long hardCurrencyPrice, bool limited = false, int limitCount = 0)
        {
            InProcessPlatform.AddShopOffering(new ShopOfferingInfo
            {
                shopOfferingId = id,
                name = id,
                offerStartsOn = DateTime.UtcNow.AddDays(-1),
                offerEndsOn = DateTime.UtcNow.AddDays(1),
                limited = limited,
                limitCount = limitCount,
                priceData = JsonConvert.SerializeObject(new Dictionary<string, string> { ["HardCurrency"] = hardCurrencyPrice.ToString() }),
                offeringData = JsonConvert.SerializeObject(new { items = new Dictionary<string, int> { [BoosterGuid] = 3 } })
            });
        }

        private static Dictionary<string, int> Boosters(TestPlatform.Services services)
        {
            Dictionary<string, int> boosters = null;
            services.ownedItems.GetCachedBoosters(ref boosters);
            return boosters;
        }

        private static Dictionary<string, int> Cards(TestPlatform.Services services)
        {
            Dictionary<string, int> cards = null;
            services.ownedItems.GetCachedCards(ref cards);
            return cards;
        }

        private static async Task<Dictionary<string, int>> PurchaseCountsAsync(params string[] offeringIds)
        {
            BatchPurchaseCountsResponse counts = await Commerce.CommerceService.Commerce.GetPurchaseCountsAsync(
                new BatchPurchaseCountsRequest { shopOfferingIds = offeringIds.ToList() }, Fail);
            return counts.purchaseCounts.ToDictionary(c => c.shopOfferingId, c => c.purchaseCount);
        }

        private static void Fail(ErrorResponse error)
        {
            Assert.Fail(error.ToString());
        }

        // Wallet

        [Fact]
        public async Task PlatformWalletIsCachedAndFollowsThePlatformWithCallbacks()
        {
            InProcessPlatform.Reset();
            string account = InProcessPlatform.RegisterAccount("wallet");
            InProcessPlatform.SeedWallet(account, "HardCurrency", 500);
            InProcessPlatform.SeedWallet(account, "SoftCurrency", 200);
            await JoinAsync("wallet");

            Assert.Equal(500, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(200, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);

            InProcessPlatform.SeedWallet(account, "HardCurrency", 400);
            InProcessPlatform.SeedWallet(account, "SoftCurrency", 260);
            Heard heard = Listen();
            Assert.Equal(500, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);

            var currency = await Commerce.GetCurrencyAsync(Fail);

            Assert.Equal(400, currency[CurrencyType.HardCurrency]);
            Assert.Equal(260, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { (CurrencyType.SoftCurrency, 60L) }, heard.incremented);
            Assert.Equal(new[] { (CurrencyType.HardCurrency, -100L) }, heard.decremented);
            Assert.Equal(1, heard.updated);
        }

        [Fact]
        public async Task DustSparkBecomesSoftCurrencyOnlyWhenTheConversionFlagIsOn()
        {
            InProcessPlatform.Reset();
            const long dustSpark = 30;
            int conversions = 0;
            // the server converts the account's dust sparks at 10 soft currency each and answers the amount granted
            InProcessPlatform.RegisterQueryHandler("inventory-setup-convert-softcurrency", context =>
            {
                conversions++;
                return JsonConvert.SerializeObject(dustSpark * 10);
            });
            foreach (string installId in new[] { "flag-off", "flag-on" })
            {
                string account = InProcessPlatform.RegisterAccount(installId);
                InProcessPlatform.SeedWallet(account, "SoftCurrency", 100);
                InProcessPlatform.SeedWallet(account, "DustSpark", dustSpark);
            }

            await JoinAsync("flag-off");
            Assert.Equal(100, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(dustSpark, Commerce.GetCachedCurrency()[CurrencyType.DustSpark]);
            Assert.Equal(0, conversions);

            SetDocument("feature-flags_0.0", "flags", new Dictionary<string, bool> { ["ConvertSoftCurrencyToHardCurrency"] = true });
            await JoinAsync("flag-on");
            Assert.Equal(400, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(0, Commerce.GetCachedCurrency()[CurrencyType.DustSpark]);
            Assert.Equal(1, conversions);
        }

        // Shop

        [Fact]
        public async Task PlatformPurchaseIsPaidFromTheWalletAndGrantsItsItems()
        {
            InProcessPlatform.Reset();
            SeedCompendiums();
            AddOffering("booster-bundle", 100);
            string account = InProcessPlatform.RegisterAccount("purchase");
            InProcessPlatform.SeedWallet(account, "HardCurrency", 500);
            TestPlatform.Services services = await JoinAsync("purchase");
            Heard heard = Listen();

            Assert.True(Commerce.TryGetCachedShopOffering("booster-bundle", out RainierShopOffering offering));
            Assert.Equal("100", offering.PriceEntry[CurrencyType.HardCurrency]);
            Assert.Single(Commerce.GetCachedShopOfferings());

            RainierPurchaseShopOfferingsResponse result = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["booster-bundle"] = 2 }, ActionGroupType.None, Fail);

            Assert.Equal("PAID", result.purchaseStatus);
            Assert.Equal(300, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(new[] { (CurrencyType.HardCurrency, -200L) }, heard.decremented);
            Assert.Equal(6, Boosters(services)["booster-1"]);
            Assert.Equal(2, Assert.Single(heard.purchased).quantity);
            // the platform took the same
            Assert.Equal(300, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Equal(2, (await PurchaseCountsAsync("booster-bundle"))["booster-bundle"]);
        }

        [Fact]
        public async Task RefusedPurchasesLeaveWalletItemsAndCountsAlone()
        {
            InProcessPlatform.Reset();
            SeedCompendiums();
            AddOffering("booster-bundle", 100);
            AddOffering("limited-bundle", 10, limited: true, limitCount: 1);
            string account = InProcessPlatform.RegisterAccount("refused");
            InProcessPlatform.SeedWallet(account, "HardCurrency", 150);
            TestPlatform.Services services = await JoinAsync("refused");
            Heard heard = Listen();
            var errors = new List<ErrorResponse>();

            // not in the shop: refused before it is sent
            RainierPurchaseShopOfferingsResponse unknown = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["gone"] = 1 }, ActionGroupType.None, errors.Add);
            Assert.Equal("DENIED", unknown.purchaseStatus);
            Assert.Equal(42033, Assert.Single(errors).errors[0].code);

            RainierPurchaseShopOfferingsResponse tooDear = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["booster-bundle"] = 2 }, ActionGroupType.None, Fail);
            Assert.Equal("INSUFFICIENT_FUNDS", tooDear.purchaseStatus);
            Assert.Equal(50, tooDear.missingFunds[CurrencyType.HardCurrency]);

            RainierPurchaseShopOfferingsResponse overLimit = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["limited-bundle"] = 2 }, ActionGroupType.None, Fail);
            Assert.Equal("DENIED", overLimit.purchaseStatus);
            Assert.Equal(new[] { "limited-bundle" }, overLimit.invalidShopOfferings);

            Assert.Null(heard.purchased);
            Assert.Empty(heard.decremented);
            Assert.Equal(150, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Empty(Boosters(services));
            Assert.Equal(150, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Empty(await PurchaseCountsAsync("booster-bundle", "limited-bundle"));
        }

        // A purchase still in progress when its retries run out keeps its idempotency key on disk; the next session
        // polls its invoice, keeps the key while it is open, and buying the same again reuses it: paid once.
        [Fact]
        public async Task PurchaseInProgressIsPaidOnceAfterARestart()
        {
            InProcessPlatform.Reset();
            SeedCompendiums();
            AddOffering("booster-bundle", 100);
            string account = InProcessPlatform.RegisterAccount("restart");
            InProcessPlatform.SeedWallet(account, "HardCurrency", 500);
            string localStorageDirectory = TestPlatform.NewTempDirectory();
            TestPlatform.Services first = await JoinAsync("restart", localStorageDirectory);
            Heard heard = Listen();
            var bundle = new Dictionary<string, int> { ["booster-bundle"] = 1 };

            InProcessPlatform.HoldPurchases(true);
            RainierPurchaseShopOfferingsResponse unsettled = await Commerce.PurchaseAsync(bundle, ActionGroupType.None, Fail);

            Assert.Equal("InProgress", unsettled.purchaseStatus);
            Assert.Null(heard.purchased);
            Assert.Equal(500, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Empty(Boosters(first));

            TestPlatform.Services second = await JoinAsync("restart", localStorageDirectory);
            InProcessPlatform.HoldPurchases(false);
            RainierPurchaseShopOfferingsResponse settled = await Commerce.PurchaseAsync(bundle, ActionGroupType.None, Fail);

            Assert.Equal("PAID", settled.purchaseStatus);
            Assert.Equal(400, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(3, Boosters(second)["booster-1"]);
            Assert.Equal(400, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Equal(1, (await PurchaseCountsAsync("booster-bundle"))["booster-bundle"]);

            // settled, the key is gone: the next purchase is a new one
            await Commerce.PurchaseAsync(bundle, ActionGroupType.None, Fail);
            Assert.Equal(300, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
            Assert.Equal(2, (await PurchaseCountsAsync("booster-bundle"))["booster-bundle"]);
        }

        [Fact]
        public async Task LocalMockSetUpSellsTheShippedOfferingsFromTheMockWallet()
        {
            var handler = new ClientHandler(new LocalRainierClient());
            await handler.Setup(true, "economy-mock", null, null, null, null, null, new ClientSetupContext("tests", "1.0", "1.0", ""),
                null, "local", TestPlatform.NewTempDirectory(), new InventoryConfig(), "idfv", "en", 0, "sku",
                "device", "type", "os", "session", new MatchMakerTimerSettings(), new NullLogger(), null, Fail);
            Heard heard = Listen();

            Assert.Equal(99999, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(new[] { "energy-refill", "soft-currency-pack" }, Commerce.GetCachedShopOfferings().Keys.OrderBy(id => id));

            RainierPurchaseShopOfferingsResponse result = await Commerce.PurchaseAsync(new Dictionary<string, int> { ["soft-currency-pack"] = 1 }, ActionGroupType.None, Fail);

            Assert.Equal("PAID", result.purchaseStatus);
            Assert.Equal(99899, Commerce.GetCachedCurrency()[CurrencyType.HardCurrency]);
            Assert.Equal(100999, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { (CurrencyType.SoftCurrency, 1000L) }, heard.incremented);
            Assert.Equal(new[] { (CurrencyType.HardCurrency, -100L) }, heard.decremented);
            Assert.Equal("soft-currency-pack", Assert.Single(heard.purchased).shopOfferingId);
            Assert.Equal(1, (await PurchaseCountsAsync("soft-currency-pack"))["soft-currency-pack"]);
            handler.Disconnect();
        }

        // Code cards

        [Fact]
        public async Task CouponIsVerifiedThenRedeemedIntoTheCaches()
        {
            InProcessPlatform.Reset();
            SeedCompendiums();
            CountedItem card = InventoryServiceUtils.GuidToCountedItem(CardGuid, 2);
            InProcessPlatform.AddCoupon("WELCOME", new CouponRedeemData
            {
                grantedItems = new List<PlayerItem> { new PlayerItem { hi = card.hi, lo = card.lo, count = card.count } },
                grantedCurrency = new List<PlayerCurrency> { new PlayerCurrency { name = "SoftCurrency", count = 150 } }
            });
            string account = InProcessPlatform.RegisterAccount("coupon");
            InProcessPlatform.SeedWallet(account, "SoftCurrency", 100);
            TestPlatform.Services services = await JoinAsync("coupon");
            Heard heard = Listen();

            VerifyResponse verified = await CodeCardRedemption.VerifyCodeCards(new VerifyCouponsRequest { couponCodes = new List<string> { "WELCOME", "NOPE" } }, error => Assert.Fail(error.ToString()));

            Assert.Equal(Status.Success, verified.status);
            Assert.Equal(new[] { VerifyResponse.Validation.Valid, VerifyResponse.Validation.Invalid }, verified.successResponse.couponStatuses.Select(verified.GetValidationStatus));

            RedeemResponse redeemed = await CodeCardRedemption.RedeemCodeCards(new RedeemCouponsRequest { couponCodes = new List<string> { "WELCOME" } }, error => Assert.Fail(error.ToString()));

            Assert.Equal(Status.Success, redeemed.status);
            Assert.Equal(2, Cards(services)["card-1"]);
            Assert.Equal(250, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { (CurrencyType.SoftCurrency, 150L) }, heard.incremented);
            Assert.True(CodeCardRedemption.TryGetCurrencyDifferenceSinceRedemption(CurrencyType.SoftCurrency, out long diff, out long oldValue, out long newValue));
            Assert.Equal((150L, 100L, 250L), (diff, oldValue, newValue));

            // what the game shows for the grants
            CouponRedeemData granted = Assert.Single(redeemed.successResponse.redeemCouponResults);
            PlayerItem grantedCard = Assert.Single(granted.grantedItems);
            ItemData cardData = CodeCardRedemption.TryGetItemDataFromHiLo(grantedCard.hi, grantedCard.lo, grantedCard.count, Fail).itemData;
            Assert.Equal((ItemData.ItemType.Card, "card-1", 2), (cardData.itemType, cardData.clientId, cardData.amount));
            ItemData currencyData = CodeCardRedemption.GetCurrencyItemData("SoftCurrency", 150);
            Assert.Equal((ItemData.ItemType.SoftCurrency, 150), (currencyData.itemType, currencyData.amount));

            VerifyResponse again = await CodeCardRedemption.VerifyCodeCards(new VerifyCouponsRequest { couponCodes = new List<string> { "WELCOME" } });
            Assert.Equal(VerifyResponse.Validation.Consumed, again.GetValidationStatus(Assert.Single(again.successResponse.couponStatuses)));
        }

        [Fact]
        public async Task InvalidCouponIsReportedAndGrantsNothing()
        {
            InProcessPlatform.Reset();
            SeedCompendiums();
            string account = InProcessPlatform.RegisterAccount("coupon-invalid");
            InProcessPlatform.SeedWallet(account, "SoftCurrency", 100);
            TestPlatform.Services services = await JoinAsync("coupon-invalid");
            Heard heard = Listen();
            var errors = new List<ClientNetworking.Models.ErrorResponse>();

            RedeemResponse redeemed = await CodeCardRedemption.RedeemCodeCards(new RedeemCouponsRequest { couponCodes = new List<string> { "NOPE" } }, errors.Add);

            Assert.Equal(Status.Fail_ErrorResponse, redeemed.status);
            Assert.Contains("NOPE", Assert.Single(errors).ToString());
            Assert.Empty(Cards(services));
            Assert.Empty(heard.incremented);
            Assert.Equal(100, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.False(CodeCardRedemption.TryGetCurrencyDifferenceSinceRedemption(CurrencyType.SoftCurrency, out _, out _, out _));
        }
    }
}
