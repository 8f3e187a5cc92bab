/*
 * Tests the config loaders over three sources: LocalRainierConfigLoader on the shipped documents,
 * LocalConfigLoader on a temporary cache folder, and PlatformConfigLoader on the in-process
 * platform with a copy on disk. A document is JSON with an id and a values array of entries, each
 * with a keyName, content and an optional dates window with from and to. The tests show which
 * entries a loader picks or merges, and which error codes reach the callback when a document, a
 * key or its parsing fails. Feature flags, permissions, compendium mismatches and
 * RainierCompendiumLoader are each built on a loader and checked for what they read through it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CardDatabase.DataAccess;
using ClientNetworking;
using RainierClientSDK.CompendiumLoader;
using RainierClientSDK.Config;
using RainierClientSDK.source.ContentLoader;
using RainierClientSDK.source.ContentLoader.DataProviders;
using RainierClientSDK.source.Query;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.Config;
using SharedLogicUtils.Config.Models;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.Loading;
using SharedLogicUtils.source.DataTypes;
using SharedLogicUtils.source.DataTypes.BattleBox;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Permissions;
using Xunit;
using static RainierClientSDK.Tests.TestPlatform;

namespace RainierClientSDK.Tests
{
    // Config documents (local, mock cache folder, platform), feature flags, permissions, compendiums and content loading.
    public class ConfigTests
    {
        [Fact]
        public async Task LocalSetupLoaderReadsTheShippedDocuments()
        {
            IConfigLoader loader = CreateLocalSetupLoader();
            var missingErrors = new List<ErrorResponse>();

            // The type argument says how the entry's content is read: the manifest is an object
            // whose sets field is a string array.
            var manifest = await loader.GetValueAsync<Dictionary<string, string[]>>("set-manifest_0.0", "manifest", Fail);
            Dictionary<string, DeckRecipe> decks = await QueryUtils.GetDeckDefinitionsAsync(loader, Fail);
            // A document that is not there gives null, and the last error reported has code 44001.
            var missing = await loader.GetValueAsync<Dictionary<string, string[]>>("no-such-document_0.0", "manifest", missingErrors.Add);

            Assert.Equal(new[] { "swsh12-5", "sv1" }, manifest["sets"]);
            // The shipped starter-redblue deck holds 56 copies of ec_4.
            Assert.Equal(56, decks["starter-redblue"].cards["ec_4"]);
            Assert.Null(missing);
            Assert.Equal(44001, missingErrors.Last().FirstError.code);
        }

        [Fact]
        public async Task LocalRainierConfigLoaderTakesTheLatestEntryOfAKeyThatHasStarted()
        {
            RegisterLocalContent();
            string folder = NewTempDirectory();
            // Three entries of one key: one undated, one from 2000 and one from 2999. The 2999
            // entry has not started, and of the two that apply the dated one wins over the undated
            // one, which gives current.
            File.WriteAllText(Path.Combine(folder, "season_0.0.json"), @"{ ""id"": ""season_0.0"", ""values"": [
                { ""keyName"": ""season"", ""content"": { ""name"": ""first"" } },
                { ""keyName"": ""season"", ""content"": { ""name"": ""current"" }, ""dates"": { ""from"": ""2000-01-01T00:00:00Z"" } },
                { ""keyName"": ""season"", ""content"": { ""name"": ""future"" }, ""dates"": { ""from"": ""2999-01-01T00:00:00Z"" } } ] }");
            // The loader finds season_0.0.json in the temporary folder only through the current
            // directory. The finally block sets it back so that later tests resolve relative paths
            // as before.
            string previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                var season = await LocalRainierConfigLoader.CreateWithTimeTraveling().GetValueAsync<Dictionary<string, string>>("season_0.0", "season", Fail);

                Assert.Equal("current", season["name"]);
            }
            finally
            {
                Directory.SetCurrentDirectory(previousDirectory);
            }
        }

        [Fact]
        public async Task ContentLoaderFallsBackToTheDefault()
        {
            RegisterLocalContent();

            // The byte[] form gives the shipped file's raw bytes, the same bytes as reading the
            // file from AppContext.BaseDirectory.
            byte[] shipped = await ContentLoader.Load<byte[]>(new DataSourceContext("set-manifest_0.0.json"));
            // A file that is not there gives the default passed in, here a document with id
            // fallback, and no error callback is involved.
            UploadDocument missing = await ContentLoader.Load(new DataSourceContext("no-such-file.json"), new UploadDocument { id = "fallback" });

            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "set-manifest_0.0.json")), shipped);
            Assert.Equal("fallback", missing.id);
        }

        [Fact]
        public async Task CompendiumOfTheShippedDocumentsMapsKeysToGuidsAndBack()
        {
            IConfigLoader loader = CreateLocalSetupLoader();
            var compendium = new RainierCompendiumLoader(loader);

            bool loaded = await compendium.LoadCompendiums(false, Fail);
            // The card key goes to its GUID, and the GUID goes back to the same key.
            compendium.TryGetGuid("swsh12-5_111", out string cardGuid);
            compendium.TryGetKey(cardGuid, out string cardKey);
            // CreateItemData takes the item's type and service GUID from the compendiums and keeps
            // the amount passed, here 2.
            ItemData booster = compendium.CreateItemData("bst_swsh12-5", 2);
            ItemData sleeve = compendium.CreateItemData("cs_tcgl-default_redblue", 1);

            Assert.True(loaded);
            Assert.Equal(Card111Guid, cardGuid);
            Assert.Equal("swsh12-5_111", cardKey);
            Assert.Equal((ItemData.ItemType.Booster, BoosterGuid, 2), (booster.itemType, booster.serviceId, booster.amount));
            Assert.Equal(ItemData.ItemType.CosmeticSleeves, sleeve.itemType);

            // the shipped documents agree: the starter deck and the battle box hold compendium items only
            DeckRecipe deck = (await QueryUtils.GetDeckDefinitionsAsync(loader, Fail)).Values.Single();
            BattleBox box = await loader.GetValueAsync<BattleBox>("bb_swsh12-5_0.0", "battlebox", Fail);
            // The two-argument TryGetGuid looks in the named compendium. Each card of the deck and
            // of every battle box must be in card-compendium, and a failing key becomes the
            // assertion message.
            Assert.All(deck.cards.Keys.Concat(box.battleBoxes.SelectMany(b => b.cards)), card => Assert.True(compendium.TryGetGuid("card-compendium", card, out _), card));
            // The deck's coin, deck box and sleeve IDs must be in the deck customization
            // compendium.
            Assert.All(new[] { deck.coinId, deck.deckBoxId, deck.sleeveId }, item => Assert.True(compendium.TryGetGuid("deck-customization-compendium_0.0", item, out _), item));
        }

        [Fact]
        public async Task CompendiumOfTheMockSetupReportsASetOfTheManifestWithoutItsDocument()
        {
            string cacheFolder = Path.Combine(NewTempDirectory(), "config-cache-mock");
            // The test itself never creates this folder. The loader is built before the files are
            // written into it, and it still reads them when asked.
            var compendium = new RainierCompendiumLoader(new LocalConfigLoader(cacheFolder, useCache: true));
            // The manifest names sv1 and sv2, but only sv1 gets a compendium document.
            File.WriteAllText(Path.Combine(cacheFolder, "set-manifest_0.0.json"), @"{ ""id"": ""set-manifest_0.0"", ""values"": [
                { ""keyName"": ""manifest"", ""content"": { ""sets"": [ ""sv1"", ""sv2"" ] } } ] }");
            File.WriteAllText(Path.Combine(cacheFolder, "sv1-compendium_0.0.json"), @"{ ""id"": ""sv1-compendium_0.0"", ""values"": [
                { ""keyName"": ""compendium"", ""content"": { ""sv1_002"": ""00000001-0000-0000-0001-000000000002"" } } ] }");
            var errors = new List<ErrorResponse>();

            await compendium.LoadCompendiums(false, errors.Add);

            Assert.True(compendium.TryGetGuid("card-compendium", "sv1_002", out string guid));
            Assert.Equal(Sv1002Guid, guid);
            // Loading goes on past the missing sv2 document: sv1's card is found, and the missing
            // document is reported with code 44001 and its ID.
            Assert.Contains(errors, error => error.FirstError.code == 44001 && error.FirstError.message.Contains("sv2-compendium_0.0"));
        }

        [Fact]
        public async Task MockSetupLoaderMergesTheEntriesOfItsCacheFolderThatAreInTheirWindow()
        {
            string cacheFolder = Path.Combine(NewTempDirectory(), "config-cache-mock");
            IConfigLoader loader = new LocalConfigLoader(cacheFolder, useCache: true);
            // Three entries of one key: bst_a is undated, bst_b starts in 2001 and bst_c ends in
            // 2000. The mock loader merges the content of each entry whose window holds now, so it
            // keeps bst_a and bst_b and drops bst_c. This differs from LocalRainierConfigLoader
            // above, which takes a single latest entry.
            File.WriteAllText(Path.Combine(cacheFolder, "booster-compendium_0.0.json"), @"{ ""id"": ""booster-compendium_0.0"", ""values"": [
                { ""keyName"": ""compendium"", ""content"": { ""bst_a"": ""00000003-0000-0000-0000-00000000000a"" } },
                { ""keyName"": ""compendium"", ""content"": { ""bst_b"": ""00000003-0000-0000-0000-00000000000b"" }, ""dates"": { ""from"": ""2001-01-01T00:00:00Z"" } },
                { ""keyName"": ""compendium"", ""content"": { ""bst_c"": ""00000003-0000-0000-0000-00000000000c"" }, ""dates"": { ""to"": ""2000-01-01T00:00:00Z"" } } ] }");

            var compendium = await loader.GetValueAsync<Dictionary<string, string>>("booster-compendium_0.0", "compendium", Fail);

            // OrderBy keeps the check independent of the dictionary's order.
            Assert.Equal(new[] { "bst_a", "bst_b" }, compendium.Keys.OrderBy(k => k));
        }

        [Fact]
        public async Task MockSetupLoaderReportsADocumentWithoutValuesAndAMissingDocument()
        {
            string cacheFolder = Path.Combine(NewTempDirectory(), "config-cache-mock");
            var loader = new LocalConfigLoader(cacheFolder, useCache: true);
            // A document with an id but no values.
            File.WriteAllText(Path.Combine(cacheFolder, "empty_0.0.json"), @"{ ""id"": ""empty_0.0"" }");
            var rawErrors = new List<ErrorResponse>();
            var emptyErrors = new List<ErrorResponse>();
            var missingErrors = new List<ErrorResponse>();

            // GetRawConfigDoc still returns the document with its id while it reports a single
            // ParsingError.
            UploadDocument raw = loader.GetRawConfigDoc("empty_0.0", rawErrors.Add);
            // Asking for a key of that document gives null with a ParsingError first. A document
            // that is not there gives null with DocumentNotFound first.
            var empty = await loader.GetValueAsync<Dictionary<string, string>>("empty_0.0", "compendium", emptyErrors.Add);
            var missing = await loader.GetValueAsync<Dictionary<string, string>>("no-such-document_0.0", "compendium", missingErrors.Add);

            Assert.Equal("empty_0.0", raw.id);
            Assert.Equal(ErrorCode.ParsingError, rawErrors.Single().FirstError.code);
            Assert.Null(empty);
            Assert.Equal(ErrorCode.ParsingError, emptyErrors.First().FirstError.code);
            Assert.Null(missing);
            Assert.Equal(ErrorCode.DocumentNotFound, missingErrors.First().FirstError.code);
        }

        [Fact]
        public async Task MockSetupLoaderReportsAnUnreadableDocumentAndAMissingCardTable()
        {
            string cacheFolder = Path.Combine(NewTempDirectory(), "config-cache-mock");
            var loader = new LocalConfigLoader(cacheFolder, useCache: true);
            // The two entries' contents are an object and an array.
            File.WriteAllText(Path.Combine(cacheFolder, "mixed_0.0.json"), @"{ ""id"": ""mixed_0.0"", ""values"": [
                { ""keyName"": ""flags"", ""content"": { ""a"": true } },
                { ""keyName"": ""list"", ""content"": [ 1, 2 ] } ] }");
            // This card database document has only a version key, so asking for table gives null
            // with a single KeyNotFound.
            File.WriteAllText(Path.Combine(cacheFolder, "sv1-card-database-en-US_0.0.json"), @"{ ""id"": ""sv1-card-database-en-US_0.0"", ""values"": [
                { ""keyName"": ""version"", ""content"": { ""v"": 1 } } ] }");
            var mixedErrors = new List<ErrorResponse>();
            var tableErrors = new List<ErrorResponse>();

            ConfigDocument mixed = await loader.GetDocumentAsync("mixed_0.0", mixedErrors.Add);
            var table = await loader.GetValueAsync<CardDataTable>("sv1-card-database-en-US_0.0", "table", tableErrors.Add);

            Assert.Null(mixed.id);
            // The document comes back with a null id, is reported as ParsingError then
            // DocumentNotFound, and is left out of the cached list.
            Assert.Equal(new[] { ErrorCode.ParsingError, ErrorCode.DocumentNotFound }, mixedErrors.Select(error => error.FirstError.code));
            Assert.DoesNotContain("mixed_0.0", loader.GetCachedConfigList());
            Assert.Null(table);
            Assert.Equal(ErrorCode.KeyNotFound, tableErrors.Single().FirstError.code);
        }

        [Fact]
        public async Task PlatformSetupDownloadsFlagsPermissionsAndMismatches()
        {
            InProcessPlatform.Reset();
            // SetDocument gives the platform a document by ID, key and content. The mismatch
            // document maps one GUID to its goodGuid.
            SetDocument("feature-flags_0.0", "flags", @"{ ""BoardResync"": true, ""CollectionGuidRemapping"": false }");
            SetDocument("compendium-mismatches_0.0", "valuesKey",
                @"{ ""00000001-0000-0000-0000-000000000999"": { ""goodGuid"": ""00000001-0000-0000-0000-000000000111"" } }");
            IClient client = await ConnectAsync("config-platform-1");
            IConfigLoader loader = new PlatformConfigLoader(client, Path.Combine(NewTempDirectory(), "config-cache"), null);
            FeatureFlagService flags = new ConfigFeatureFlagService(loader, null);
            // No permissions document is seeded, so DownloadPermissionsAsync reports
            // ConfigServiceNoDocs. Its enum value is cast to int to compare with the error code.
            PermissionsService permissions = new ConfigPermissionsService(loader, null, ConfigPermissionsService.DefaultPermissionMaps);
            ICompendiumMismatchLoader mismatches = new RainierCompendiumMismatchLoader(loader);
            var permissionErrors = new List<ErrorResponse>();

            await flags.DownloadFeatureFlagsAsync(Fail);
            await permissions.DownloadPermissionsAsync(permissionErrors.Add);
            // The mismatch loader takes no error callback. TryGetValue then looks up the seeded
            // GUID.
            await mismatches.LoadMismatchDictionaryIfNecessary();
            mismatches.TryGetValue("00000001-0000-0000-0000-000000000999", out var mismatch);

            Assert.True(flags.IsFeatureEnabled("BoardResync"));
            Assert.False(flags.IsFeatureEnabled("CollectionGuidRemapping"));
            Assert.Equal((int)ErrorMessageType.ConfigServiceNoDocs, permissionErrors.Last().FirstError.code);
            Assert.Equal(Card111Guid, mismatch.goodGuid);
        }

        [Fact]
        public async Task PlatformLoaderReusesItsDiskCopyUntilTheRevisionChanges()
        {
            InProcessPlatform.Reset();
            SetDocument("set-manifest_0.0", "manifest", @"{ ""sets"": [ ""swsh12-5"" ] }");
            SetDocument("starter-decks_0.0", "decks", @"[ { ""id"": ""starter"", ""cards"": { ""ec_4"": 60 } } ]");
            IClient client = await ConnectAsync("config-platform-2");
            string cacheFolder = Path.Combine(NewTempDirectory(), "config-cache");
            var missingErrors = new List<ErrorResponse>();

            // The first loader gets the document from the platform and leaves a copy named
            // set-manifest_0.0.json in the cache folder.
            await new PlatformConfigLoader(client, cacheFolder, null).GetValueAsync<Dictionary<string, string[]>>("set-manifest_0.0", "manifest", Fail);
            // mark the disk copy: a loader that reuses it reads the mark
            string diskCopy = Path.Combine(cacheFolder, "set-manifest_0.0.json");
            File.WriteAllText(diskCopy, File.ReadAllText(diskCopy).Replace("swsh12-5", "from-disk"));
            // A new loader on the same folder reads the marked copy, so while the document is
            // unchanged the disk copy is used.
            var reused = await new PlatformConfigLoader(client, cacheFolder, null).GetValueAsync<Dictionary<string, string[]>>("set-manifest_0.0", "manifest", Fail);
            // Seeding the document again changes it on the platform, and the next loader returns
            // both sets instead of the marked copy.
            SetDocument("set-manifest_0.0", "manifest", @"{ ""sets"": [ ""swsh12-5"", ""sv1"" ] }");
            var updated = await new PlatformConfigLoader(client, cacheFolder, null).GetValueAsync<Dictionary<string, string[]>>("set-manifest_0.0", "manifest", Fail);
            // GetValuesAsync answers by document ID. The missing document gets no entry and one
            // error that names it, while the other document is still read.
            var decks = await new PlatformConfigLoader(client, cacheFolder, null).GetValuesAsync<DeckRecipe[]>(
                new List<string> { "starter-decks_0.0", "no-such-document_0.0" }, "decks", missingErrors.Add);

            Assert.Equal(new[] { "from-disk" }, reused["sets"]);
            Assert.Equal(new[] { "swsh12-5", "sv1" }, updated["sets"]);
            Assert.Equal(60, decks["starter-decks_0.0"].Single().cards["ec_4"]);
            Assert.False(decks.ContainsKey("no-such-document_0.0"));
            Assert.Contains("no-such-document_0.0", missingErrors.Single().FirstError.message);
        }

        // The local set-up's loader, with the content rules LocalRainierClient.Setup registers.
        private static IConfigLoader CreateLocalSetupLoader()
        {
            IConfigLoader loader = LocalRainierConfigLoader.CreateWithoutTimeTraveling();
            RegisterLocalContent();
            return loader;
        }
    }
}
