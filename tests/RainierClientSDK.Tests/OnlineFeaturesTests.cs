using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Config;
using LANNOLIX.Features.CardDex.ResearchMissions;
using LANNOLIX.RainierSDK.BuildAndBattleFeature.Service;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.CompendiumLoader;
using RainierClientSDK.Config;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.BuildAndBattle.Implementations;
using RainierClientSDK.source.CardDex;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.ClientAnalytics;
using RainierClientSDK.source.Consent;
using RainierClientSDK.source.Inbox;
using RainierClientSDK.source.Inbox.DataTypes;
using RainierClientSDK.source.Inventory.Account;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.LearningLab;
using RainierClientSDK.source.News;
using RainierClientSDK.source.Utils;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.source.Wallet.Implementations;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.ClientAnalytics;
using SharedLogicUtils.DataTypes.Consent;
using SharedLogicUtils.Loading;
using SharedLogicUtils.source.CardDex;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.BattleBox;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.LearningLab;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Logging.Implementations;
using SharedLogicUtils.source.Services.Query.Responses;
using Xunit;
using MessageInfo = ClientNetworking.Models.Inbox.InboxMessageInfo;

namespace RainierClientSDK.Tests
{
    // Inbox, new-account grants, card dex and research missions, Build & Battle, learning lab, consent, analytics and news,
    // each over the services PlatformRainierClient.Setup creates on the stand-in platform, a registered query handler answering.
    public class OnlineFeaturesTests
    {
        private const string CardA = "card-a";
        private const string BoosterA = "booster-a";
        private const string SleevesBlue = "cs-blue";
        private const string CardAGuid = "0a000000-0000-0000-0000-00000000000a";
        private const string BoosterAGuid = "0b000000-0000-0000-0000-00000000000b";
        private const string SleevesBlueGuid = "0c000000-0000-0000-0000-00000000000c";

        // Inbox

        [Fact]
        public async Task InboxReadsEveryPageAndAClaimReachesWalletAndOwnedItems()
        {
            Online online = await Online.ConnectAsync("inbox-1", withCatalogue: true);
            var rewardsByMetadata = new Dictionary<string, JArray>
            {
                ["gift-7"] = new JArray(new JObject { ["itemType"] = "Soft", ["amount"] = 100 }, new JObject { ["clientId"] = CardA, ["amount"] = 2 }),
            };
            JObject claimContext = null;
            InProcessPlatform.RegisterQueryHandler("redeem-inbox-item", json =>
            {
                claimContext = JObject.Parse(json);
                var redeemed = new JArray(((JObject)claimContext["inboxItems"]).Properties()
                    .Select(item => new JObject { ["grantedItemData"] = rewardsByMetadata[(string)item.Value] }));
                return new JObject { ["redeemedItemData"] = redeemed }.ToString();
            });
            var service = new GameInboxService(new InboxQuery(online.ServiceQuery, online.ConfigLoader, online.OwnedItems, online.Wallet, online.Compendium, online.DeckQueries.deck, online.Logger));
            service.Pages[""] = Page("page-2", Message("m1", null), Message("m2", "gift-7"));
            service.Pages["page-2"] = Page(null, Message("m3", null));
            Inbox.Setup(service);
            var errors = new List<ErrorResponse>();

            InboxResponse latest = await Inbox.LatestInboxMessagesAsync(null, error => Assert.Fail(error.ToString()));
            InboxServiceResponse claim = await Inbox.ClaimInboxRewards(latest.GetInboxData()[1], errors.Add);

            Assert.Equal(new[] { "m1", "m2", "m3" }, latest.GetInboxData().Select(m => m.messageId));
            Assert.Empty(errors);
            Assert.Equal("gift-7", (string)claimContext["inboxItems"]["m2"]);
            Assert.Equal(2, (int)claimContext["contextVersion"]["major"]);
            Assert.Equal(4, (int)claimContext["contextVersion"]["minor"]);
            Assert.Equal(new[] { "alpha" }, claimContext["setNames"].ToObject<string[]>());
            Assert.Equal(new[] { "deck-def-1_0.0" }, claimContext["deckDefinitionConfigs"].ToObject<string[]>());
            Assert.Equal(100, online.Wallet.currency[CurrencyType.SoftCurrency]);
            Assert.Equal(2, Cards(online)[CardA]);
            Assert.Equal(ItemData.ItemType.Card, claim.redeemedItemData[0].grantedItemData[1].itemType);
        }

