using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Config;
using MatchLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.EndGameStats;
using RainierClientSDK.source.ExpansionChallenge;
using RainierClientSDK.source.Gift;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.PlayerStats;
using RainierClientSDK.source.Prestige;
using RainierClientSDK.source.Quest;
using RainierClientSDK.source.SeasonRank;
using RainierClientSDK.source.Wallet;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;
using SharedLogicUtils.source.Logging.Implementations;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;

namespace RainierClientSDK.Tests
{
    public class ProgressionTests
    {
        private const string Card1Guid = "0b7f6a52-3c1e-4d7a-9f00-1a2b3c4d5e01";
        private const string Card2Guid = "0b7f6a52-3c1e-4d7a-9f00-1a2b3c4d5e02";

        // The services the progression facades take, made and handed over as PlatformRainierClient.Setup does on a stage.
        private sealed class Joined
        {
            public IClient client;
            public WalletService wallet;
            public OwnedItemsHelper ownedItems;
        }

        private static async Task<Joined> JoinAsync(string installId)
        {
            SeedCardSetDocuments();
            TestPlatform.Services services = await TestPlatform.CreateServicesAsync(installId, TestPlatform.NewTempDirectory());

            Quest.Setup(services.serviceQuery, services.wallet, services.featureFlags);
            Prestige.Setup(services.serviceQuery, services.wallet);
            ExpansionChallenge.Setup(services.serviceQuery, services.configLoader, services.compendiumLoader, services.commerceService, services.ownedItems);
            PlayerStats.Setup(services.serviceQuery, services.wallet);
            await Gift.Setup(services.serviceQuery, services.ownedItems);

            return new Joined { client = services.client, wallet = services.wallet, ownedItems = services.ownedItems };
        }

        // One card set "s1" with two cards, and one deck definition document.
        private static void SeedCardSetDocuments()
        {
            SetDocument("set-manifest_0.0", "manifest", new { sets = new[] { "s1" } });
            SetDocument("s1-compendium_0.0", "compendium", new Dictionary<string, string> { ["card-1"] = Card1Guid, ["card-2"] = Card2Guid });
            SetDocument("deck-definition-manifest_0.0", "decks", new { s1 = new[] { "s1-decks_0.0" } });
        }

        private static void SetDocument(string docId, string key, object value)
        {
            InProcessPlatform.SetConfigDocument(docId, new Dictionary<string, ConfigDocumentValue>
            {
                [key] = new ConfigDocumentValue { contentType = "application/json", contentString = JsonConvert.SerializeObject(value) }
            });
        }

        private static Dictionary<string, int> OwnedCards(Joined joined)
        {
            Dictionary<string, int> cards = null;
            joined.ownedItems.GetCachedCards(ref cards);
            return cards;
        }

        private static void Fail(ErrorResponse error)
        {
            Assert.Fail(error.ToString());
        }

        private static JObject Ok()
        {
            return new JObject { ["error"] = 0, ["message"] = "" };
        }

        private static JObject Refused(int error, string message)
        {
            return new JObject { ["error"] = error, ["message"] = message };
        }

        private static JArray Slots(IEnumerable<string> activeQuestIds)
        {
            return new JArray(activeQuestIds.Select(id => new JObject { ["quests"] = new JArray(new JObject { ["id"] = id }) }));
        }

        // Quests: two slots; completing the active quest of a slot pays its reward and puts the next quest in its place.
        private static List<string> RegisterQuestServer()
        {
            var active = new List<string> { "win-3", "play-5" };
            var rewards = new Dictionary<string, long> { ["win-3"] = 50, ["play-5"] = 20 };
            InProcessPlatform.RegisterQueryHandler("quest-setup-get-active-quests", json =>
            {
                JObject answer = Ok();
                answer["questSlotDefinitions"] = Slots(active);
                return answer.ToString();
            });
            InProcessPlatform.RegisterQueryHandler("quest-setup-complete", json =>
            {
                string id = (string)JObject.Parse(json)["questEntryId"];
                int slot = active.IndexOf(id);
                if (slot < 0)
                {
                    return Refused(42070, $"quest '{id}' is not active").ToString();
                }
                active[slot] = id + "-next";
                JObject answer = Ok();
                answer["status"] = 0;
                answer["currencyGranted"] = new JObject { ["SoftCurrency"] = rewards[id] };
                answer["questSlotDefinitions"] = Slots(active);
                return answer.ToString();
            });
            return active;
        }

