/*
 * Tests for the client's progression services (quests, prestige, expansion challenge, player
 * stats, gifts and end-game stats), run against an in-process platform that stands in for the
 * server. Each test first calls Reset, then registers query handlers whose captured local state
 * (lists, sets, counters) plays the server side, then runs SetUpPlatformAsync, optionally seeding
 * wallet or profile data. The test then calls the client APIs and checks three things: the
 * returned responses, the client's cached state, and wallet balances or owned cards. Refusals come
 * back through small JSON envelopes whose error codes the tests expect to reach the onError
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Commerce;
using MatchLogic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.EndGameStats;
using RainierClientSDK.source.ExpansionChallenge;
using RainierClientSDK.source.Gift;
using RainierClientSDK.source.PlayerStats;
using RainierClientSDK.source.Prestige;
using RainierClientSDK.source.Quest;
using RainierClientSDK.source.SeasonRank;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.DataTypes.ExpansionChallenge;
using SharedLogicUtils.source.DataTypes.Prestige;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // Quests, prestige, expansion challenge, player stats, gifts and end-game stats after the platform set-up.
    public class ProgressionTests
    {
        /// <summary>
        /// Card id to owned count as the client currently holds it; tests index it by card id such
        /// as "ec_4".
        /// </summary>
        private static Dictionary<string, int> OwnedCards() => Cached(InventoryService.GetCachedOwnedCards);

        /// <summary>
        /// Reads the balance from GetCachedCurrency rather than asking the platform, so it shows
        /// what the client has taken in from earlier responses.
        /// </summary>
        private static long Wallet(CurrencyType currency) => Commerce.GetCachedCurrency()[currency];

        /// <summary>
        /// Success envelope with error 0 and an empty message; handlers add their payload fields to
        /// it.
        /// </summary>
        private static JObject Ok()
        {
            return new JObject { ["error"] = 0, ["message"] = "" };
        }

        /// <summary>
        /// Failure envelope; the tests expect the code to arrive as FirstError.code in onError and
        /// the message to be copied into the response.
        /// </summary>
        private static JObject Refused(int error, string message)
        {
            return new JObject { ["error"] = error, ["message"] = message };
        }

        /// <summary>
        /// One slot per id, in list order, each slot holding a single quest with only its id. For
        /// ["win-3","play-5"] this gives
        /// [{"quests":[{"id":"win-3"}]},{"quests":[{"id":"play-5"}]}], which the tests read back as
        /// s.quests[0].id.
        /// </summary>
        private static JArray Slots(IEnumerable<string> activeQuestIds)
        {
            return new JArray(activeQuestIds.Select(id => new JObject { ["quests"] = new JArray(new JObject { ["id"] = id }) }));
        }

        // Quests: two slots; completing the active quest of a slot pays its reward and puts the next quest in its place.
        private static void RegisterQuestServer()
        {
            // Shared by both handlers through the closure; a quest's index in this list is its
            // slot number.
            var active = new List<string> { "win-3", "play-5" };
            // Rewards exist only for the two starting quest ids.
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
                // IndexOf returns -1 for an id in no slot, which leads to the refusal below
                // without touching the slots or paying anything.
                int slot = active.IndexOf(id);
                if (slot < 0)
                {
                    return Refused(42070, $"quest '{id}' is not active").ToString();
                }
                // Replaced in place so slot order is kept: completing "win-3" turns the slots into
                // ["win-3-next","play-5"].
                active[slot] = id + "-next";
                JObject answer = Ok();
                answer["status"] = 0;
                answer["currencyGranted"] = new JObject { ["SoftCurrency"] = rewards[id] };
                // The slots after the change are sent back so the client can update its cached
                // slots from the completion response.
                answer["questSlotDefinitions"] = Slots(active);
                return answer.ToString();
            });
        }

        [Fact]
        public async Task QuestSlotsAreReadThenACompletedQuestPaysIntoTheWallet()
        {
            InProcessPlatform.Reset();
            RegisterQuestServer();
            // The wallet starts at 100 soft currency, so the 50 reward for "win-3" should bring it
            // to 150.
            await SetUpPlatformAsync("progression-quest", seed: account => InProcessPlatform.SeedWallet(account, "SoftCurrency", 100));

            var read = await Quest.GetActiveQuestSlotsAsync(Fail);
            var completed = await Quest.CompleteQuestAsync("win-3", ActionGroupType.None, Fail);

            // The read was taken before the completion, so it still shows the original two quests.
            Assert.Equal(new[] { "win-3", "play-5" }, read.updatedQuestSlots.Select(s => s.quests[0].id));
            Assert.Equal(CompleteQuestResponse.Status.Success, completed.status);
            Assert.Equal(150, Wallet(CurrencyType.SoftCurrency));
            // The cache now reflects the slots returned by the completion, not the earlier read.
            Assert.Equal(new[] { "win-3-next", "play-5" }, Quest.GetCachedQuestSlots().Select(s => s.quests[0].id));
        }

        [Fact]
        public async Task AQuestTheServerRefusesLeavesWalletAndSlotsAndReachesOnError()
        {
            InProcessPlatform.Reset();
            RegisterQuestServer();
            await SetUpPlatformAsync("progression-quest-refused", seed: account => InProcessPlatform.SeedWallet(account, "SoftCurrency", 100));
            await Quest.GetActiveQuestSlotsAsync(Fail);
            var errors = new List<ErrorResponse>();

            // "not-active" is in no slot, so the handler answers with code 42070.
            var completed = await Quest.CompleteQuestAsync("not-active", ActionGroupType.None, errors.Add);

            Assert.Equal(CompleteQuestResponse.Status.QueryError, completed.status);
            Assert.Equal("quest 'not-active' is not active", completed.message);
            Assert.Equal(42070, Assert.Single(errors).FirstError.code);
            // Neither the wallet nor the cached slots change on a refused completion.
            Assert.Equal(100, Wallet(CurrencyType.SoftCurrency));
            Assert.Equal(new[] { "win-3", "play-5" }, Quest.GetCachedQuestSlots().Select(s => s.quests[0].id));
        }

        [Fact]
        public async Task QuestQueriesWithoutAnAnswerReturnAnError()
        {
            InProcessPlatform.Reset();
            // No quest handlers are registered for this test.
            await SetUpPlatformAsync("progression-quest-unanswered");
            var errors = new List<ErrorResponse>();

            GetActiveQuestsResponse read = await Quest.GetActiveQuestSlotsAsync(errors.Add);
            RerollQuestResponse rerolled = await Quest.RerollQuestAsync("win-3", errors.Add);

            // With no handler answering, both queries come back with error 42027 in the response
            // itself.
            Assert.Equal((42027, 42027), (read.error, rerolled.error));
            // The reroll response still carries an empty slot collection rather than a null one.
            Assert.Empty(rerolled.updatedQuestSlots);
            Assert.Equal(42027, errors.Last().FirstError.code);
        }

        // Prestige: level 3 with level 4 pending; finalizing makes the pending level current and pays 100 a level gained.
        private static void RegisterPrestigeServer()
        {
            // Shared by all three handlers; Info reads them on each call, so answers after
            // finalizing show the new level.
            uint level = 3, pendingLevel = 4;
            JObject Info()
            {
                JObject answer = Ok();
                answer["CurrentLevel"] = level;
                answer["PendingLevel"] = pendingLevel;
                // 100 per pending level, so 400 while level 4 is pending.
                answer["TotalExperience"] = 100 * pendingLevel;
                // Rewards are keyed by the pending level as a string ("4"), which the test reads
                // back as the entry for level 4.
                answer["NewRewards"] = new JObject { [pendingLevel.ToString()] = new JArray(new JObject { ["itemId"] = "swsh12-5_111", ["amount"] = 1 }) };
                return answer;
            }
            InProcessPlatform.RegisterQueryHandler("prestige-setup-get-info", json => Info().ToString());
            InProcessPlatform.RegisterQueryHandler("prestige-calculate-experience-and-rewards", json => Info().ToString());
            InProcessPlatform.RegisterQueryHandler("prestige-finalize-prestige-update", json =>
            {
                // Levels gained are pending minus current, 4 - 3 = 1 on the first finalize. After
                // that, current equals pending, so a second finalize would gain 0.
                uint gained = pendingLevel - level;
                level = pendingLevel;
                JObject answer = Info();
                // 100 per level gained; with one level that is 100 soft currency.
                answer["currencyGranted"] = new JObject { ["SoftCurrency"] = 100 * gained };
                return answer.ToString();
            });
        }

        [Fact]
        public async Task PrestigeInfoIsReadThenFinalizingPaysTheLevelsGained()
        {
            InProcessPlatform.Reset();
            RegisterPrestigeServer();
            await SetUpPlatformAsync("progression-prestige");

            PrestigeQuery.PrestigeInfo info = await Prestige.GetPrestigeInfoAsync(Fail, forceUpdate: true);
            // The calculation result holds exactly one reward under level 4.
            LevelRewards reward = Assert.Single((await Prestige.CalculateExperienceAndRewardsAsync(Fail))[4]);
            PrestigeQuery.PrestigeInfo finalized = await Prestige.FinalizeClaimPrestigeInfoAsync(ActionGroupType.None, Fail);

            Assert.Equal((3u, 4u), (info.CurrentLevel, info.PendingLevel));
            Assert.Equal(("swsh12-5_111", 1), (reward.itemId, reward.amount));
            // After finalizing, the current level has caught up with the pending level.
            Assert.Equal((4u, 4u), (finalized.CurrentLevel, finalized.PendingLevel));
            Assert.Equal(4u, Prestige.GetCachedInfo().CurrentLevel);
            // No wallet was seeded, so the 100 here is only the finalize grant.
            Assert.Equal(100, Wallet(CurrencyType.SoftCurrency));
        }

        [Fact]
        public async Task AFailedPrestigeQueryReachesOnErrorAndKeepsTheCache()
        {
            InProcessPlatform.Reset();
            // Only the info query is answered, with current level 3.
            InProcessPlatform.RegisterQueryHandler("prestige-setup-get-info", json =>
            {
                JObject answer = Ok();
                answer["CurrentLevel"] = 3;
                return answer.ToString();
            });
            await SetUpPlatformAsync("progression-prestige-failed");
            await Prestige.GetPrestigeInfoAsync(Fail, forceUpdate: true);
            var errors = new List<ErrorResponse>();

            // no handler answers the finalize query
            PrestigeQuery.PrestigeInfo finalized = await Prestige.FinalizeClaimPrestigeInfoAsync(ActionGroupType.None, errors.Add);

            // The failed finalize still returns info whose current level is the 3 read earlier.
            Assert.Equal(3u, finalized.CurrentLevel);
            // At least one error with code 50000 reaches onError, and the last one has code 42027.
            Assert.Contains(errors, e => e.FirstError.code == 50000);
            Assert.Equal(42027, errors.Last().FirstError.code);
            // Nothing is paid when finalizing fails.
            Assert.Equal(0, Wallet(CurrencyType.SoftCurrency));
        }

        // Expansion challenge: the player is at level 3 of "expansion-1"; each tier's free reward can be redeemed once
        // the tier is reached, and only once. Returns the contexts of the redeem requests.
        private static List<JObject> RegisterExpansionServer()
        {
            // Every redeem request is parsed and kept, so tests can inspect what the client sent.
            var redeemRequests = new List<JObject>();
            // HashSet.Add returns false for a tier already present, which is how a second redeem
            // of the same tier is detected.
            var redeemed = new HashSet<int>();
            // Free rewards exist for tiers 2 and 5. Only tier 2 is at or below the player's level
            // 3.
            var freeRewards = new Dictionary<int, Dictionary<string, long>>
            {
                [2] = new Dictionary<string, long> { ["ec_4"] = 3 },
                [5] = new Dictionary<string, long> { ["swsh12-5_111"] = 1 }
            };
            // The player is at level 3 with 250 total XP, at 100 XP per level.
            JObject Profile()
            {
                JObject answer = Ok();
                answer["profileData"] = new JObject
                {
                    ["currentExpansionChallengeId"] = "expansion-1",
                    ["currentLevel"] = 3,
                    ["expansionChallengeTotalXP"] = 250,
                    ["hasChallengePass"] = false,
                    ["xpPerLevel"] = 100
                };
                return answer;
            }
            InProcessPlatform.RegisterQueryHandler("get-expansion-challenge-profile", json => Profile().ToString());
            InProcessPlatform.RegisterQueryHandler("redeem-expansion-tier-item-step1", json =>
            {
                JObject context = JObject.Parse(json);
                redeemRequests.Add(context);
                // The tier number travels in the request's intValue field.
                int tier = (int)context["intValue"];
                // The level check comes before the duplicate check, so an unreached tier is
                // refused with 42069 and is never recorded as redeemed.
                if (tier > 3)
                {
                    return Refused(42069, $"tier {tier} is not reached").ToString();
                }
                if (!redeemed.Add(tier))
                {
                    return Refused(42068, $"tier {tier} is already redeemed").ToString();
                }
                JObject answer = Profile();
                // The tier's free items are granted as an item id to amount map, e.g. tier 2 gives
                // {"ec_4":3}.
                answer["grantedData"] = JObject.FromObject(freeRewards[tier]);
                return answer.ToString();
            });
            // The same list the handler appends to, so requests made after this returns still show
            // up in it.
            return redeemRequests;
        }

        [Fact]
        public async Task ExpansionProfileIsReadThenATierRewardLandsInOwnedItems()
        {
            InProcessPlatform.Reset();
            List<JObject> redeemRequests = RegisterExpansionServer();
            await SetUpPlatformAsync("progression-expansion");

            var profile = await ExpansionChallenge.GetExpansionChallengeProfileData(Fail);
            // Asks for the PASS reward of tier 2. The handler does not look at the track and
            // grants tier 2's free reward.
            var redeemed = await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 2, TierRewardType.PASS, Fail);

            // The client sends tierTrack 1 for a PASS redeem.
            Assert.Equal(1, (int)redeemRequests[0]["tierTrack"]);
            Assert.Equal(("expansion-1", 3), (profile.profileData.currentExpansionChallengeId, profile.profileData.currentLevel));
            Assert.Equal(RedeemExpansionResult.Status.Success, redeemed.status);
            ItemData item = Assert.Single(redeemed.redeemedItemData);
            // The granted "ec_4" comes back as a card with amount 3 and service id Ec4Guid.
            Assert.Equal(("ec_4", 3, ItemData.ItemType.Card, Ec4Guid), (item.clientId, item.amount, item.itemType, item.serviceId));
            Assert.Equal(3, OwnedCards()["ec_4"]);
            // the request names the card sets and deck definitions read from config
            Assert.Equal(new[] { "swsh12-5", "sv1" }, redeemRequests[0]["cardSets"].ToObject<string[]>());
            Assert.Equal(new[] { "starter-decks_0.0" }, redeemRequests[0]["deckDefinitionConfigs"].ToObject<string[]>());
        }

        [Fact]
        public async Task ATierRewardAlreadyRedeemedOrNotReachedIsNotGranted()
        {
            InProcessPlatform.Reset();
            RegisterExpansionServer();
            await SetUpPlatformAsync("progression-expansion-refused");
            // The first redeem of tier 2 succeeds, granting 3 "ec_4".
            await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 2, TierRewardType.FREE, Fail);
            var errors = new List<ErrorResponse>();

            // Tier 2 is already in the redeemed set, so this gets 42068.
            var again = await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 2, TierRewardType.FREE, errors.Add);
            // Tier 5 is above level 3, so this gets 42069.
            var notReached = await ExpansionChallenge.RedeemTierRewardsForExpansionChallenge("expansion-1", 5, TierRewardType.FREE, errors.Add);

            Assert.Equal(RedeemExpansionResult.Status.AlreadyRedeemed, again.status);
            Assert.Equal(RedeemExpansionResult.Status.CouldNotRedeem, notReached.status);
            Assert.Empty(again.redeemedItemData);
            // Error codes arrive in the order the two calls were made.
            Assert.Equal(new[] { 42068, 42069 }, errors.Select(e => e.FirstError.code));
            // Only the first redeem added cards, so the count is still 3 and the tier 5 card is
            // absent.
            Assert.Equal(3, OwnedCards()["ec_4"]);
            Assert.False(OwnedCards().ContainsKey("swsh12-5_111"));
        }

        [Fact]
        public async Task TheProPassIsBoughtThroughTheShopOnceTheWalletCoversIt()
        {
            InProcessPlatform.Reset();
            RegisterExpansionServer();
            // Stores the "expansion-1" document naming "pro-pass" as the pass item id.
            SetDocument("expansion-1", "data", JsonConvert.SerializeObject(new ExpansionChallengeData
            {
                expansionId = "expansion-1",
                expansionPassItemId = "pro-pass",
                expansionPassPlusItemId = "pro-pass-plus",
                tierUnlockItemId = "tier-unlock",
                maxFreeTierLevel = 10,
                expansionTiers = new List<Dictionary<string, int>>()
            }));
            // The offer window runs from a day before now to a day after, so it is open when the
            // test runs; the price is 500 hard currency.
            InProcessPlatform.AddShopOffering(new ShopOfferingInfo
            {
                shopOfferingId = "pro-pass",
                offerStartsOn = DateTime.UtcNow.AddDays(-1),
                offerEndsOn = DateTime.UtcNow.AddDays(1),
                priceData = "{\"HardCurrency\":\"500\"}"
            });
            // The account starts with 300 hard currency, which is below the 500 price.
            PlatformRainierClient rainier = await SetUpPlatformAsync("progression-pro-pass", seed: account => InProcessPlatform.SeedWallet(account, "HardCurrency", 300));

            // Missing funds are 500 - 300 = 200.
            var tooPoor = await ExpansionChallenge.PurchaseProExpansionPass(Fail, false, ActionGroupType.None);
            // The final balance is 800 - 500 = 300, not 1100 - 500, so seeding sets the balance
            // rather than adding to it.
            InProcessPlatform.SeedWallet(rainier.AccountID, "HardCurrency", 800);
            var bought = await ExpansionChallenge.PurchaseProExpansionPass(Fail, false, ActionGroupType.None);

            Assert.Equal(PurchaseProExpansionResult.Status.InsufficientFunds, tooPoor.status);
            Assert.Equal(200, tooPoor.missingFunds[CurrencyType.HardCurrency]);
            Assert.Equal(PurchaseProExpansionResult.Status.Success, bought.status);
            // Read from the platform through GetCurrencyAsync instead of the cache.
            Assert.Equal(300, (await Commerce.GetCurrencyAsync(Fail))[CurrencyType.HardCurrency]);
        }

        [Fact]
        public async Task PendingMatchCurrencyIsClaimedIntoTheWalletAndStatsAreReadPerMode()
        {
            InProcessPlatform.Reset();
            // Shared by the view and grant handlers; both answer with a bare number, not an
            // envelope.
            int pending = 30;
            var winsByMode = new Dictionary<(GameplayType, GameMode), long>
            {
                [(GameplayType.FreeMatch, GameMode.Constructed)] = 7,
                [(GameplayType.FreeMatch, GameMode.Ranked)] = 2
            };
            InProcessPlatform.RegisterQueryHandler("view-pending-match-currency", json => pending.ToString());
            InProcessPlatform.RegisterQueryHandler("grant-pending-stats-currency", json =>
            {
                // The grant returns everything pending and zeroes it, so a later view returns 0.
                int granted = pending;
                pending = 0;
                return granted.ToString();
            });
            InProcessPlatform.RegisterQueryHandler("read-player-stats", json =>
            {
                JObject context = JObject.Parse(json);
                // The mode is taken from the integer gameplayType and gameMode fields of the
                // request and used as the key for the win count.
                var mode = ((GameplayType)(int)context["gameplayType"], (GameMode)(int)context["gameMode"]);
                JObject answer = Ok();
                answer["trackedStats"] = new JObject { ["statistics"] = new JObject { ["wins"] = winsByMode[mode] } };
                return answer.ToString();
            });
            await SetUpPlatformAsync("progression-stats");

            int seen = await PlayerStats.GetPendingMatchCurrencyAsync(Fail);
            int claimed = await PlayerStats.FinalizeClaimPendingSoftCurrencyAsync(ActionGroupType.None, Fail);
            int left = await PlayerStats.GetPendingMatchCurrencyAsync(Fail);
            var stats = await PlayerStats.GetPlayerStatsAsync(GameplayType.FreeMatch, GameMode.Constructed, Fail);

            // 30 seen, 30 claimed, then 0 left after the claim.
            Assert.Equal((30, 30, 0), (seen, claimed, left));
            // The wallet was not seeded, so its 30 is the claimed amount.
            Assert.Equal(30, Wallet(CurrencyType.SoftCurrency));
            Assert.Equal(7, stats.statistics["wins"]);
        }

        [Fact]
        public async Task AClaimedGiftLandsInOwnedItemsAndIsMarkedClaimed()
        {
            InProcessPlatform.Reset();
            // Starts with "launch-gift", matching the profile data seeded below.
            var claimed = new List<string> { "launch-gift" };
            var giftItems = new Dictionary<string, ItemData[]>
            {
                ["welcome"] = new[] { new ItemData { clientId = "swsh12-5_111", amount = 2, itemType = ItemData.ItemType.Card } }
            };
            InProcessPlatform.RegisterQueryHandler("gift-setup-claim-v-1-0", json =>
            {
                string gift = (string)JObject.Parse(json)["gift"];
                // A gift already in the list is refused with 42071 and grants nothing.
                if (claimed.Contains(gift))
                {
                    return Refused(42071, $"gift '{gift}' is already claimed").ToString();
                }
                claimed.Add(gift);
                JObject answer = Ok();
                answer["gifts_V_1_0"] = JArray.FromObject(giftItems[gift]);
                // The whole claimed list is returned, not just the new gift.
                answer["claimedGifts_V_1_0"] = JArray.FromObject(claimed);
                return answer.ToString();
            });
            // Seeds the player's gifts profile so the client's first read sees "launch-gift" as
            // claimed.
            await SetUpPlatformAsync("progression-gift", seed: account =>
                InProcessPlatform.SetProfileData(account, "gifts", "{\"claimedGiftValues_V_1_0\":[\"launch-gift\"]}"));

            await Gift.UpdateGiftInfoAsync(Fail);
            // ToList takes a copy, so the later claim cannot change this snapshot.
            var before = Gift.claimedGifts_V_1_0.ToList();
            var gifts = await Gift.ClaimGiftsAsync("welcome", ActionGroupType.None, Fail);

            Assert.Equal(new[] { "launch-gift" }, before);
            Assert.Equal(("swsh12-5_111", 2), (Assert.Single(gifts).clientId, gifts[0].amount));
            Assert.Equal(2, OwnedCards()["swsh12-5_111"]);
            // The claimed list comes back in order with the new gift appended.
            Assert.Equal(new[] { "launch-gift", "welcome" }, Gift.claimedGifts_V_1_0);
        }

        [Fact]
        public async Task EndGameStatsRefreshPrestigeAndSeasonRankAsTheSetUpJoinsThem()
        {
            InProcessPlatform.Reset();
            // Captured by the handlers and read when each query arrives, so changing them after
            // set-up changes later answers.
            uint prestigeLevel = 1, seasonExp = 0;
            // The active match id is sent as a serialized JSON string.
            InProcessPlatform.RegisterQueryHandler("end-game-stats-get-active-match-id", json => JsonConvert.SerializeObject("match-7"));
            InProcessPlatform.RegisterQueryHandler("end-game-stats-get-stats", json =>
            {
                JObject answer = Ok();
                // Echoes the matchID it was asked for, which shows the id from the first call was
                // passed on.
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
            // Set-up runs while prestige level is 1 and season exp is 0.
            PlatformRainierClient rainier = await SetUpPlatformAsync("progression-end-game");
            // the match just played raised both
            prestigeLevel = 2;
            seasonExp = 1200;

            string matchID = await EndGameStats.GetActiveMatchIDAsync(Fail);
            EndGameStatsResponse stats = await EndGameStats.GetEndGameStatsAsync(matchID, Fail);
            // The assertions below read cached values, so the connection is not needed after this
            // point.
            rainier.Disconnect();

            Assert.Equal("stats of match-7", stats.message);
            // Level 2 can only be cached if prestige info was read again after the values changed,
            // during the end-game calls.
            Assert.Equal(2u, Prestige.GetCachedInfo().CurrentLevel);
            Assert.Equal(1200u, SeasonRank.exp);
        }
    }
}
