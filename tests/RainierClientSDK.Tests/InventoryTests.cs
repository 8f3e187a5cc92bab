/*
 * Tests for the InventoryService facade, each driving it through a set-up client and checking its
 * caches, its callbacks and what reaches the server. Platform tests reset InProcessPlatform and
 * register query handlers that play the server side before calling SetUpPlatformAsync, so queries
 * made during set-up already reach them. Each test then checks the facade's caches, the JSON the
 * handlers captured, the errors given to onError callbacks, and the collections read back from the
 * platform. InventoryService is reached through static members, so each test sets up again before
 * reading it. Fail, Cached, the set-up helpers and the item guid constants come from the
 * statically imported TestPlatform.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Inventory;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Inventory.Outfit;
using RainierClientSDK.source.Utils;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.Analytics;
using SharedLogicUtils.source.Services.Query.Contexts;
using SharedLogicUtils.source.Services.Query.Responses;
using SharedSDKUtils;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // The InventoryService facade (owned items, boosters and battle boxes, dust, decks, outfits and look),
    // joined as PlatformRainierClient.Setup (stand-in platform) and LocalRainierClient.Setup join it.
    public class InventoryTests
    {
        // Owned items

        [Fact]
        public async Task OwnedItemsAreSortedByKindCachedAtSetUpAndFetchedAgain()
        {
            // Reset first, so grants, handlers and wallets from earlier tests do not carry into
            // this one.
            InProcessPlatform.Reset();
            // One grant of each kind, with distinct counts, so each count can be traced to the
            // cache it lands in.
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-owned", new Dictionary<string, int>
            {
                [Card111Guid] = 3, [HairRedFemaleGuid] = 1, [BoosterGuid] = 2, [BattleBoxGuid] = 1, [SleeveGuid] = 1,
            });
            // Granted after set-up, so the set-up cache does not hold it: it is absent from the
            // cached cards but present in the fetched ones.
            InProcessPlatform.GrantItem(rainier.AccountID, Sv1002Guid, 2);

            // Cached reads one of the caches that set-up filled, without a new request.
            Dictionary<string, int> cached = Cached(InventoryService.GetCachedOwnedCards);
            // Fail as onError makes any reported error fail the test; unlike the cached read, this
            // fetch asks the platform again.
            Dictionary<string, int> fetched = await InventoryService.GetOwnedCardsAsync(new Dictionary<string, int>(), Fail);

            Assert.Equal(InventoryStatus.READY, InventoryService.status);
            // Platform guids are shown as client ids, and each kind is kept in its own cache.
            Assert.Equal(new Dictionary<string, int> { ["swsh12-5_111"] = 3 }, cached);
            Assert.Equal(new Dictionary<string, int> { ["av_f_HairStyle_red"] = 1 }, Cached(InventoryService.GetCachedOwnedOutfitItems));
            Assert.Equal(new Dictionary<string, int> { ["bst_swsh12-5"] = 2 }, Cached(InventoryService.GetCachedBoosters));
            Assert.Equal(new Dictionary<string, int> { ["bb_swsh12-5"] = 1 }, Cached(InventoryService.GetCachedBattleBoxes));
            // The sleeve grant lands in the deck customizations cache.
            Assert.Equal(new Dictionary<string, int> { ["cs_tcgl-default_redblue"] = 1 }, Cached(InventoryService.GetCachedDeckCustomizations));
            Assert.Equal(1, InventoryService.GetDeckCustomizationCount("cs_tcgl-default_redblue"));
            // The fetch has the 3 cards from set-up plus the 2 granted later.
            Assert.Equal(new Dictionary<string, int> { ["swsh12-5_111"] = 3, ["sv1-002"] = 2 }, fetched);
        }

        [Fact]
        public async Task ItemsTheCompendiumDoesNotKnowAreRepairedByTheServerAtSetUp()
        {
            InProcessPlatform.Reset();
            // Guids the compendium does not know, so set-up asks the server to repair them.
            const string oldGuid = "00000001-0000-0000-0000-000000000999";
            const string lostGuid = "00000001-0000-0000-0000-000000000998";
            JObject sent = null;
            // Registered before set-up, because the repair query is made while setting up.
            InProcessPlatform.RegisterQueryHandler("inventory-setup-repair-item-guids", json =>
            {
                sent = JObject.Parse(json);
                // the server knows the new guid of one of them
                var newGuids = new Dictionary<string, string> { [oldGuid] = Card111Guid };
                // The handler remaps only oldGuid, to the card 111 guid with its count of 2, and
                // reports lostGuid as failed.
                var items = sent["itemsToRepair"].ToObject<Dictionary<string, int>>();
                return JsonConvert.SerializeObject(new InventoryRepairResponse
                {
                    remappedItems = items.Where(i => newGuids.ContainsKey(i.Key)).ToDictionary(i => newGuids[i.Key], i => i.Value),
                    failedItems = items.Where(i => !newGuids.ContainsKey(i.Key)).ToDictionary(i => i.Key, i => i.Value),
                });
            });

            // The account owns 1 known card 111, 2 of oldGuid and 1 of lostGuid.
            await SetUpPlatformAsync("inventory-repair", new Dictionary<string, int> { [Card111Guid] = 1, [oldGuid] = 2, [lostGuid] = 1 });

            // Only the unknown guids are sent for repair; the known card 111 is left out.
            Assert.Equal(new Dictionary<string, int> { [oldGuid] = 2, [lostGuid] = 1 }, sent["itemsToRepair"].ToObject<Dictionary<string, int>>());
            // The 1 owned card plus the 2 remapped ones give 3; the failed item is kept out of the
            // cache.
            Assert.Equal(new Dictionary<string, int> { ["swsh12-5_111"] = 3 }, Cached(InventoryService.GetCachedOwnedCards));
        }

        // Boosters and battle boxes

        [Fact]
        public async Task AnOpenedBoosterPutsItsCardsInTheOwnedCards()
        {
            InProcessPlatform.Reset();
            JObject sent = null;
            InProcessPlatform.RegisterQueryHandler("booster-setup-open-booster", json =>
            {
                sent = JObject.Parse(json);
                // the server draws one card of each drop table the client named, for every pack
                var dropTables = new Dictionary<string, string[]> { ["swsh12-5-droptable_0.0"] = new[] { "swsh12-5_111", "ec_4" } };
                // Each drop table named in the request yields its cards; the one table here yields
                // two.
                string[] cards = sent["dropTableConfigs"].SelectMany(table => dropTables[(string)table]).ToArray();
                // One opened booster per copy of each pack asked for, all with the same cards.
                return JsonConvert.SerializeObject(new BoosterOpenResponse
                {
                    boosters = sent["packQuantity"].ToObject<Dictionary<string, int>>()
                        .SelectMany(pack => Enumerable.Repeat(new BoosterOpenResponse.OpenedBooster { boosterId = pack.Key, cards = cards.ToList() }, pack.Value))
                        .ToList(),
                });
            });
            // Two boosters and one card 111 to start with.
            await SetUpPlatformAsync("inventory-booster", new Dictionary<string, int> { [BoosterGuid] = 2, [Card111Guid] = 1 });

            BoosterOpenResponse opened = await InventoryService.OpenBoosterAsync_V_0_5(
                new BoosterContext { packQuantity = new Dictionary<string, int> { ["bst_swsh12-5"] = 1 } }, Fail);

            // The client names the compendium documents of both sets in the request.
            Assert.Equal(new[] { "swsh12-5-compendium_0.0", "sv1-compendium_0.0" }, sent["compendiumConfigs"].ToObject<string[]>());
            Assert.Equal(new[] { "swsh12-5_111", "ec_4" }, Assert.Single(opened.boosters).cards);
            // Card 111 goes from 1 to 2 and ec_4 appears with 1.
            Assert.Equal(new Dictionary<string, int> { ["swsh12-5_111"] = 2, ["ec_4"] = 1 }, Cached(InventoryService.GetCachedOwnedCards));
            // Opening one of the two boosters leaves 1.
            Assert.Equal(new Dictionary<string, int> { ["bst_swsh12-5"] = 1 }, Cached(InventoryService.GetCachedBoosters));
        }

        [Fact]
        public async Task AnOpenedBattleBoxPutsItsCardsAndPromoInTheOwnedCards()
        {
            InProcessPlatform.Reset();
            JObject sent = null;
            InProcessPlatform.RegisterQueryHandler("booster-setup-open-battle-box", json =>
            {
                sent = JObject.Parse(json);
                // the server opens each battle box document the client named to its cards, with one promo card
                var boxCards = new Dictionary<string, string[]> { ["bb_swsh12-5_0.0"] = new[] { "swsh12-5_111", "ec_4" } };
                return JsonConvert.SerializeObject(new BattleBoxOpenResponse
                {
                    battleBoxes = sent["boxes"].ToObject<Dictionary<string, int>>().Keys
                        .Select(box => new BattleBoxOpenResponse.OpenedBattleBox { battleBoxId = box, claimedPromoCard = "sv1-002", boxCards = boxCards[box + "_0.0"].ToList() })
                        .ToList(),
                });
            });
            await SetUpPlatformAsync("inventory-battle-box", new Dictionary<string, int> { [BattleBoxGuid] = 1 });

            await InventoryService.OpenBattleBoxAsync_V_1_1(new BattleBoxContext { boxes = new Dictionary<string, int> { ["bb_swsh12-5"] = 1 } }, Fail);

            // The client names the battle box document built from the box id.
            Assert.Equal(new[] { "bb_swsh12-5_0.0" }, sent["battleBoxConfigs"].ToObject<string[]>());
            // The promo card and both box cards are added once each.
            Assert.Equal(new Dictionary<string, int> { ["sv1-002"] = 1, ["swsh12-5_111"] = 1, ["ec_4"] = 1 }, Cached(InventoryService.GetCachedOwnedCards));
            // The box count drops to 0 and the key stays in the cache.
            Assert.Equal(new Dictionary<string, int> { ["bb_swsh12-5"] = 0 }, Cached(InventoryService.GetCachedBattleBoxes));
        }

        [Fact]
        public async Task AnUnknownBattleBoxOrARefusedBoosterLeavesTheOwnedItemsAndReachesOnError()
        {
            InProcessPlatform.Reset();
            bool battleBoxQueried = false;
            // The flag shows whether the client reached the server for the battle box.
            InProcessPlatform.RegisterQueryHandler("booster-setup-open-battle-box", json => { battleBoxQueried = true; return "{}"; });
            // A server reply that carries an error code and message in place of a result.
            InProcessPlatform.RegisterQueryHandler("booster-setup-open-booster", json => "{\"error\":42060,\"message\":\"no booster left\"}");
            await SetUpPlatformAsync("inventory-booster-refused", new Dictionary<string, int> { [BoosterGuid] = 1, [BattleBoxGuid] = 1 });
            var boxErrors = new List<ErrorResponse>();
            var boosterErrors = new List<ErrorResponse>();

            // "bb_nope" is not an owned or known box, so the client rejects it without a query.
            BattleBoxOpenResponse box = await InventoryService.OpenBattleBoxAsync_V_1_1(
                new BattleBoxContext { boxes = new Dictionary<string, int> { ["bb_nope"] = 1 } }, boxErrors.Add);
            BoosterOpenResponse booster = await InventoryService.OpenBoosterAsync_V_0_5(
                new BoosterContext { packQuantity = new Dictionary<string, int> { ["bst_swsh12-5"] = 1 } }, boosterErrors.Add);

            Assert.Null(box);
            Assert.False(battleBoxQueried);
            // Last is used so the test does not depend on how many errors were reported.
            Assert.Equal(44002, boxErrors.Last().FirstError.code);
            // The server error reaches onError, and its message is also on the returned response.
            Assert.Equal((42060, "no booster left"), (Assert.Single(boosterErrors).FirstError.code, booster.message));
            // Neither failure adds a card, and neither box nor booster count drops.
            Assert.Empty(Cached(InventoryService.GetCachedOwnedCards));
            Assert.Equal(new Dictionary<string, int> { ["bst_swsh12-5"] = 1 }, Cached(InventoryService.GetCachedBoosters));
            Assert.Equal(new Dictionary<string, int> { ["bb_swsh12-5"] = 1 }, Cached(InventoryService.GetCachedBattleBoxes));
        }

        // Dust

        // The server turns every copy but one of the items it knows to 5 DustSpark each.
        private static Func<JObject> RegisterDustServer(Dictionary<string, int> owned)
        {
            // Captures the last request so the test can check what the client sent.
            JObject sent = null;
            InProcessPlatform.RegisterQueryHandler("dust-items-v-0-1", json =>
            {
                sent = JObject.Parse(json);
                return JsonConvert.SerializeObject(new DustResponse
                {
                    results = sent["itemIds"].Select(id => ((string)id).ToLower()).Where(owned.ContainsKey)
                        .Select(id => new DustResult { clientId = id, howManyTurnedToDust = owned[id] - 1, currencyType = CurrencyType.DustSpark, currencyRewarded = 5 * (owned[id] - 1), maximumOwnedItems = 1, currentOwned = 1 })
                        .ToList(),
                });
            });
            // A getter, because the request exists only after the test dusts.
            return () => sent;
        }

        [Fact]
        public async Task DustingLowersTheOwnedCountsAndRaisesTheWallet()
        {
            InProcessPlatform.Reset();
            // The server side owns 4 of card 111 and 10 of ec_4, matching the set-up grants.
            Func<JObject> sent = RegisterDustServer(new Dictionary<string, int> { ["swsh12-5_111"] = 4, ["ec_4"] = 10 });
            await SetUpPlatformAsync("inventory-dust", new Dictionary<string, int> { [Card111Guid] = 4, [Ec4Guid] = 10 },
                accountId => InProcessPlatform.SeedWallet(accountId, "DustSpark", 10));
            ReadOnlyDictionary<CurrencyType, long> wallet = null;
            // Captures the currencies the client pushes after dusting.
            Commerce.OnCurrencyUpdated = currencies => wallet = currencies;

            DustResponse dusted = await InventoryService.DustItemsAsync(new List<string> { "swsh12-5_111", "EC_4" }, ActionGroupType.None, Fail);

            // The request meta carries the set ids joined by commas.
            Assert.Equal("swsh12-5,sv1", (string)sent()["meta"]);
            // Results carry the ids as the caller passed them ("EC_4" back, not "ec_4"); 4 − 1 = 3
            // and 10 − 1 = 9 copies are dusted.
            Assert.Equal(new[] { ("swsh12-5_111", 3, 5L), ("EC_4", 9, 5L) }, dusted.results.Select(r => (r.clientId, r.howManyTurnedToDust, r.currencyRewarded)));
            // Each card keeps one copy: 4 − 3 = 1 and 10 − 9 = 1.
            Assert.Equal(new Dictionary<string, int> { ["swsh12-5_111"] = 1, ["ec_4"] = 1 }, Cached(InventoryService.GetCachedOwnedCards));
            // The handler rewards 5 × 3 = 15 and 5 × 9 = 45, so the wallet goes from 10 to 70.
            Assert.Equal(10 + 5 * 3 + 5 * 9, wallet[CurrencyType.DustSpark]);
        }

        [Fact]
        public async Task AnItemTheServerDidNotDustIsReportedAndAllItemsAreDustedOnTheServer()
        {
            InProcessPlatform.Reset();
            // The server side knows only ec_4, so card 111 gets no result.
            RegisterDustServer(new Dictionary<string, int> { ["ec_4"] = 3 });
            // dusting all twice: the second time nothing is left
            int dustAllCalls = 0;
            // The first dust-all succeeds; every later call gets an error reply.
            InProcessPlatform.RegisterQueryHandler("dust-all-items-v-0-1", json => ++dustAllCalls > 1
                ? "{\"error\":42061,\"message\":\"nothing to dust\"}"
                : JsonConvert.SerializeObject(new DustResponse { results = new List<DustResult> { new DustResult { clientId = "ec_4", howManyTurnedToDust = 2 } } }));
            await SetUpPlatformAsync("inventory-dust-errors", new Dictionary<string, int> { [Ec4Guid] = 3 });
            var errors = new List<ErrorResponse>();
            var allErrors = new List<ErrorResponse>();

            // The result for ec_4 comes back, and the missing card 111 is reported through onError
            // as 42043.
            DustResponse dusted = await InventoryService.DustItemsAsync(new List<string> { "ec_4", "swsh12-5_111" }, ActionGroupType.None, errors.Add);
            DustResponse all = await InventoryService.DustAllItemsAsync(ActionGroupType.ACCOUNT, Fail);
            // The second dust-all gets the server's refusal.
            DustResponse refused = await InventoryService.DustAllItemsAsync(ActionGroupType.ACCOUNT, allErrors.Add);

            Assert.Equal("ec_4", Assert.Single(dusted.results).clientId);
            Assert.Equal(42043, Assert.Single(errors).FirstError.code);
            Assert.Equal(2, Assert.Single(all.results).howManyTurnedToDust);
            Assert.Equal(42061, Assert.Single(allErrors).FirstError.code);
            // The refusal message is also on the returned response.
            Assert.Equal("nothing to dust", refused.message);
        }

        [Fact]
        public async Task DustingAllLowersTheOwnedCountsAndRaisesTheWallet()
        {
            InProcessPlatform.Reset();
            // One result: 9 ec_4 dusted for 45 DustSpark.
            InProcessPlatform.RegisterQueryHandler("dust-all-items-v-0-1", json => JsonConvert.SerializeObject(new DustResponse
            {
                results = new List<DustResult> { new DustResult { clientId = "ec_4", howManyTurnedToDust = 9, currencyType = CurrencyType.DustSpark, currencyRewarded = 45 } }
            }));
            await SetUpPlatformAsync("inventory-dust-all", new Dictionary<string, int> { [Ec4Guid] = 10 },
                accountId => InProcessPlatform.SeedWallet(accountId, "DustSpark", 10));

            await InventoryService.DustAllItemsAsync(ActionGroupType.ACCOUNT, Fail);

            // 10 − 9 leaves 1 ec_4 in the cache.
            Assert.Equal(new Dictionary<string, int> { ["ec_4"] = 1 }, Cached(InventoryService.GetCachedOwnedCards));
            // 10 seeded plus 45 rewarded give 55 in the Commerce currency cache.
            Assert.Equal(10 + 45, Commerce.GetCachedCurrency()[CurrencyType.DustSpark]);
        }

        // Decks

        [Fact]
        public async Task ADeckIsCreatedUpdatedAndDeletedOnThePlatform()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-deck");
            var created = new List<CollectionData>();
            var updated = new List<(CollectionData previous, CollectionData updated)>();
            // Records the creation event, so its id can be matched to the collection on the
            // platform.
            InventoryService.CollectionService.OnCollectionCreated += created.Add;
            InventoryService.CollectionService.OnCollectionUpdated += (previous, data) => updated.Add((previous, data));
            var deck = new DeckInfo
            {
                deckName = "Fire", coin = "cn_tcgl-default_redblue_mtl", deckBox = "db_tcgl-default_redblue", sleeve = "cs_tcgl-default_redblue",
                cards = new Dictionary<string, int> { ["swsh12-5_111"] = 4, ["ec_4"] = 56 },
            };

            // UpdateCollection only caches the deck; the save after it sends the change.
            InventoryService.deck.UpdateCollection(deck, Fail);
            bool createdSaved = await InventoryService.deck.SaveCollectionsAsync(Fail);
            // Reads the collection back from the platform rather than from the client cache.
            GetCollectionResponse onPlatform = Assert.Single(await PlatformCollectionsAsync(rainier.Client));
            deck.cards["ec_4"] = 55;
            deck.cards["sv1-002"] = 1;
            InventoryService.deck.UpdateCollection(deck, Fail);
            bool updatedSaved = await InventoryService.deck.SaveCollectionsAsync(Fail);
            GetCollectionResponse updatedOnPlatform = Assert.Single(await PlatformCollectionsAsync(rainier.Client));
            // Delete marks the deck; the following save removes it from the platform.
            InventoryService.deck.DeleteCollection(deck, Fail);
            bool deletedSaved = await InventoryService.deck.SaveCollectionsAsync(Fail);

            Assert.True(createdSaved && updatedSaved && deletedSaved);
            // Metadata is a comma-joined line of kind, coin, deck box, sleeve, two empty fields, a
            // counter and two flags.
            Assert.Equal(("Fire", "deck,cn_tcgl-default_redblue_mtl,db_tcgl-default_redblue,cs_tcgl-default_redblue,,,0,False,False"), (onPlatform.name, onPlatform.metadata));
            // Cards are stored on the platform under their guids.
            Assert.Equal(new Dictionary<string, int> { [Card111Guid] = 4, [Ec4Guid] = 56 }, Items(onPlatform));
            Assert.Equal(onPlatform.collectionId, Assert.Single(created).id);
            // The update keeps the same collection id instead of creating a new one.
            Assert.Equal(onPlatform.collectionId, updatedOnPlatform.collectionId);
            Assert.Equal(new Dictionary<string, int> { [Card111Guid] = 4, [Ec4Guid] = 55, [Sv1002Guid] = 1 }, Items(updatedOnPlatform));
            // The counter field goes from 0 to 1 after one update.
            Assert.EndsWith(",1,False,False", updatedOnPlatform.metadata);
            // The update event carries both the previous count 56 and the new count 55.
            Assert.Equal((56, 55), (Assert.Single(updated).previous.items["ec_4"], updated[0].updated.items["ec_4"]));
            Assert.Empty(await PlatformCollectionsAsync(rainier.Client));
            // After the delete is saved, the deck is gone from the cache as well.
            Assert.False(InventoryService.deck.TryGetCachedCollection(deck.collectionID, out _));
        }

        [Fact]
        public async Task ADeckWithACardTheCompendiumDoesNotKnowIsNotSaved()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-deck-unknown");
            var deck = new DeckInfo { deckName = "Fire", cards = new Dictionary<string, int> { ["ec_4"] = 60 } };
            // The first version is valid and is saved.
            InventoryService.deck.UpdateCollection(deck, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            var errors = new List<ErrorResponse>();

            // A card id the compendium does not know, so the request for the update cannot be
            // built.
            deck.cards["nope_1"] = 1;
            InventoryService.deck.UpdateCollection(deck, Fail);
            bool saved = await InventoryService.deck.SaveCollectionsAsync(errors.Add);

            Assert.False(saved);
            Assert.Equal(ErrorResponse.ERROR_CODE_BUILD_REQUEST_ITEM_FAILURE, Assert.Single(errors).FirstError.code);
            // The failed deck stays dirty, so a later save can send it again.
            Assert.True(InventoryService.deck.IsCollectionDirty(deck.collectionID));
            // The platform still holds the first, valid version.
            Assert.Equal(new Dictionary<string, int> { [Ec4Guid] = 60 }, Items(Assert.Single(await PlatformCollectionsAsync(rainier.Client))));
        }

        [Fact]
        public async Task ADeckMarkedForDeletionStaysSoThroughARefreshAndAClearedCacheDeletesNothing()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-deck-marks");
            var kept = new DeckInfo { deckName = "Kept", cards = new Dictionary<string, int> { ["ec_4"] = 60 } };
            var deleted = new DeckInfo { deckName = "Deleted", cards = new Dictionary<string, int> { ["ec_4"] = 60 } };
            InventoryService.deck.UpdateCollection(kept, Fail);
            InventoryService.deck.UpdateCollection(deleted, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);

            // Marked for deletion only; nothing is sent yet.
            InventoryService.deck.DeleteCollection(deleted, Fail);
            // A forced refresh from the platform must keep the deletion mark, or the save after it
            // would leave "Deleted" on the platform.
            await InventoryService.deck.GetCollectionsAsync(new Dictionary<string, DeckInfo>(), Fail, true);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            // an edit dropped with the cache
            kept.deckName = "Renamed";
            InventoryService.deck.UpdateCollection(kept, Fail);
            // ClearCache drops the unsaved rename, so the save after it sends nothing.
            InventoryService.deck.ClearCache();
            await InventoryService.deck.SaveCollectionsAsync(Fail);

            // Only "Kept" remains, still under its saved name.
            Assert.Equal("Kept", Assert.Single(await PlatformCollectionsAsync(rainier.Client)).name);
        }

        [Fact]
        public async Task ADeckEditedWhileItIsSavedStaysDirtyAndTheNextSaveSendsTheEdit()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-deck-edit-during-save");
            var deck = new DeckInfo { deckName = "First", cards = new Dictionary<string, int> { ["ec_4"] = 60 } };
            InventoryService.deck.UpdateCollection(deck, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            // the game renames the deck again while the save of the first rename is under way
            InventoryService.CollectionService.OnCollectionUpdated += (previous, data) =>
            {
                if (data.name == "Second")
                {
                    deck.deckName = "Third";
                    InventoryService.deck.UpdateCollection(deck, Fail);
                }
            };

            deck.deckName = "Second";
            InventoryService.deck.UpdateCollection(deck, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            // Read between the saves: the edit made during the save must leave the deck dirty.
            bool dirty = InventoryService.deck.IsCollectionDirty(deck.collectionID);
            // This save sends the "Third" edit.
            await InventoryService.deck.SaveCollectionsAsync(Fail);

            Assert.True(dirty);
            Assert.Equal("Third", Assert.Single(await PlatformCollectionsAsync(rainier.Client)).name);
        }

        [Fact]
        public async Task AMalformedUnsavedDecksFileIsReportedAndTheSaveGoesOn()
        {
            InProcessPlatform.Reset();
            // A fresh folder, so files from other tests cannot be read.
            string folder = NewTempDirectory();
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-unsaved-malformed", localStorageDirectory: folder);
            // Writing creates the unsaved-decks file, which is then found by name.
            Assert.True(InventoryService.deck.WriteUnsavedCollectionsToDisk(Fail));
            // Overwritten with truncated JSON so that reading it fails.
            File.WriteAllText(Directory.GetFiles(folder, "unsaved-deckinfo.json", SearchOption.AllDirectories).Single(), "[{\"deckName\":");
            var errors = new List<ErrorResponse>();

            InventoryService.deck.UpdateCollection(new DeckInfo { deckName = "Fire", cards = new Dictionary<string, int> { ["ec_4"] = 60 } }, Fail);
            bool saved = await InventoryService.deck.SaveCollectionsAsync(errors.Add);

            // The save succeeds despite the bad file, and the bad file is reported once as 42013.
            Assert.True(saved);
            Assert.Equal(42013, Assert.Single(errors).FirstError.code);
            Assert.Equal("Fire", Assert.Single(await PlatformCollectionsAsync(rainier.Client)).name);
        }

        [Fact]
        public async Task ADeckIsAddedFromItsDefinition()
        {
            InProcessPlatform.Reset();
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-deck-definition");
            var created = new List<CollectionData>();
            InventoryService.CollectionService.OnCollectionCreated += created.Add;
            var errors = new List<ErrorResponse>();

            // The async form saves the deck to the platform.
            DeckInfo added = await InventoryService.AddDeckToCollectionFromDefinitionAsync("starter-redblue", "My starter", Fail);
            // The same definition id again; the definitions cache keeps one entry for it.
            DeckInfo cached = InventoryService.AddDeckToCollectionFromDefinition("starter-redblue", "Second", Fail);
            // An unknown definition gives null and a NotFound error.
            DeckInfo unknown = await InventoryService.AddDeckToCollectionFromDefinitionAsync("no-such-deck", "None", errors.Add);
            GetCollectionResponse onPlatform = Assert.Single(await PlatformCollectionsAsync(rainier.Client));

            Assert.Equal(new[] { "starter-redblue" }, InventoryService.deckDefinitions.Keys);
            // A deck built from a definition records its definition id and "Purchase" as its
            // creation source.
            Assert.Equal((onPlatform.collectionId, "My starter", "starter-redblue", "Purchase"), (added.id, added.deckName, added.deckDefinitionID, added.CreationSource));
            Assert.Equal(onPlatform.collectionId, Assert.Single(created).id);
            // The definition id and creation source fill the two fields that are empty for
            // hand-built decks.
            Assert.Equal("deck,cn_tcgl-default_redblue_mtl,db_tcgl-default_redblue,cs_tcgl-default_redblue,starter-redblue,Purchase,0,False,False", onPlatform.metadata);
            Assert.Equal(new Dictionary<string, int> { [Card111Guid] = 4, [Ec4Guid] = 56 }, Items(onPlatform));
            // the other form only caches the deck, to be saved with the others
            Assert.True(InventoryService.deck.IsCollectionDirty(cached.collectionID));
            Assert.Equal(60, cached.cards.Values.Sum());
            Assert.Null(unknown);
            Assert.Equal((int)ErrorMessage.ErrorMessageType.NotFound, Assert.Single(errors).FirstError.code);
        }

        [Fact]
        public async Task ASecondSetUpReadsTheSavedDecksAndOutfitsAndTheLook()
        {
            InProcessPlatform.Reset();
            // Both set-ups use this folder, so the second can read what the first wrote to disk.
            string folder = NewTempDirectory();
            // One female hair style is granted so the outfit below uses an owned item.
            await SetUpPlatformAsync("inventory-reread", new Dictionary<string, int> { [HairRedFemaleGuid] = 1 }, localStorageDirectory: folder);
            await InventoryService.AddDeckToCollectionFromDefinitionAsync("starter-redblue", "My starter", Fail);
            await InventoryService.AddDeckToCollectionFromDefinitionAsync("starter-redblue", "Second", Fail);
            // an edit kept only on disk
            InventoryService.deck.UpdateCollection(new DeckInfo { deckName = "Draft", cards = new Dictionary<string, int> { ["ec_4"] = 60 } }, Fail);
            Assert.True(InventoryService.deck.WriteUnsavedCollectionsToDisk(Fail));
            var outfit = new SharedLogicUtils.DataTypes.Outfit { id = "Party", look = AvatarLookType.FEMALE };
            outfit.customizations[AvatarCustomizationType.HairStyle] = "av_f_HairStyle_red";
            InventoryService.outfits.UpdateCollection(outfit, Fail);
            await InventoryService.outfits.SaveCollectionsAsync(Fail);
            await InventoryService.SetLookAsync(AvatarLookType.FEMALE, Fail);

            // Same account name and folder as the first set-up.
            await SetUpPlatformAsync("inventory-reread", localStorageDirectory: folder);
            var decks = new Dictionary<string, DeckInfo>();
            InventoryService.deck.GetCachedCollections(ref decks);

            // Two decks come from the platform and "Draft" from the unsaved file on disk, each
            // with 60 cards.
            Assert.Equal(new[] { ("Draft", 60), ("My starter", 60), ("Second", 60) }, decks.Values.Select(deck => (deck.deckName, deck.cards.Values.Sum())).OrderBy(deck => deck.deckName));
            // The look and the current outfit are restored on set-up.
            Assert.Equal(AvatarLookType.FEMALE, InventoryService.userAvatarSettings.currentLook);
            Assert.Equal(("Party", "av_f_HairStyle_red"), (InventoryService.currentOutfit.id, InventoryService.currentOutfit.customizations[AvatarCustomizationType.HairStyle]));
        }

        // Outfits and look

        [Fact]
        public async Task AnOutfitIsCleanedSavedAndWornWithTheLookSet()
        {
            InProcessPlatform.Reset();
            // Owns one female and one male hair style.
            PlatformRainierClient rainier = await SetUpPlatformAsync("inventory-outfit", new Dictionary<string, int> { [HairRedFemaleGuid] = 1, [HairBlueMaleGuid] = 1 });
            // a male hair style on a female outfit is replaced by an owned female one
            var outfit = new SharedLogicUtils.DataTypes.Outfit { id = "Party", look = AvatarLookType.FEMALE };
            outfit.customizations[AvatarCustomizationType.HairStyle] = "av_m_HairStyle_blue";

            // The male hair style is replaced when the outfit is cached.
            InventoryService.outfits.UpdateCollection(outfit, Fail);
            bool saved = await InventoryService.outfits.SaveCollectionsAsync(Fail);
            await InventoryService.SetLookAsync(AvatarLookType.FEMALE, Fail);
            bool randomized = await InventoryService.SetHasRandomizedAvatar(true, Fail);
            GetCollectionResponse onPlatform = Assert.Single(await PlatformCollectionsAsync(rainier.Client));
            // Reads the avatar settings stored on the platform under "user-avatar-settings".
            UserAvatarSettings stored = await new PlatformQuery(rainier.Client).GetUserDataAsync<UserAvatarSettings>("user-avatar-settings", Fail);

            Assert.True(saved && randomized);
            Assert.Equal("av_f_HairStyle_red", InventoryService.currentOutfit.customizations[AvatarCustomizationType.HairStyle]);
            // Outfit metadata holds the kind and the look.
            Assert.Equal(("Party", "outfit,FEMALE"), (onPlatform.name, onPlatform.metadata));
            // Only the owned female hair guid is stored on the platform.
            Assert.Equal(new Dictionary<string, int> { [HairRedFemaleGuid] = 1 }, Items(onPlatform));
            Assert.Equal((AvatarLookType.FEMALE, true), (InventoryService.userAvatarSettings.currentLook, InventoryService.userAvatarSettings.hasRandomizedAvatar));
            // Both the cached settings and the ones on the platform carry the look and the
            // randomized flag.
            Assert.Equal((AvatarLookType.FEMALE, true), (stored.currentLook, stored.hasRandomizedAvatar));
        }

        [Fact]
        public async Task ASecondOutfitOfTheSameLookIsRefused()
        {
            InProcessPlatform.Reset();
            await SetUpPlatformAsync("inventory-outfit-twice", new Dictionary<string, int> { [HairRedFemaleGuid] = 1 });
            // The first outfit for the female look is accepted.
            InventoryService.outfits.UpdateCollection(new SharedLogicUtils.DataTypes.Outfit { id = "First", look = AvatarLookType.FEMALE }, Fail);
            var errors = new List<ErrorResponse>();

            // A second outfit for the same look is refused with 42019.
            InventoryService.outfits.UpdateCollection(new SharedLogicUtils.DataTypes.Outfit { id = "Second", look = AvatarLookType.FEMALE }, errors.Add);
            var outfits = new Dictionary<string, SharedLogicUtils.DataTypes.Outfit>();
            InventoryService.outfits.GetCachedCollections(ref outfits);

            Assert.Equal(42019, Assert.Single(errors).FirstError.code);
            // The cache keeps only the first outfit.
            Assert.Equal("First", Assert.Single(outfits.Values).id);
        }

        // The local set-up

        [Fact]
        public async Task LocallyADeckIsCreatedUpdatedAndDeletedInTheMockCollections()
        {
            // A local client with no platform; decks are kept in mock collections.
            await SetUpAsync(new LocalRainierClient(), "inventory-local", false);
            var deck = new DeckInfo { deckName = "Fire", cards = new Dictionary<string, int> { ["ec_4"] = 60 } };

            InventoryService.deck.UpdateCollection(deck, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            // Reads the created deck back from the collection service.
            CollectionData created = Assert.Single(await InventoryService.CollectionService.GetCollectionsAsync(null, Fail)).Value;
            deck.cards["ec_4"] = 59;
            InventoryService.deck.UpdateCollection(deck, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            CollectionData updated = await InventoryService.CollectionService.GetCollectionAsync(null, deck.collectionID, Fail);
            InventoryService.deck.DeleteCollection(deck, Fail);
            await InventoryService.deck.SaveCollectionsAsync(Fail);
            var decks = new Dictionary<string, DeckInfo>();
            InventoryService.deck.GetCachedCollections(ref decks);

            Assert.Equal(("Fire", 60), (created.name, created.items["ec_4"]));
            // After one update the ec_4 count is 59 and the deck's IterationCount is 1.
            Assert.Equal((59, 1), (updated.items["ec_4"], ((DeckInfo)new DeckInfo().FromData(updated, Fail)).IterationCount));
            // The deleted deck is gone from the cache.
            Assert.Empty(decks);
        }

        /// <summary>
        /// Lists the platform's collections for the client; an error reported by the call fails the
        /// test.
        /// </summary>
        private static async Task<List<GetCollectionResponse>> PlatformCollectionsAsync(IClient client)
        {
            CollectionDetailsResponse details = null;
            await client.GetCollectionDetailsAsync((sdk, message) => details = message, (sdk, response, error) => Assert.Fail("collections: " + error));
            return details.collections;
        }

        private static Dictionary<string, int> Items(GetCollectionResponse collection)
        {
            // Maps each stored item to its guid string and count, for comparing with the guid
            // constants.
            return collection.items.ToDictionary(item => item.ToGuidString(), item => item.count);
        }
    }
}