        [Fact]
        public async Task QuestSlotsAreReadThenACompletedQuestPaysIntoTheWallet()
        {
            InProcessPlatform.Reset();
            RegisterQuestServer();
            Joined joined = await JoinAsync("progression-quest");
            InProcessPlatform.SeedWallet(joined.client.AccountId, "SoftCurrency", 100);
            await joined.wallet.GetCurrencyAsync(Fail);

            var read = await Quest.GetActiveQuestSlotsAsync(Fail);
            var completed = await Quest.CompleteQuestAsync("win-3", ActionGroupType.None, Fail);

            Assert.Equal(new[] { "win-3", "play-5" }, read.updatedQuestSlots.Select(s => s.quests[0].id));
            Assert.Equal(CompleteQuestResponse.Status.Success, completed.status);
            Assert.Equal(150, joined.wallet.currency[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { "win-3-next", "play-5" }, Quest.GetCachedQuestSlots().Select(s => s.quests[0].id));
        }

        [Fact]
        public async Task AQuestTheServerRefusesLeavesWalletAndSlotsAndReachesOnError()
        {
            InProcessPlatform.Reset();
            RegisterQuestServer();
            Joined joined = await JoinAsync("progression-quest-refused");
            InProcessPlatform.SeedWallet(joined.client.AccountId, "SoftCurrency", 100);
            await joined.wallet.GetCurrencyAsync(Fail);
            await Quest.GetActiveQuestSlotsAsync(Fail);
            var errors = new List<ErrorResponse>();

            var completed = await Quest.CompleteQuestAsync("not-active", ActionGroupType.None, errors.Add);

            Assert.Equal(CompleteQuestResponse.Status.QueryError, completed.status);
            Assert.Equal("quest 'not-active' is not active", completed.message);
            Assert.Equal(42070, Assert.Single(errors).FirstError.code);
            Assert.Equal(100, joined.wallet.currency[CurrencyType.SoftCurrency]);
            Assert.Equal(new[] { "win-3", "play-5" }, Quest.GetCachedQuestSlots().Select(s => s.quests[0].id));
        }

        // Prestige: level 3 with level 4 pending; finalizing makes the pending level current and pays 100 a level gained.
        private static void RegisterPrestigeServer()
        {
            uint level = 3, pendingLevel = 4;
            JObject Info()
            {
                JObject answer = Ok();
                answer["CurrentLevel"] = level;
                answer["PendingLevel"] = pendingLevel;
                answer["TotalExperience"] = 100 * pendingLevel;
                return answer;
            }
            InProcessPlatform.RegisterQueryHandler("prestige-setup-get-info", json => Info().ToString());
            InProcessPlatform.RegisterQueryHandler("prestige-finalize-prestige-update", json =>
            {
                uint gained = pendingLevel - level;
                level = pendingLevel;
                JObject answer = Info();
                answer["currencyGranted"] = new JObject { ["SoftCurrency"] = 100 * gained };
                answer["NewRewards"] = new JObject { [level.ToString()] = new JArray(new JObject { ["itemId"] = "card-1", ["amount"] = 1 }) };
                return answer.ToString();
            });
        }

        [Fact]
        public async Task PrestigeInfoIsReadThenFinalizingPaysTheLevelsGained()
        {
            InProcessPlatform.Reset();
            RegisterPrestigeServer();
            Joined joined = await JoinAsync("progression-prestige");

            PrestigeQuery.PrestigeInfo info = await Prestige.GetPrestigeInfoAsync(Fail, forceUpdate: true);
            PrestigeQuery.PrestigeInfo finalized = await Prestige.FinalizeClaimPrestigeInfoAsync(ActionGroupType.None, Fail);

            Assert.Equal((3u, 4u), (info.CurrentLevel, info.PendingLevel));
            Assert.Equal((4u, 4u), (finalized.CurrentLevel, finalized.PendingLevel));
            Assert.Equal(4u, Prestige.GetCachedInfo().CurrentLevel);
            Assert.Equal(100, joined.wallet.currency[CurrencyType.SoftCurrency]);
        }

        [Fact]
        public async Task AFailedPrestigeQueryReachesOnErrorAndKeepsTheCache()
        {
            InProcessPlatform.Reset();
            InProcessPlatform.RegisterQueryHandler("prestige-setup-get-info", json =>
            {
                JObject answer = Ok();
                answer["CurrentLevel"] = 3;
                return answer.ToString();
            });
            Joined joined = await JoinAsync("progression-prestige-failed");
            await Prestige.GetPrestigeInfoAsync(Fail, forceUpdate: true);
            var errors = new List<ErrorResponse>();

            // no handler answers the finalize query
            PrestigeQuery.PrestigeInfo finalized = await Prestige.FinalizeClaimPrestigeInfoAsync(ActionGroupType.None, errors.Add);

            Assert.Equal(3u, finalized.CurrentLevel);
            Assert.Contains(errors, e => e.FirstError.code == 50000);
            Assert.Equal(42027, errors.Last().FirstError.code);
            Assert.False(joined.wallet.currency.ContainsKey(CurrencyType.SoftCurrency));
        }

        // Expansion challenge: the player is at level 3 of "expansion-1"; each tier's free reward can be redeemed once
        // the tier is reached, and only once. Returns the contexts of the redeem requests.
        private static List<JObject> RegisterExpansionServer(bool hasChallengePass = false)
        {
            var redeemRequests = new List<JObject>();
            var redeemed = new HashSet<int>();
            var freeRewards = new Dictionary<int, Dictionary<string, long>>
            {
                [2] = new Dictionary<string, long> { ["card-2"] = 3 },
                [5] = new Dictionary<string, long> { ["card-1"] = 1 }
            };
            JObject Profile()
            {
                JObject answer = Ok();
                answer["profileData"] = new JObject
                {
                    ["currentExpansionChallengeId"] = "expansion-1",
                    ["currentLevel"] = 3,
                    ["expansionChallengeTotalXP"] = 250,
                    ["hasChallengePass"] = hasChallengePass,
                    ["xpPerLevel"] = 100
                };
                return answer;
            }
            InProcessPlatform.RegisterQueryHandler("get-expansion-challenge-profile", json => Profile().ToString());
            InProcessPlatform.RegisterQueryHandler("redeem-expansion-tier-item-step1", json =>
            {
                JObject context = JObject.Parse(json);
                redeemRequests.Add(context);
                int tier = (int)context["intValue"];
                if (tier > 3)
                {
                    return Refused(42069, $"tier {tier} is not reached").ToString();
                }
                if (!redeemed.Add(tier))
                {
                    return Refused(42068, $"tier {tier} is already redeemed").ToString();
                }
                JObject answer = Profile();
                answer["grantedData"] = JObject.FromObject(freeRewards[tier]);
                return answer.ToString();
            });
            return redeemRequests;
        }

        [Fact]
        public async Task ExpansionProfileIsReadThenATierRewardLandsInOwnedItems()
        {
            InProcessPlatform.Reset();
            List<JObject> redeemRequests = RegisterExpansionServer();
            Joined joined = await JoinAsync("progression-expansion");

            var profile = await ExpansionChallenge.GetExpansionChallengeProfileData(Fail);
            var redeemed = await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 2, TierRewardType.FREE, Fail);

            Assert.Equal(("expansion-1", 3), (profile.profileData.currentExpansionChallengeId, profile.profileData.currentLevel));
            Assert.Equal(RedeemExpansionResult.Status.Success, redeemed.status);
            ItemData item = Assert.Single(redeemed.redeemedItemData);
            Assert.Equal(("card-2", 3, ItemData.ItemType.Card, Card2Guid), (item.clientId, item.amount, item.itemType, item.serviceId));
            Assert.Equal(3, OwnedCards(joined)["card-2"]);
            // the request names the card sets and deck definitions read from config
            Assert.Equal(new[] { "s1" }, redeemRequests[0]["cardSets"].ToObject<string[]>());
            Assert.Equal(new[] { "s1-decks_0.0" }, redeemRequests[0]["deckDefinitionConfigs"].ToObject<string[]>());
        }