        [Fact]
        public async Task InboxClaimV00SendsItsVersionAndPlacesUnspecifiedItemsByCompendium()
        {
            Online online = await Online.ConnectAsync("inbox-2", withCatalogue: true);
            JObject claimContext = null;
            InProcessPlatform.RegisterQueryHandler("redeem-inbox-item", json =>
            {
                claimContext = JObject.Parse(json);
                var granted = new JArray(
                    new JObject { ["clientId"] = BoosterA, ["amount"] = 3 },
                    new JObject { ["clientId"] = SleevesBlue, ["amount"] = 1 },
                    new JObject { ["itemType"] = "Hard", ["amount"] = 5 },
                    new JObject { ["itemType"] = "Referee", ["amount"] = 7 });
                return new JObject { ["redeemedItemData"] = new JArray(new JObject { ["grantedItemData"] = granted }) }.ToString();
            });
            var inboxQuery = new InboxQuery(online.ServiceQuery, online.ConfigLoader, online.OwnedItems, online.Wallet, online.Compendium, online.DeckQueries.deck, online.Logger);

            InboxServiceResponse claim = await inboxQuery.ClaimInboxRewards_V_0_0(new Dictionary<string, string> { ["m9"] = "" }, error => Assert.Fail(error.ToString()));

            Assert.Equal(0, (int)claimContext["contextVersion"]["major"]);
            Assert.Equal(0, (int)claimContext["contextVersion"]["minor"]);
            Assert.Equal("", (string)claimContext["inboxItems"]["m9"]);
            List<ItemData> granted = claim.redeemedItemData[0].grantedItemData;
            Assert.Equal(ItemData.ItemType.Booster, granted[0].itemType);
            Assert.Equal(ItemData.ItemType.CosmeticSleeves, granted[1].itemType);
            var boosters = new Dictionary<string, int>();
            online.OwnedItems.GetCachedBoosters(ref boosters);
            var customizations = new Dictionary<string, int>();
            online.OwnedItems.GetCachedDeckCustomizations(ref customizations);
            Assert.Equal(3, boosters[BoosterA]);
            Assert.Equal(1, customizations[SleevesBlue]);
            Assert.Equal(5, online.Wallet.currency[CurrencyType.HardCurrency]);
            Assert.Equal(7, online.Wallet.currency[CurrencyType.RefereeCurrency]);
        }

