/*
 * These tests check that each online feature facade reaches its platform query and applies the
 * answer to the client-side caches. The features covered are inbox, new-account grants, card dex,
 * research missions, Build & Battle, learning lab, consent, analytics and news. Each test resets
 * the static InProcessPlatform and registers handlers by query name; a handler receives the
 * context JSON and returns a JSON string. The test then either runs the full set-up through
 * SetUpPlatformAsync, whose seed runs per account, or connects a bare client and builds the query
 * object over it. A handler that answers with "error" and "message" fields reaches the caller's
 * onError. Fail is passed wherever no error is expected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Commerce;
using LANNOLIX.Features.CardDex.ResearchMissions;
using LANNOLIX.RainierSDK.BuildAndBattleFeature.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.CardDex;
using RainierClientSDK.source.ClientAnalytics;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Consent;
using RainierClientSDK.source.Inbox;
using RainierClientSDK.source.Inbox.DataTypes;
using RainierClientSDK.source.LearningLab;
using RainierClientSDK.source.News;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.ClientAnalytics;
using SharedLogicUtils.DataTypes.Consent;
using SharedLogicUtils.Loading;
using SharedLogicUtils.source.CardDex;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.LearningLab;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;
using MessageInfo = ClientNetworking.Models.Inbox.InboxMessageInfo;

namespace RainierClientSDK.Tests
{
    // Inbox, new-account grants, card dex and research missions, Build & Battle, learning lab, consent, analytics and news
    // on the stand-in platform, a registered query handler answering.
    public class OnlineFeaturesTests
    {
        // Inbox

        [Fact]
        public async Task InboxReadsEveryPageAndAClaimReachesWalletAndOwnedItems()
        {
            // Handlers and documents from earlier tests are cleared.
            InProcessPlatform.Reset();
            // items the server names without a type are placed by the compendiums
            var rewardsByMetadata = new Dictionary<string, JArray>
            {
                ["gift-7"] = new JArray(
                    new JObject { ["itemType"] = "Soft", ["amount"] = 150 },
                    new JObject { ["itemType"] = "Hard", ["amount"] = 12 },
                    new JObject { ["itemType"] = "Referee", ["amount"] = 7 },
                    new JObject { ["clientId"] = "swsh12-5_111", ["amount"] = 2 },
                    new JObject { ["clientId"] = "bst_swsh12-5", ["amount"] = 3 },
                    new JObject { ["clientId"] = "cs_tcgl-default_redblue", ["amount"] = 1 }),
            };
            JObject claimContext = null;
            // The handler keeps the context it received, so the asserts below can read what the
            // client sent.
            InProcessPlatform.RegisterQueryHandler("redeem-inbox-item", json =>
            {
                claimContext = JObject.Parse(json);
                // inboxItems maps each claimed message id to its metadata, and each property
                // yields one redeemed entry. For m2 that is gift-7, which expands to six granted
                // items.
                var redeemed = new JArray(((JObject)claimContext["inboxItems"]).Properties()
                    .Select(item => new JObject { ["grantedItemData"] = rewardsByMetadata[(string)item.Value] }));
                return new JObject { ["redeemedItemData"] = redeemed }.ToString();
            });
            await SetUpPlatformAsync("inbox-1");
            // the game's inbox service hands its claims to the set-up's inbox query
            var service = new GameInboxService(((PlatformRainierClient)ClientHandler.instance.RainierClient).InboxQuery);
            // The page under "" links to page-2, and page-2 has a null key.
            // LatestInboxMessagesAsync follows the keys, so m1, m2 and m3 come back in page order.
            service.Pages[""] = Page("page-2", Message("m1", null), Message("m2", "gift-7"));
            service.Pages["page-2"] = Page(null, Message("m3", null));
            Inbox.Setup(service);
            var errors = new List<ErrorResponse>();

            InboxResponse latest = await Inbox.LatestInboxMessagesAsync(null, Fail);
            // Index 1 is m2, the only message whose data carries reward metadata.
            InboxServiceResponse claim = await Inbox.ClaimInboxRewards(latest.GetInboxData()[1], errors.Add);

            Assert.Equal(new[] { "m1", "m2", "m3" }, latest.GetInboxData().Select(m => m.messageId));
            Assert.Empty(errors);
            Assert.Equal("gift-7", (string)claimContext["inboxItems"]["m2"]);
            // The context version is 2.4, which matches the V_2_4 claim that GameInboxService
            // makes.
            Assert.Equal((2, 4), ((int)claimContext["contextVersion"]["major"], (int)claimContext["contextVersion"]["minor"]));
            Assert.Equal(new[] { "swsh12-5", "sv1" }, claimContext["setNames"].ToObject<string[]>());
            Assert.Equal(new[] { "starter-decks_0.0" }, claimContext["deckDefinitionConfigs"].ToObject<string[]>());
            // The last three granted items had only a clientId, yet they come back typed as Card,
            // Booster and CosmeticSleeves.
            Assert.Equal(new[] { ItemData.ItemType.Card, ItemData.ItemType.Booster, ItemData.ItemType.CosmeticSleeves },
                claim.redeemedItemData[0].grantedItemData.Skip(3).Select(item => item.itemType));
            // The wallet equals the granted amounts exactly, so the new account began with none of
            // these currencies.
            Assert.Equal((150, 12, 7), (Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency], Commerce.GetCachedCurrency()[CurrencyType.HardCurrency],
                Commerce.GetCachedCurrency()[CurrencyType.RefereeCurrency]));
            // Each clientId-only item is counted in its own owned-items cache with the granted
            // amount.
            Assert.Equal(2, Cached(InventoryService.GetCachedOwnedCards)["swsh12-5_111"]);
            Assert.Equal(3, Cached(InventoryService.GetCachedBoosters)["bst_swsh12-5"]);
            Assert.Equal(1, Cached(InventoryService.GetCachedDeckCustomizations)["cs_tcgl-default_redblue"]);
        }

        [Fact]
        public async Task InboxErrorsReachTheCallerAndAMissingServiceAnswersUninitialized()
        {
            // A null service is rejected when it is set up, not when it is first used.
            Assert.Throws<ArgumentNullException>(() => Inbox.Setup(null));
            // Without a configured service, each call answers with a response whose status is
            // UNINITIALIZED instead of throwing.
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.LatestInboxMessagesAsync(null)).status);
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.GetInboxMessageById("m1")).status);
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.MarkMessageRecieved("m1")).status);
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.MarkMessageSeen("m1")).status);

            InProcessPlatform.Reset();
            InboxQuery inboxQuery = (await SetUpPlatformAsync("inbox-2")).InboxQuery;
            // Answer is what all three lookup and mark calls return; here it carries a 404 error.
            var service = new GameInboxService(inboxQuery) { Answer = new InboxResponse(ResponseType.MARK_SEEN) { errorResponse = new ClientNetworking.Models.ErrorResponse(404, "no message m1") } };
            Inbox.Setup(service);
            var inboxErrors = new List<ClientNetworking.Models.ErrorResponse>();
            var claimErrors = new List<ErrorResponse>();

            // The error inside the service's response is passed to onError.
            await Inbox.MarkMessageSeen("m1", inboxErrors.Add);
            // A null claim dictionary comes back as a response whose error field is 400, in both
            // claim versions.
            InboxServiceResponse nullClaim24 = await inboxQuery.ClaimInboxRewards_V_2_4(null, claimErrors.Add);
            InboxServiceResponse nullClaim00 = await inboxQuery.ClaimInboxRewards_V_0_0(null, claimErrors.Add);
            // No redeem handler is registered, so this claim gets no answer and null is returned.
            InboxServiceResponse unanswered = await Inbox.ClaimInboxRewards(new Dictionary<string, string> { ["m1"] = "" }, claimErrors.Add);

            Assert.Equal(404, inboxErrors.Single().errors[0].code);
            Assert.Equal(400, nullClaim24.error);
            Assert.Equal(400, nullClaim00.error);
            Assert.Null(unanswered);
            // The first error passed to claimErrors has code 50000.
            Assert.Equal(50000, claimErrors[0].FirstError.code);
        }

        // Item grants: the inventory set-up asks for them (a refusal fails the set-up: SetupTests).

        [Fact]
        public async Task TheSetUpAsksForTheNewAccountGrantsOfTheConfiguredSetsAndDeckDefinitions()
        {
            InProcessPlatform.Reset();
            JObject grantContext = null;
            // The seed runs for the new account before the set-up goes on. That lets the grant
            // handler be in place when the inventory set-up calls it, and the "{}" answer lets the
            // set-up succeed.
            await SetUpPlatformAsync("grant-1", seed: account => InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json =>
            {
                grantContext = JObject.Parse(json);
                return "{}";
            }));

            Assert.Equal(new[] { "swsh12-5", "sv1" }, grantContext["setNames"].ToObject<string[]>());
            Assert.Equal(new[] { "starter-decks_0.0" }, grantContext["deckConfigs"].ToObject<string[]>());
            // The grant is tagged with the ACCOUNT action group, compared through its integer
            // value.
            Assert.Equal((int)SharedLogicUtils.source.DataTypes.Analytics.ActionGroupType.ACCOUNT, (int)grantContext["actionGroupType"]);
        }

        // Card dex and research missions

        [Fact]
        public async Task CardDexStatusAndEntriesComeFromThePlatform()
        {
            InProcessPlatform.Reset();
            IClient client = await ConnectAsync("dex-1");
            // Entries are stored on the platform directly rather than through a query handler.
            InProcessPlatform.SetCardDexEntry(client.AccountId, "swsh12-5_111", new CardDexEntry { viewed = true });
            // The handler echoes the context's queryType as the enum name, which shows which
            // context type the status query sends.
            InProcessPlatform.RegisterQueryHandler("get-card-dex-status", json =>
                new JObject { ["message"] = "status of " + RainierContextTypeName(json) }.ToString());
            // A bare connected client is used with no full set-up; the card dex only needs the
            // client and a PlatformQuery over it.
            var cardDex = new CardDexQueries(client, new PlatformQuery(client));

            CardDexStatusResponse status = await cardDex.GetCardDexStatusAsync(Fail);
            Dictionary<string, CardDexEntry> entries = await cardDex.GetCardDexEntriesAsync(Fail);

            Assert.Equal("status of CardDexStatus", status.message);
            Assert.True(entries["swsh12-5_111"].viewed);
        }

        [Fact]
        public async Task CardDexFailuresAnswerEmptyAndReachOnError()
        {
            InProcessPlatform.Reset();
            IClient client = await ConnectAsync("dex-2");
            // The handler answers with an error object rather than a status.
            InProcessPlatform.RegisterQueryHandler("get-card-dex-status", json => new JObject { ["error"] = 42081, ["message"] = "dex offline" }.ToString());
            var errors = new List<ErrorResponse>();

            CardDexStatusResponse status = await new CardDexQueries(client, new PlatformQuery(client)).GetCardDexStatusAsync(errors.Add);

            // A failed query still returns an empty response object, not null, and the error goes
            // only to the callback.
            Assert.NotNull(status);
            Assert.Null(status.message);
            Assert.Equal(42081, errors.Single().FirstError.code);
        }

        [Fact]
        public async Task CardDexInteractionsAreSentWithoutWaiting()
        {
            InProcessPlatform.Reset();
            IClient client = await ConnectAsync("dex-3");
            var completedSeen = NewSource<JObject>();
            var lastAccessed = NewSource<JObject>();
            InProcessPlatform.RegisterQueryHandler("has-interacted-with-completed-expansion", json => { completedSeen.TrySetResult(JObject.Parse(json)); return "{}"; });
            InProcessPlatform.RegisterQueryHandler("update-last-accessed-timestamp", json => { lastAccessed.TrySetResult(JObject.Parse(json)); return "{}"; });
            var cardDex = new CardDexQueries(client, new PlatformQuery(client));

            // These calls return without waiting for the platform, so the test waits on the
            // handlers' sources instead.
            cardDex.MarkClassificationCompletedAsSeenForSet("swsh12-5", default);
            cardDex.SetCardDexAccessedTimestamp(1700000000123);
            cardDex.MarkCardDexEntriesAsViewed(new List<string> { "swsh12-5_111" });

            Assert.Equal("swsh12-5", (string)(await Within(completedSeen))["SetId"]);
            // The millisecond timestamp arrives in LastAccessedUnixMs unchanged.
            Assert.Equal(1700000000123, (long)(await Within(lastAccessed))["LastAccessedUnixMs"]);
            // Viewed ids go to the platform's card dex store, which has no handler to signal, so
            // the store is polled until the id appears.
            await Until(() => InProcessPlatform.ViewedCardDexIds(client.AccountId).Contains("swsh12-5_111"));
        }

        // The platform set-up hosts the research missions service; the game reaches it through the host.
        [Fact]
        public async Task ResearchMissionsLoadFromConfigAdvanceAndGrantRewards()
        {
            InProcessPlatform.Reset();
            // rm-1 starts out completed, and the handlers below read and update this set.
            var completed = new HashSet<string> { "rm-1_0.0" };
            await SetUpPlatformAsync("missions-1", seed: account =>
            {
                // The config document lists group-a with both mission ids, and each mission has
                // its own document.
                SetDocument("research-missions_0.0", "group-a", "[\"rm-1_0.0\",\"rm-2_0.0\"]");
                SetDocument("rm-1_0.0", "mission", "{}");
                SetDocument("rm-2_0.0", "mission", "{}");
                // Progress answers only ids in the payload that are already completed, so before
                // advancing only rm-1 is reported.
                InProcessPlatform.RegisterQueryHandler("research-missions-get-mission-progress", json =>
                    JsonConvert.SerializeObject(Payload(json).Where(completed.Contains).Select(id => new { MissionId = id })));
                // HashSet.Add returns false for rm-1, which is already present, so only rm-2
                // passes the filter and is reported as newly advanced. ToList makes the Add calls
                // run exactly once.
                InProcessPlatform.RegisterQueryHandler("research-missions-advance-missions-to-completed", json =>
                    JsonConvert.SerializeObject(Payload(json).Where(completed.Add).ToList()));
                // Each completed mission in the payload grants one card and 25 soft currency.
                InProcessPlatform.RegisterQueryHandler("research-missions-grant-completed-mission-rewards", json =>
                    new JObject
                    {
                        ["completedMissionRewards"] = new JObject(Payload(json).Where(completed.Contains).Select(id => new JProperty(id,
                            new JArray(new JObject { ["itemType"] = "Card", ["clientId"] = "swsh12-5_111", ["amount"] = 1 }, new JObject { ["itemType"] = "SoftCurrency", ["amount"] = 25 }))))
                    }.ToString());
            });
            // The set-up hosts the service statically, and the test reaches it through the host.
            IResearchMissionProgressService missions = ResearchMissionsServiceHost.HostedService;
            var both = new HashSet<string> { "rm-1_0.0", "rm-2_0.0" };

            var groups = await missions.GetAllMissions();
            var progressBefore = await missions.GetMissionProgress(both);
            var advanced = await missions.AdvanceMissionsToCompletedState(both);
            var progressAfter = await missions.GetMissionProgress(both);
            var rewards = await missions.GrantRewardsForCompletedMissions(both);

            Assert.Equal("group-a", groups.Single().GroupId);
            Assert.Equal(new[] { "rm-1_0.0", "rm-2_0.0" }, groups.Single().Missions.Select(m => m.MissionId));
            Assert.Equal(new[] { "rm-1_0.0" }, progressBefore.Keys);
            Assert.Equal(new[] { "rm-2_0.0" }, advanced);
            Assert.Equal(both, progressAfter.Keys.ToHashSet());
            Assert.Equal(both, rewards.Select(r => r.claimedMissionId).ToHashSet());
            // Two missions each grant one card, so two are owned; the soft currency is 2 × 25 =
            // 50.
            Assert.Equal(2, Cached(InventoryService.GetCachedOwnedCards)["swsh12-5_111"]);
            Assert.Equal(50, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
        }

        [Fact]
        public async Task ResearchMissionsRefuseBadInputAndFailedQueries()
        {
            InProcessPlatform.Reset();
            // Only the grant query has a handler, and it answers the JSON literal null.
            await SetUpPlatformAsync("missions-2", seed: account =>
                InProcessPlatform.RegisterQueryHandler("research-missions-grant-completed-mission-rewards", json => "null"));
            IResearchMissionProgressService missions = ResearchMissionsServiceHost.HostedService;
            var one = new HashSet<string> { "rm-1_0.0" };

            await Assert.ThrowsAsync<ArgumentNullException>(() => missions.GetMissionProgress(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => missions.AdvanceMissionsToCompletedState(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => missions.GrantRewardsForCompletedMissions(null));
            // An empty id set gives an empty result rather than an exception.
            Assert.Empty(await missions.GetMissionProgress(new HashSet<string>()));
            Assert.Empty(await missions.AdvanceMissionsToCompletedState(new HashSet<string>()));
            Assert.Empty(await missions.GrantRewardsForCompletedMissions(new HashSet<string>()));
            // Queries with no handler throw a plain Exception whose message contains 50000.
            Exception unregistered = await Assert.ThrowsAsync<Exception>(() => missions.GetMissionProgress(one));
            await Assert.ThrowsAsync<Exception>(() => missions.AdvanceMissionsToCompletedState(one));
            // The grant query's null answer is also turned into an exception.
            await Assert.ThrowsAsync<Exception>(() => missions.GrantRewardsForCompletedMissions(one));
            // No research missions document was seeded, so loading the missions throws
            // DataSourceUnavailableException.
            await Assert.ThrowsAsync<DataSourceUnavailableException>(() => missions.GetAllMissions());
            Assert.Contains("50000", unregistered.Message);
        }

        // Build & Battle

        [Fact]
        public async Task BuildAndBattleRunStartAddsTheGrantedDeckToTheDeckCollection()
        {
            InProcessPlatform.Reset();
            // Card111Guid is converted into the hi/lo pair that player items carry.
            CountedItem card = InventoryServiceUtils.GuidToCountedItem(Card111Guid, 1);
            // The handler is given both a JSON answer and a list of collections for the platform
            // to hand the account.
            await SetUpPlatformAsync("bnb-1", seed: account => InProcessPlatform.RegisterQueryHandler("build-and-battle-deduct-currency-start-run",
                json => new JObject { ["message"] = "run started by " + JObject.Parse(json)["query"] }.ToString(),
                json => new List<PlayerCollection>
                {
                    new PlayerCollection
                    {
                        // The deck cache reads its creation source from this metadata, and the
                        // assert below expects BuildAndBattle.
                        id = "run-deck", name = "Run deck", metadata = "deck,cn_tcgl-default_redblue_mtl,db_tcgl-default_redblue,cs_tcgl-default_redblue,,BuildAndBattle,0,True,False",
                        items = new List<PlayerItem> { new PlayerItem { hi = card.hi, lo = card.lo, count = 3 } }
                    },
                }));

            BuildAndBattleResponse response = await BuildAndBattle.Query.DeductCurrencyStartRun(Fail);

            // The context's query field holds the query's own name, which the answer echoes back.
            Assert.Equal("run started by build-and-battle-deduct-currency-start-run", response.message);
            // The granted collection is cached as a deck under its collection id, "run-deck".
            Assert.True(InventoryService.deck.TryGetCachedCollection("run-deck", out SharedSDKUtils.DeckInfo deck));
            Assert.Equal(("Run deck", 3, "BuildAndBattle"), (deck.deckName, deck.cards["swsh12-5_111"], deck.CreationSource));
        }

        [Fact]
        public async Task BuildAndBattleClaimPutsTheGrantedItemsInOwnedItemsAndTheWallet()
        {
            InProcessPlatform.Reset();
            InProcessPlatform.RegisterQueryHandler("build-and-battle-end-run", json => "{}");
            // The claim answers with one card and 75 soft currency.
            InProcessPlatform.RegisterQueryHandler("build-and-battle-claim-rewards-and-card-inventory", json => new JObject
            {
                ["items"] = new JArray(new JObject { ["clientId"] = "swsh12-5_111", ["amount"] = 1, ["itemType"] = "Card" }, new JObject { ["itemType"] = "Soft", ["amount"] = 75 })
            }.ToString());
            // The account starts owning two of the card, so the claim should bring it to three.
            await SetUpPlatformAsync("bnb-2", new Dictionary<string, int> { [Card111Guid] = 2 });
            var incremented = new List<(CurrencyType, long)>();
            // A static callback records each currency increment; the single entry shows one
            // increment of 75.
            Commerce.OnCurrencyIncremented = (type, amount) => incremented.Add((type, amount));

            await BuildAndBattle.Query.EndRun(Fail);
            BuildAndBattleItemsResponse claimed = await BuildAndBattle.ClaimRewardsAndCardInventory(Fail);

            Assert.Equal(2, claimed.items.Count);
            Assert.Equal(3, Cached(InventoryService.GetCachedOwnedCards)["swsh12-5_111"]);
            Assert.Equal(75, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
            Assert.Equal((CurrencyType.SoftCurrency, 75L), Assert.Single(incremented));
        }

        // Learning lab, consent, analytics, news

        [Fact]
        public async Task LessonProgressSetIsReadBack()
        {
            InProcessPlatform.Reset();
            // The store is locked because the set and get handlers can run on different threads.
            var progress = new Dictionary<string, LessonStatus>();
            var stored = NewSource<bool>();
            InProcessPlatform.RegisterQueryHandler("set-lesson-progress", json =>
            {
                JObject context = JObject.Parse(json);
                lock (progress)
                {
                    // The lesson key and status are read from the set context's LessonKey and
                    // LessonStatus fields.
                    progress[(string)context["LessonKey"]] = context["LessonStatus"].ToObject<LessonStatus>();
                }
                // SetLessonProgress is not awaited, so the test waits for this signal before
                // reading back.
                stored.TrySetResult(true);
                return "{}";
            });
            // The whole store is answered under LessonProgress.
            InProcessPlatform.RegisterQueryHandler("get-lesson-progress", json => { lock (progress) { return JsonConvert.SerializeObject(new { LessonProgress = progress }); } });
            var learningLab = new LearningLabQueries(new PlatformQuery(await ConnectAsync("lab-1")));

            learningLab.SetLessonProgress("lesson-attack", LessonStatus.Completed);
            await Within(stored);
            Dictionary<string, LessonStatus> read = await learningLab.GetLessonProgressAsync(Fail);

            Assert.Equal(LessonStatus.Completed, read.Single(p => p.Key == "lesson-attack").Value);
        }

        [Fact]
        public async Task LessonProgressUnreadableAnswersEmpty()
        {
            InProcessPlatform.Reset();
            InProcessPlatform.RegisterQueryHandler("get-lesson-progress", json => new JObject { ["error"] = 42090, ["message"] = "lab closed" }.ToString());
            var errors = new List<ErrorResponse>();

            Dictionary<string, LessonStatus> read = await new LearningLabQueries(new PlatformQuery(await ConnectAsync("lab-2"))).GetLessonProgressAsync(errors.Add);

            // An unreadable answer gives an empty dictionary, not null, and the error goes to the
            // callback.
            Assert.Empty(read);
            Assert.Equal(42090, errors.Single().FirstError.code);
        }

        [Fact]
        public async Task ConsentSetIsReadBackAndARefusalAnswersFalse()
        {
            InProcessPlatform.Reset();
            // Stored consent starts as an empty JSON array; the get handler parses it on every
            // call.
            string storedConsent = "[]";
            InProcessPlatform.RegisterQueryHandler("update-consent", json =>
            {
                JToken consent = JObject.Parse(json)["consent"];
                // Any entry without a contractId refuses the whole update and leaves the stored
                // consent unchanged.
                if (consent.Any(c => string.IsNullOrEmpty((string)c["contractId"])))
                {
                    return new JObject { ["error"] = 42091, ["message"] = "unknown contract" }.ToString();
                }
                storedConsent = consent.ToString();
                return "{}";
            });
            InProcessPlatform.RegisterQueryHandler("get-consent", json => new JObject { ["consentDataCollection"] = JArray.Parse(storedConsent) }.ToString());
            await SetUpPlatformAsync("consent-1");
            var errors = new List<ErrorResponse>();

            bool set = await Consent.SetConsentAsync(new List<ConsentData> { new ConsentData { contractId = "terms-2024", accepted = true } }, Fail);
            // This entry has no contractId, so the refusal returns false and reports 42091.
            bool refused = await Consent.SetConsentAsync(new List<ConsentData> { new ConsentData { accepted = true } }, errors.Add);
            List<ConsentData> read = await Consent.GetConsentAsync(Fail);

            Assert.True(set);
            Assert.False(refused);
            Assert.Equal(42091, errors.Single().FirstError.code);
            // Only the first, accepted update was stored.
            Assert.Equal(("terms-2024", true), (read.Single().contractId, read.Single().accepted));
        }

        [Fact]
        public async Task AnalyticsEventsAreSentAndARefusalAnswersFalse()
        {
            InProcessPlatform.Reset();
            // Both handlers append to one list, so sent[0] is the parameters update and sent[1] is
            // the event. This order holds because the two calls are awaited one after the other.
            var sent = new List<JObject>();
            InProcessPlatform.RegisterQueryHandler("update-parameters", json => { sent.Add(JObject.Parse(json)); return "{}"; });
            InProcessPlatform.RegisterQueryHandler("send-analytics", json => { sent.Add(JObject.Parse(json)); return "{}"; });
            // The FTUE query always refuses.
            InProcessPlatform.RegisterQueryHandler("send-ftue-analytics", json => new JObject { ["error"] = 42092, ["message"] = "ftue over" }.ToString());
            ClientAnalytics.Setup(new ClientAnalyticsQuery(new PlatformQuery(await ConnectAsync("analytics-1"))));
            var errors = new List<ErrorResponse>();

            bool parametersSet = await ClientAnalytics.SetClientAnalyticsAsync(new ClientAnalyticsData { locale = "fr-FR", deviceOS = "Android" });
            bool eventSent = await ClientAnalytics.SendAnalyticsAsync("deck_built", new Dictionary<string, object> { ["cards"] = 40 }, Fail);
            bool ftueSent = await ClientAnalytics.SendFTUEAnalyticsAsync("ftue_step", 12, new Dictionary<string, object>(), errors.Add);

            Assert.True(parametersSet);
            Assert.True(eventSent);
            Assert.False(ftueSent);
            Assert.Equal("fr-FR", (string)sent[0]["clientAnalyticsData"]["locale"]);
            Assert.Equal("deck_built", (string)sent[1]["eventType"]);
            // Extra event keys arrive as a list of objects under listOfKeysToAdd.
            Assert.Equal(40, (int)sent[1]["listOfKeysToAdd"][0]["cards"]);
            Assert.Equal(42092, errors.Single().FirstError.code);
        }

        [Fact]
        public async Task NewsMarkedReadIsReadBackInTheNextSession()
        {
            InProcessPlatform.Reset();
            await SetUpPlatformAsync("news-1");
            var firstReadErrors = new List<ErrorResponse>();

            // The first mark reports a 404 to onError but still returns true.
            bool marked = await ReadNews.SetNewsItemReadAsync("news-42", firstReadErrors.Add);
            bool markedAgain = await ReadNews.SetNewsItemReadAsync("news-42", Fail);
            // A second set-up with the same install id starts a new session, so the read below
            // must come from the platform and not from memory.
            await SetUpPlatformAsync("news-1");
            IReadOnlyCollection<string> read = await ReadNews.GetReadNewsAsync(Fail);

            Assert.True(marked);
            Assert.True(markedAgain);
            Assert.Equal(new[] { "news-42" }, read);
            Assert.True(await ReadNews.IsNewsReadAsync("news-42", Fail));
            Assert.False(await ReadNews.IsNewsReadAsync("news-43", Fail));
            // a new player has no read news yet: the platform answers "not found" once
            Assert.Equal(404, firstReadErrors.Last().FirstError.code);

            // offline there is no user data to keep it in: reported, not thrown
            await SetUpAsync(new LocalRainierClient(), "news-offline", false);
            var offlineErrors = new List<ErrorResponse>();
            // The offline call returns false and reports 42009.
            Assert.False(await ReadNews.SetNewsItemReadAsync("news-42", offlineErrors.Add));
            Assert.Equal(42009, offlineErrors.Last().FirstError.code);
        }

        private static InboxResponse Page(string nextPaginationKey, params MessageInfo[] messages)
        {
            // A null nextPaginationKey marks the last page.
            var page = new InboxResponse(ResponseType.GET_LATEST_MESSAGES) { paginationKey = nextPaginationKey };
            page.AddInboxData(messages.ToList());
            return page;
        }

        private static MessageInfo Message(string messageId, string rewardMetadata)
        {
            var data = new Dictionary<string, string>();
            // A message without reward metadata has no action entry, so it carries nothing to
            // claim.
            if (rewardMetadata != null)
            {
                // The metadata is wrapped as JSON under action, and the claim takes it from there.
                data["action"] = JsonConvert.SerializeObject(new { metadata = rewardMetadata });
            }
            return new MessageInfo { messageId = messageId, data = data };
        }

        /// <summary>
        /// Reads the context's payload array as a list of ids.
        /// </summary>
        private static List<string> Payload(string contextJson) => JObject.Parse(contextJson)["payload"].ToObject<List<string>>();

        /// <summary>
        /// Casts the context's integer queryType back to its RainierContextType name.
        /// </summary>
        private static string RainierContextTypeName(string contextJson) =>
            ((SharedLogicUtils.source.Services.Query.Contexts.RainierContext.RainierContextType)(int)JObject.Parse(contextJson)["queryType"]).ToString();

        // The game's inbox service (the game hands the facade its own): pages of messages, and claims through InboxQuery.
        private sealed class GameInboxService : IInboxService
        {
            /// <summary>
            /// Pages are keyed by pagination key, with "" as the first page.
            /// </summary>
            public readonly Dictionary<string, InboxResponse> Pages = new Dictionary<string, InboxResponse>();
            /// <summary>
            /// Null unless a test sets it.
            /// </summary>
            public InboxResponse Answer;
            private readonly InboxQuery inboxQuery;

            public GameInboxService(InboxQuery inboxQuery)
            {
                this.inboxQuery = inboxQuery;
            }

            /// <summary>
            /// A null key asks for the first page; a key with no page makes the dictionary indexer
            /// throw KeyNotFoundException.
            /// </summary>
            public Task<InboxResponse> LatestInboxMessagesAsync(string paginationKey) => Task.FromResult(Pages[paginationKey ?? ""]);

            public Task<InboxResponse> GetInboxMessageAsync(string messageId) => Task.FromResult(Answer);

            public Task<InboxResponse> MarkReceivedAsync(string messageId) => Task.FromResult(Answer);

            public Task<InboxResponse> MarkSeenAsync(string messageId) => Task.FromResult(Answer);

            /// <summary>
            /// Claims always use the 2.4 claim on the InboxQuery given at construction.
            /// </summary>
            public Task<InboxServiceResponse> ClaimInboxRewards(Dictionary<string, string> rewardsByMessageIds, Action<ErrorResponse> onError = null, bool isVerbose = false) =>
                inboxQuery.ClaimInboxRewards_V_2_4(rewardsByMessageIds, onError, isVerbose);
        }
    }
}