        [Fact]
        public async Task ATierRewardAlreadyRedeemedOrNotReachedIsNotGranted()
        {
            InProcessPlatform.Reset();
            RegisterExpansionServer();
            Joined joined = await JoinAsync("progression-expansion-refused");
            await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 2, TierRewardType.FREE, Fail);
            var errors = new List<ErrorResponse>();

            var again = await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 2, TierRewardType.FREE, errors.Add);
            var notReached = await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 5, TierRewardType.FREE, errors.Add);

            Assert.Equal(RedeemExpansionResult.Status.AlreadyRedeemed, again.status);
            Assert.Equal(RedeemExpansionResult.Status.CouldNotRedeem, notReached.status);
            Assert.Empty(again.redeemedItemData);
            Assert.Equal(new[] { 42068, 42069 }, errors.Select(e => e.FirstError.code));
            Assert.Equal(3, OwnedCards(joined)["card-2"]);
            Assert.False(OwnedCards(joined).ContainsKey("card-1"));
        }

        [Fact]
        public async Task TheProPassIsBoughtThroughTheShopOnceTheWalletCoversIt()
        {
            InProcessPlatform.Reset();
            RegisterExpansionServer();
            SetDocument("expansion-1", "data", new ExpansionChallengeData
            {
                expansionId = "expansion-1",
                expansionPassItemId = "pro-pass",
                expansionPassPlusItemId = "pro-pass-plus",
                tierUnlockItemId = "tier-unlock",
                maxFreeTierLevel = 10,
                expansionTiers = new List<Dictionary<string, int>>()
            });
            InProcessPlatform.AddShopOffering(new ShopOfferingInfo
            {
                shopOfferingId = "pro-pass",
                offerStartsOn = DateTime.UtcNow.AddDays(-1),
                offerEndsOn = DateTime.UtcNow.AddDays(1),
                priceData = "{\"HardCurrency\":\"500\"}"
            });
            Joined joined = await JoinAsync("progression-pro-pass");
            InProcessPlatform.SeedWallet(joined.client.AccountId, "HardCurrency", 300);

            var tooPoor = await ExpansionChallenge.PurchaseProExpansionPass(Fail, false, ActionGroupType.None);
            InProcessPlatform.SeedWallet(joined.client.AccountId, "HardCurrency", 800);
            var bought = await ExpansionChallenge.PurchaseProExpansionPass(Fail, false, ActionGroupType.None);

            Assert.Equal(PurchaseProExpansionResult.Status.InsufficientFunds, tooPoor.status);
            Assert.Equal(200, tooPoor.missingFunds[CurrencyType.HardCurrency]);
            Assert.Equal(PurchaseProExpansionResult.Status.Success, bought.status);
            Assert.Equal(300, (await joined.wallet.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
        }

        [Fact]
        public async Task PendingMatchCurrencyIsClaimedIntoTheWalletAndStatsAreReadPerMode()
        {
            InProcessPlatform.Reset();
            int pending = 30;
            var winsByMode = new Dictionary<(GameplayType, GameMode), long>
            {
                [(GameplayType.FreeMatch, GameMode.Constructed)] = 7,
                [(GameplayType.FreeMatch, GameMode.Ranked)] = 2
            };
            InProcessPlatform.RegisterQueryHandler("view-pending-match-currency", json => pending.ToString());
            InProcessPlatform.RegisterQueryHandler("grant-pending-stats-currency", json =>
            {
                int granted = pending;
                pending = 0;
                return granted.ToString();
            });
            InProcessPlatform.RegisterQueryHandler("read-player-stats", json =>
            {
                JObject context = JObject.Parse(json);
                var mode = ((GameplayType)(int)context["gameplayType"], (GameMode)(int)context["gameMode"]);
                JObject answer = Ok();
                answer["trackedStats"] = new JObject { ["statistics"] = new JObject { ["wins"] = winsByMode[mode] } };
                return answer.ToString();
            });
            Joined joined = await JoinAsync("progression-stats");

            int seen = await PlayerStats.GetPendingMatchCurrencyAsync(Fail);
            int claimed = await PlayerStats.FinalizeClaimPendingSoftCurrencyAsync(ActionGroupType.None, Fail);
            int left = await PlayerStats.GetPendingMatchCurrencyAsync(Fail);
            var stats = await PlayerStats.GetPlayerStatsAsync(GameplayType.FreeMatch, GameMode.Constructed, Fail);

            Assert.Equal((30, 30, 0), (seen, claimed, left));
            Assert.Equal(30, joined.wallet.currency[CurrencyType.SoftCurrency]);
            Assert.Equal(7, stats.statistics["wins"]);
        }

        [Fact]
        public async Task AClaimedGiftLandsInOwnedItemsAndIsMarkedClaimed()
        {
            InProcessPlatform.Reset();
            var claimed = new List<string> { "launch-gift" };
            var giftItems = new Dictionary<string, ItemData[]>
            {
                ["welcome"] = new[] { new ItemData { clientId = "card-1", amount = 2, itemType = ItemData.ItemType.Card } }
            };
            InProcessPlatform.RegisterQueryHandler("gift-setup-claim-v-1-0", json =>
            {
                string gift = (string)JObject.Parse(json)["gift"];
                if (claimed.Contains(gift))
                {
                    return Refused(42071, $"gift '{gift}' is already claimed").ToString();
                }
                claimed.Add(gift);
                JObject answer = Ok();
                answer["gifts_V_1_0"] = JArray.FromObject(giftItems[gift]);
                answer["claimedGifts_V_1_0"] = JArray.FromObject(claimed);
                return answer.ToString();
            });
            Joined joined = await JoinAsync("progression-gift");
            InProcessPlatform.SetProfileData(joined.client.AccountId, "gifts", "{\"claimedGiftValues_V_1_0\":[\"launch-gift\"]}");

            await Gift.UpdateGiftInfoAsync(Fail);
            var before = Gift.claimedGifts_V_1_0.ToList();
            var gifts = await Gift.ClaimGiftsAsync("welcome", ActionGroupType.None, Fail);

            Assert.Equal(new[] { "launch-gift" }, before);
            Assert.Equal(("card-1", 2), (Assert.Single(gifts).clientId, gifts[0].amount));
            Assert.Equal(2, OwnedCards(joined)["card-1"]);
            Assert.Equal(new[] { "launch-gift", "welcome" }, Gift.claimedGifts_V_1_0);
        }

        [Fact]
        public async Task EndGameStatsRefreshPrestigeAndSeasonRankAsTheSetUpJoinsThem()
        {
            InProcessPlatform.Reset();
            uint prestigeLevel = 1, seasonExp = 0;
            InProcessPlatform.RegisterQueryHandler("end-game-stats-get-active-match-id", json => JsonConvert.SerializeObject("match-7"));
            InProcessPlatform.RegisterQueryHandler("end-game-stats-get-stats", json =>
            {
                JObject answer = Ok();
                answer["message"] = "stats of " + (string)JObject.Parse(json)["matchID"];
                return answer.ToString();
            });
            InProcessPlatform.RegisterQueryHandler("prestige-setup-get-info", json =>
            {
                JObject answer = Ok();
                answer["CurrentLevel"] = prestigeLevel;
                return answer.ToString();
            });
            InProcessPlatform.RegisterQueryHandler("season-rank-get-season-rank-info", json =>
            {
                JObject answer = Ok();
                answer["exp"] = seasonExp;
                return answer.ToString();
            });
            var handler = new ClientHandler(new PlatformRainierClient());
            // the set-up's other services report what the stand-in platform lacks (feature flags, card sets...): not this test's concern
            await handler.Setup(false, "progression-end-game", null, (success, message) => { }, status => { }, log => { }, null,
                new ClientSetupContext("group", "1.0", "1.0", "tests"), new InProcessStage(), "region", TestPlatform.NewTempDirectory(),
                new InventoryConfig(), "idfv", "en", 1, "sku", "device", "type", "os", "session", new MatchMakerTimerSettings(), new NullLogger(),
                onError: error => { });
            // the match just played raised both
            prestigeLevel = 2;
            seasonExp = 1200;

            string matchID = await EndGameStats.GetActiveMatchIDAsync(Fail);
            EndGameStatsResponse stats = await EndGameStats.GetEndGameStatsAsync(matchID, Fail);
            handler.Disconnect();

            Assert.Equal("stats of match-7", stats.message);
            Assert.Equal(2u, Prestige.GetCachedInfo().CurrentLevel);
            Assert.Equal(1200u, SeasonRank.exp);
        }
    }
}