        [Fact]
        public async Task InboxErrorsReachTheCallerAndAMissingServiceAnswersUninitialized()
        {
            Assert.Throws<ArgumentNullException>(() => Inbox.Setup(null));
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.LatestInboxMessagesAsync(null)).status);
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.GetInboxMessageById("m1")).status);
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.MarkMessageRecieved("m1")).status);
            Assert.Equal(Status.UNINITIALIZED, (await Inbox.MarkMessageSeen("m1")).status);

            Online online = await Online.ConnectAsync("inbox-3", withCatalogue: true);
            var inboxQuery = new InboxQuery(online.ServiceQuery, online.ConfigLoader, online.OwnedItems, online.Wallet, online.Compendium, online.DeckQueries.deck, online.Logger);
            var service = new GameInboxService(inboxQuery) { Answer = new InboxResponse(ResponseType.MARK_SEEN) { errorResponse = new ClientNetworking.Models.ErrorResponse(404, "no message m1") } };
            Inbox.Setup(service);
            var inboxErrors = new List<ClientNetworking.Models.ErrorResponse>();
            var claimErrors = new List<ErrorResponse>();

            await Inbox.MarkMessageSeen("m1", inboxErrors.Add);
            InboxServiceResponse nullClaim24 = await inboxQuery.ClaimInboxRewards_V_2_4(null, claimErrors.Add);
            InboxServiceResponse nullClaim00 = await inboxQuery.ClaimInboxRewards_V_0_0(null, claimErrors.Add);
            InboxServiceResponse unanswered = await Inbox.ClaimInboxRewards(new Dictionary<string, string> { ["m1"] = "" }, claimErrors.Add);

            Assert.Equal(404, inboxErrors.Single().errors[0].code);
            Assert.Equal(400, nullClaim24.error);
            Assert.Equal(400, nullClaim00.error);
            Assert.Null(unanswered);
            Assert.Equal(50000, claimErrors[0].FirstError.code);
        }

        // Item grants

        [Fact]
        public async Task NewAccountGrantSendsTheConfiguredSetsAndDeckDefinitions()
        {
            Online online = await Online.ConnectAsync("grant-1", withCatalogue: true);
            JObject grantContext = null;
            InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json =>
            {
                grantContext = JObject.Parse(json);
                return new JObject { ["message"] = $"granted {grantContext["setNames"].Count()} sets" }.ToString();
            });

            ItemGrantResponse response = await new ItemGrantQueries(online.ServiceQuery, online.ConfigLoader).GrantsNewAccountAsync(error => Assert.Fail(error.ToString()));

            Assert.Equal("granted 1 sets", response.message);
            Assert.Equal(new[] { "alpha" }, grantContext["setNames"].ToObject<string[]>());
            Assert.Equal(new[] { "deck-def-1_0.0" }, grantContext["deckConfigs"].ToObject<string[]>());
            Assert.Equal((int)SharedLogicUtils.source.DataTypes.Analytics.ActionGroupType.ACCOUNT, (int)grantContext["actionGroupType"]);
        }

        [Fact]
        public async Task NewAccountGrantRefusedReachesOnError()
        {
            Online online = await Online.ConnectAsync("grant-2", withCatalogue: true);
            InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json => new JObject { ["error"] = 42070, ["message"] = "already granted" }.ToString());
            var errors = new List<ErrorResponse>();

            ItemGrantResponse response = await new ItemGrantQueries(online.ServiceQuery, online.ConfigLoader).GrantsNewAccountAsync(errors.Add);

            Assert.Equal(42070, response.error);
            Assert.Equal(42070, errors.Single().FirstError.code);
        }

        // Card dex and research missions

        [Fact]
        public async Task CardDexStatusAndEntriesComeFromThePlatform()
        {
            Online online = await Online.ConnectAsync("dex-1", withCatalogue: false);
            InProcessPlatform.SetCardDexEntry(online.Client.AccountId, CardA, new CardDexEntry { viewed = true });
            InProcessPlatform.RegisterQueryHandler("get-card-dex-status", json =>
                new JObject { ["message"] = "status of " + (RainierContextTypeName(json)) }.ToString());
            var cardDex = new CardDexQueries(online.Client, online.ServiceQuery);

            CardDexStatusResponse status = await cardDex.GetCardDexStatusAsync(error => Assert.Fail(error.ToString()));
            Dictionary<string, CardDexEntry> entries = await cardDex.GetCardDexEntriesAsync(error => Assert.Fail(error.ToString()));

            Assert.Equal("status of CardDexStatus", status.message);
            Assert.True(entries[CardA].viewed);
        }

        [Fact]
        public async Task CardDexFailuresAnswerEmptyAndReachOnError()
        {
            Online online = await Online.ConnectAsync("dex-2", withCatalogue: false);
            InProcessPlatform.RegisterQueryHandler("get-card-dex-status", json => new JObject { ["error"] = 42081, ["message"] = "dex offline" }.ToString());
            var cardDex = new CardDexQueries(online.Client, online.ServiceQuery);
            var errors = new List<ErrorResponse>();

            CardDexStatusResponse status = await cardDex.GetCardDexStatusAsync(errors.Add);

            Assert.NotNull(status);
            Assert.Null(status.message);
            Assert.Equal(42081, errors.Single().FirstError.code);
        }

        [Fact]
        public async Task CardDexInteractionsAreSentWithoutWaiting()
        {
            Online online = await Online.ConnectAsync("dex-3", withCatalogue: false);
            var completedSeen = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            var lastAccessed = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            InProcessPlatform.RegisterQueryHandler("has-interacted-with-completed-expansion", json => { completedSeen.TrySetResult(JObject.Parse(json)); return "{}"; });
            InProcessPlatform.RegisterQueryHandler("update-last-accessed-timestamp", json => { lastAccessed.TrySetResult(JObject.Parse(json)); return "{}"; });
            var cardDex = new CardDexQueries(online.Client, online.ServiceQuery);

            cardDex.MarkClassificationCompletedAsSeenForSet("alpha", default);
            cardDex.SetCardDexAccessedTimestamp(1700000000123);
            cardDex.MarkCardDexEntriesAsViewed(new List<string> { CardA });

            Assert.Equal("alpha", (string)(await completedSeen.Task.WaitAsync(TimeSpan.FromSeconds(5)))["SetId"]);
            Assert.Equal(1700000000123, (long)(await lastAccessed.Task.WaitAsync(TimeSpan.FromSeconds(5)))["LastAccessedUnixMs"]);
            await Eventually(() => InProcessPlatform.ViewedCardDexIds(online.Client.AccountId).Contains(CardA));
        }

        // The platform set-up hosts the research missions service; the game reaches it through the host.
        [Fact]
        public async Task ResearchMissionsLoadFromConfigAdvanceAndGrantRewards()
        {
            const string card = "swsh12-5_111";
            InProcessPlatform.Reset();
            var completed = new HashSet<string> { "rm-1_0.0" };
            await TestPlatform.SetUpPlatformAsync("missions-1", seed: account =>
            {
                SetDocument("research-missions_0.0", new Dictionary<string, string> { ["group-a"] = "[\"rm-1_0.0\",\"rm-2_0.0\"]" });
                SetDocument("rm-1_0.0", new Dictionary<string, string> { ["mission"] = "{}" });
                SetDocument("rm-2_0.0", new Dictionary<string, string> { ["mission"] = "{}" });
                InProcessPlatform.RegisterQueryHandler("research-missions-get-mission-progress", json =>
                    JsonConvert.SerializeObject(Payload(json).Where(completed.Contains).Select(id => new { MissionId = id })));
                InProcessPlatform.RegisterQueryHandler("research-missions-advance-missions-to-completed", json =>
                    JsonConvert.SerializeObject(Payload(json).Where(completed.Add).ToList()));
                InProcessPlatform.RegisterQueryHandler("research-missions-grant-completed-mission-rewards", json =>
                    new JObject
                    {
                        ["completedMissionRewards"] = new JObject(Payload(json).Where(completed.Contains).Select(id => new JProperty(id,
                            new JArray(new JObject { ["itemType"] = "Card", ["clientId"] = card, ["amount"] = 1 }, new JObject { ["itemType"] = "SoftCurrency", ["amount"] = 25 }))))
                    }.ToString());
            });
            IResearchMissionProgressService missions = ResearchMissionsServiceHost.HostedService;
            var both = new HashSet<string> { "rm-1_0.0", "rm-2_0.0" };

            var groups = await missions.GetAllMissions();
            var progressBefore = await missions.GetMissionProgress(both);
            var advanced = await missions.AdvanceMissionsToCompletedState(both);
            var progressAfter = await missions.GetMissionProgress(both);
            var rewards = await missions.GrantRewardsForCompletedMissions(both);
            var cards = new Dictionary<string, int>();
            InventoryService.GetCachedOwnedCards(ref cards);
            ClientHandler.instance.Disconnect();

            Assert.Equal("group-a", groups.Single().GroupId);
            Assert.Equal(new[] { "rm-1_0.0", "rm-2_0.0" }, groups.Single().Missions.Select(m => m.MissionId));
            Assert.Equal(new[] { "rm-1_0.0" }, progressBefore.Keys);
            Assert.Equal(new[] { "rm-2_0.0" }, advanced);
            Assert.Equal(both, progressAfter.Keys.ToHashSet());
            Assert.Equal(both, rewards.Select(r => r.claimedMissionId).ToHashSet());
            Assert.Equal(2, cards[card]);
            Assert.Equal(50, Commerce.GetCachedCurrency()[CurrencyType.SoftCurrency]);
        }

        [Fact]
        public async Task ResearchMissionsRefuseBadInputAndFailedQueries()
        {
            Online online = await Online.ConnectAsync("missions-2", withCatalogue: false);
            InProcessPlatform.RegisterQueryHandler("research-missions-grant-completed-mission-rewards", json => "null");
            var missions = new ServerBackedResearchMissionProgressService(online.ServiceQuery, online.Wallet, online.OwnedItems, online.ConfigLoader, online.Logger);
            var one = new HashSet<string> { "rm-1_0.0" };

            await Assert.ThrowsAsync<ArgumentNullException>(() => missions.GetMissionProgress(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => missions.AdvanceMissionsToCompletedState(null));
            await Assert.ThrowsAsync<ArgumentNullException>(() => missions.GrantRewardsForCompletedMissions(null));
            Assert.Empty(await missions.GetMissionProgress(new HashSet<string>()));
            Assert.Empty(await missions.AdvanceMissionsToCompletedState(new HashSet<string>()));
            Assert.Empty(await missions.GrantRewardsForCompletedMissions(new HashSet<string>()));
            Exception unregistered = await Assert.ThrowsAsync<Exception>(() => missions.GetMissionProgress(one));
            await Assert.ThrowsAsync<Exception>(() => missions.AdvanceMissionsToCompletedState(one));
            await Assert.ThrowsAsync<Exception>(() => missions.GrantRewardsForCompletedMissions(one));
            await Assert.ThrowsAsync<DataSourceUnavailableException>(() => missions.GetAllMissions());
            Assert.Contains("50000", unregistered.Message);
        }

        // Build & Battle

        [Fact]
        public async Task BuildAndBattleRunStartAddsTheGrantedDeckToTheDeckCollection()
        {
            Online online = await Online.ConnectAsync("bnb-1", withCatalogue: true);
            CountedItem cardA = InventoryServiceUtils.GuidToCountedItem(CardAGuid, 1);
            InProcessPlatform.RegisterQueryHandler("build-and-battle-deduct-currency-start-run",
                json => new JObject { ["message"] = "run started by " + JObject.Parse(json)["query"] }.ToString(),
                json => new List<PlayerCollection>
                {
                    new PlayerCollection { id = "run-deck", name = "Run deck", metadata = "deck,coin-1,db-1,cs-blue,,BuildAndBattle,0,True,False", items = new List<PlayerItem> { new PlayerItem { hi = cardA.hi, lo = cardA.lo, count = 3 } } },
                });
            BuildAndBattle.Setup(new PlatformBuildAndBattleQuery(online.ServiceQuery, online.DeckQueries.deck), online.Wallet.UpdateCachedCurrency, online.OwnedItems.AddItemsToCacheByItemData);

            BuildAndBattleResponse response = await BuildAndBattle.Query.DeductCurrencyStartRun(error => Assert.Fail(error.ToString()));

            Assert.Equal("run started by build-and-battle-deduct-currency-start-run", response.message);
            Assert.True(online.DeckQueries.deck.TryGetCachedCollection("run-deck", out SharedSDKUtils.DeckInfo deck));
            Assert.Equal("Run deck", deck.deckName);
            Assert.Equal(3, deck.cards[CardA]);
            Assert.Equal("BuildAndBattle", deck.CreationSource);
        }

        // Learning lab, consent, analytics, news

        [Fact]
        public async Task LessonProgressSetIsReadBack()
        {
            Online online = await Online.ConnectAsync("lab-1", withCatalogue: false);
            var progress = new Dictionary<string, LessonStatus>();
            var stored = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            InProcessPlatform.RegisterQueryHandler("set-lesson-progress", json =>
            {
                JObject context = JObject.Parse(json);
                lock (progress)
                {
                    progress[(string)context["LessonKey"]] = context["LessonStatus"].ToObject<LessonStatus>();
                }
                stored.TrySetResult(true);
                return "{}";
            });
            InProcessPlatform.RegisterQueryHandler("get-lesson-progress", json => { lock (progress) { return JsonConvert.SerializeObject(new { LessonProgress = progress }); } });
            var learningLab = new LearningLabQueries(online.ServiceQuery);

            learningLab.SetLessonProgress("lesson-attack", LessonStatus.InProgress);
            await stored.Task.WaitAsync(TimeSpan.FromSeconds(5));
            Dictionary<string, LessonStatus> read = await learningLab.GetLessonProgressAsync(error => Assert.Fail(error.ToString()));

            Assert.Equal(LessonStatus.InProgress, read.Single(p => p.Key == "lesson-attack").Value);
        }

        [Fact]
        public async Task LessonProgressUnreadableAnswersEmpty()
        {
            Online online = await Online.ConnectAsync("lab-2", withCatalogue: false);
            InProcessPlatform.RegisterQueryHandler("get-lesson-progress", json => new JObject { ["error"] = 42090, ["message"] = "lab closed" }.ToString());
            var errors = new List<ErrorResponse>();

            Dictionary<string, LessonStatus> read = await new LearningLabQueries(online.ServiceQuery).GetLessonProgressAsync(errors.Add);

            Assert.Empty(read);
            Assert.Equal(42090, errors.Single().FirstError.code);
        }

        [Fact]
        public async Task ConsentSetIsReadBackAndARefusalAnswersFalse()
        {
            Online online = await Online.ConnectAsync("consent-1", withCatalogue: false);
            string storedConsent = "[]";
            InProcessPlatform.RegisterQueryHandler("update-consent", json =>
            {
                JToken consent = JObject.Parse(json)["consent"];
                if (consent.Any(c => string.IsNullOrEmpty((string)c["contractId"])))
                {
                    return new JObject { ["error"] = 42091, ["message"] = "unknown contract" }.ToString();
                }
                storedConsent = consent.ToString();
                return "{}";
            });
            InProcessPlatform.RegisterQueryHandler("get-consent", json => new JObject { ["consentDataCollection"] = JArray.Parse(storedConsent) }.ToString());
            Consent.Setup(online.ServiceQuery);
            var errors = new List<ErrorResponse>();

            bool set = await Consent.SetConsentAsync(new List<ConsentData> { new ConsentData { contractId = "terms-2024", accepted = true } }, error => Assert.Fail(error.ToString()));
            bool refused = await Consent.SetConsentAsync(new List<ConsentData> { new ConsentData { accepted = true } }, errors.Add);
            List<ConsentData> read = await Consent.GetConsentAsync(error => Assert.Fail(error.ToString()));

            Assert.True(set);
            Assert.False(refused);
            Assert.Equal(42091, errors.Single().FirstError.code);
            Assert.Equal("terms-2024", read.Single().contractId);
            Assert.True(read.Single().accepted);
        }

        [Fact]
        public async Task AnalyticsEventsAreSentAndARefusalAnswersFalse()
        {
            Online online = await Online.ConnectAsync("analytics-1", withCatalogue: false);
            var sent = new List<JObject>();
            InProcessPlatform.RegisterQueryHandler("update-parameters", json => { sent.Add(JObject.Parse(json)); return "{}"; });
            InProcessPlatform.RegisterQueryHandler("send-analytics", json => { sent.Add(JObject.Parse(json)); return "{}"; });
            InProcessPlatform.RegisterQueryHandler("send-ftue-analytics", json => new JObject { ["error"] = 42092, ["message"] = "ftue over" }.ToString());
            ClientAnalytics.Setup(new ClientAnalyticsQuery(online.ServiceQuery));
            var errors = new List<ErrorResponse>();

            bool parametersSet = await ClientAnalytics.SetClientAnalyticsAsync(new ClientAnalyticsData { locale = "fr-FR", deviceOS = "Android" });
            bool eventSent = await ClientAnalytics.SendAnalyticsAsync("deck_built", new Dictionary<string, object> { ["cards"] = 40 }, error => Assert.Fail(error.ToString()));
            bool ftueSent = await ClientAnalytics.SendFTUEAnalyticsAsync("ftue_step", 12, new Dictionary<string, object>(), errors.Add);

            Assert.True(parametersSet);
            Assert.True(eventSent);
            Assert.False(ftueSent);
            Assert.Equal("fr-FR", (string)sent[0]["clientAnalyticsData"]["locale"]);
            Assert.Equal("deck_built", (string)sent[1]["eventType"]);
            Assert.Equal(40, (int)sent[1]["listOfKeysToAdd"][0]["cards"]);
            Assert.Equal(42092, errors.Single().FirstError.code);
        }

        [Fact]
        public async Task NewsMarkedReadIsReadBackInTheNextSession()
        {
            Online online = await Online.ConnectAsync("news-1", withCatalogue: false);
            ReadNews.Setup(online.ServiceQuery);
            var firstReadErrors = new List<ErrorResponse>();

            bool marked = await ReadNews.SetNewsItemReadAsync("news-42", firstReadErrors.Add);
            bool markedAgain = await ReadNews.SetNewsItemReadAsync("news-42", error => Assert.Fail(error.ToString()));
            ReadNews.Setup(new PlatformQuery(await TestPlatform.ConnectAsync("news-1")));
            IReadOnlyCollection<string> read = await ReadNews.GetReadNewsAsync(error => Assert.Fail(error.ToString()));

            Assert.True(marked);
            Assert.True(markedAgain);
            Assert.Equal(new[] { "news-42" }, read);
            Assert.True(await ReadNews.IsNewsReadAsync("news-42", error => Assert.Fail(error.ToString())));
            Assert.False(await ReadNews.IsNewsReadAsync("news-43", error => Assert.Fail(error.ToString())));
            // a new player has no read news yet: the platform answers "not found" once
            Assert.Equal(404, firstReadErrors.Last().FirstError.code);
        }

        // helpers

        // The services of PlatformRainierClient.Setup's platform branch, over the stand-in platform.
        private sealed class Online
        {
            public IClient Client;
            public IServiceQuery ServiceQuery;
            public IConfigLoader ConfigLoader;
            public RainierCompendiumLoader Compendium;
            public WalletService Wallet;
            public OwnedItemsHelper OwnedItems;
            public DeckQueries DeckQueries;
            public readonly ILogger Logger = new NullLogger();

            public static async Task<Online> ConnectAsync(string installId, bool withCatalogue)
            {
                InProcessPlatform.Reset();
                if (withCatalogue)
                {
                    SeedCatalogue();
                }
                var online = new Online { Client = await TestPlatform.ConnectAsync(installId) };
                string storage = TestPlatform.NewTempDirectory();
                online.ConfigLoader = new PlatformConfigLoader(online.Client, Path.Combine(storage, "config-cache"), online.Logger);
                var featureFlags = new ConfigFeatureFlagService(online.ConfigLoader, online.Logger);
                online.Compendium = new RainierCompendiumLoader(online.ConfigLoader);
                var inventoryService = new PlatformInventoryService(online.Client, online.Compendium);
                online.ServiceQuery = new PlatformQuery(online.Client);
                var collectionService = new PlatformCollectionService(online.Logger, new RainierCompendiumMismatchLoader(online.ConfigLoader), new ClientAnalyticsQuery(online.ServiceQuery));
                online.Wallet = new WalletService(new PlatformWallet(online.ServiceQuery, featureFlags));
                online.OwnedItems = new OwnedItemsHelper(online.Compendium, online.Wallet, online.Logger);
                online.DeckQueries = new DeckQueries(inventoryService, collectionService, online.OwnedItems, Path.Combine(storage, online.Client.AccountId), online.Logger);
                if (withCatalogue)
                {
                    // as InventoryQueries.Setup loads the compendiums
                    await inventoryService.GetCompendiumAsync(error => Assert.Fail(error.ToString()), true);
                }
                return online;
            }
        }

        // One card set, a booster, a sleeve and a deck definition.
        private static void SeedCatalogue()
        {
            SetDocument("set-manifest_0.0", new Dictionary<string, string> { ["manifest"] = "{\"sets\":[\"alpha\"]}" });
            SetDocument("alpha-compendium_0.0", new Dictionary<string, string> { ["compendium"] = JsonConvert.SerializeObject(new Dictionary<string, string> { [CardA] = CardAGuid }) });
            SetDocument("booster-compendium_0.0", new Dictionary<string, string> { ["compendium"] = JsonConvert.SerializeObject(new Dictionary<string, string> { [BoosterA] = BoosterAGuid }) });
            SetDocument("deck-customization-compendium_0.0", new Dictionary<string, string> { ["compendium"] = JsonConvert.SerializeObject(new Dictionary<string, string> { [SleevesBlue] = SleevesBlueGuid }) });
            SetDocument("avatar-compendium_0.0", new Dictionary<string, string> { ["compendium"] = "{}" });
            SetDocument(BattleBoxConfig.DOC_COMPENDIUM, new Dictionary<string, string> { ["compendium"] = "{}" });
            SetDocument("deck-definition-manifest_0.0", new Dictionary<string, string> { ["decks"] = "{\"starter\":[\"deck-def-1_0.0\"]}" });
        }

        private static void SetDocument(string docId, Dictionary<string, string> jsonByKey)
        {
            InProcessPlatform.SetConfigDocument(docId, jsonByKey.ToDictionary(p => p.Key, p => new ConfigDocumentValue { contentType = "application/json", contentString = p.Value }));
        }

        private static InboxResponse Page(string nextPaginationKey, params MessageInfo[] messages)
        {
            var page = new InboxResponse(ResponseType.GET_LATEST_MESSAGES) { paginationKey = nextPaginationKey };
            page.AddInboxData(messages.ToList());
            return page;
        }

        private static MessageInfo Message(string messageId, string rewardMetadata)
        {
            var data = new Dictionary<string, string>();
            if (rewardMetadata != null)
            {
                data["action"] = JsonConvert.SerializeObject(new { metadata = rewardMetadata });
            }
            return new MessageInfo { messageId = messageId, data = data };
        }

        private static Dictionary<string, int> Cards(Online online)
        {
            var cards = new Dictionary<string, int>();
            online.OwnedItems.GetCachedCards(ref cards);
            return cards;
        }

        private static List<string> Payload(string contextJson) => JObject.Parse(contextJson)["payload"].ToObject<List<string>>();

        private static string RainierContextTypeName(string contextJson) =>
            ((SharedLogicUtils.source.Services.Query.Contexts.RainierContext.RainierContextType)(int)JObject.Parse(contextJson)["queryType"]).ToString();

        private static async Task Eventually(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
            {
                await Task.Delay(50);
            }
            Assert.True(condition());
        }

        // The game's inbox service (the game hands the facade its own): pages of messages, and claims through InboxQuery.
        private sealed class GameInboxService : IInboxService
        {
            public readonly Dictionary<string, InboxResponse> Pages = new Dictionary<string, InboxResponse>();
            public InboxResponse Answer;
            private readonly InboxQuery inboxQuery;

            public GameInboxService(InboxQuery inboxQuery)
            {
                this.inboxQuery = inboxQuery;
            }

            public Task<InboxResponse> LatestInboxMessagesAsync(string paginationKey) => Task.FromResult(Pages[paginationKey ?? ""]);

            public Task<InboxResponse> GetInboxMessageAsync(string messageId) => Task.FromResult(Answer);

            public Task<InboxResponse> MarkReceivedAsync(string messageId) => Task.FromResult(Answer);

            public Task<InboxResponse> MarkSeenAsync(string messageId) => Task.FromResult(Answer);

            public Task<InboxServiceResponse> ClaimInboxRewards(Dictionary<string, string> rewardsByMessageIds, Action<ErrorResponse> onError = null, bool isVerbose = false) =>
                inboxQuery.ClaimInboxRewards_V_2_4(rewardsByMessageIds, onError, isVerbose);
        }
    }
}
