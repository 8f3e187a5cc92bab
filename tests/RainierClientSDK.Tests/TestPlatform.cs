using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.CompendiumLoader;
using RainierClientSDK.Config;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.Query;
using RainierClientSDK.source.ClientAnalytics;
using RainierClientSDK.source.CodeCardRedemption;
using RainierClientSDK.source.CodeCardRedemption.Implementations;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Commerce.Implementations;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.source.Wallet.Implementations;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Logging.Implementations;

namespace RainierClientSDK.Tests
{
    // Joins a platform client to the in-process stand-in platform the way PlatformRainierClient.Setup does.
    public static class TestPlatform
    {
        private static readonly string[] ShippedDocuments =
        {
            "set-manifest_0.0", "swsh12-5-compendium_0.0", "sv1-compendium_0.0", "avatar-compendium_0.0", "booster-compendium_0.0",
            "battle-box-compendium_0.0", "deck-customization-compendium_0.0", "bst_swsh12-5_0.0", "bb_swsh12-5_0.0",
            "deck-definition-manifest_0.0", "starter-decks_0.0", "feature-flags_0.0", "permissions_0.0", "compendium-mismatches_0.0",
        };

        public static async Task<IClient> ConnectAsync(string installId)
        {
            IClient client = new ClientBuilder().WithStage(new InProcessStage()).Build(installId);
            await client.RegisterAsync((sdk, message) => { }, (sdk, response, error) => throw new Exception($"register failed: {error}"));
            await client.ConnectAsync(sdk => { }, (sdk, error) => throw new Exception($"connect failed: {error}"));
            return client;
        }

        public static string NewTempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), "rainier-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // The services PlatformRainierClient.Setup creates on a stage, before it hands them to the facades.
        public sealed class Services
        {
            public IClient client;
            public PlatformConfigLoader configLoader;
            public ConfigFeatureFlagService featureFlags;
            public RainierCompendiumLoader compendiumLoader;
            public IServiceQuery serviceQuery;
            public CommerceService commerceService;
            public WalletService wallet;
            public OwnedItemsHelper ownedItems;
            public DeckQueries deckQueries;
            public ICodeCardRedemptionService codeCardRedemptionService;
        }

        // Made in PlatformRainierClient.Setup's order over localStorageDirectory; the compendiums are loaded as the
        // inventory set-up loads them (PlatformInventoryService.GetCompendiumAsync).
        public static async Task<Services> CreateServicesAsync(string installId, string localStorageDirectory)
        {
            IClient client = await ConnectAsync(installId);
            var logger = new NullLogger();

            var configLoader = new PlatformConfigLoader(client, Path.Combine(localStorageDirectory, "config-cache"), logger);
            var featureFlags = new ConfigFeatureFlagService(configLoader, logger);
            await featureFlags.DownloadFeatureFlagsAsync(null);
            var compendiumLoader = new RainierCompendiumLoader(configLoader);
            var inventoryService = new PlatformInventoryService(client, compendiumLoader);
            IServiceQuery serviceQuery = new PlatformQuery(client);
            var analyticsQuery = new ClientAnalyticsQuery(serviceQuery);
            var collectionService = new PlatformCollectionService(logger, new RainierCompendiumMismatchLoader(configLoader), analyticsQuery);
            var commerceService = new CommerceService(new PlatformCommerceService(client, Path.Combine(localStorageDirectory, "idempotency-keys")));
            var wallet = new WalletService(new PlatformWallet(serviceQuery, featureFlags));
            var ownedItems = new OwnedItemsHelper(compendiumLoader, wallet, logger);
            var deckQueries = new DeckQueries(inventoryService, collectionService, ownedItems, Path.Combine(localStorageDirectory, client.AccountId), logger);
            var codeCardRedemptionService = new PlatformCodeCardRedemptionService(client, compendiumLoader, ownedItems, wallet, deckQueries.deck, logger);
            await inventoryService.GetCompendiumAsync(null, false);

            return new Services
            {
                client = client, configLoader = configLoader, featureFlags = featureFlags, compendiumLoader = compendiumLoader,
                serviceQuery = serviceQuery, commerceService = commerceService, wallet = wallet, ownedItems = ownedItems,
                deckQueries = deckQueries, codeCardRedemptionService = codeCardRedemptionService
            };
        }

        // Joins the platform set-up as the game does (ClientHandler.Setup with PlatformRainierClient on the stand-in platform),
        // after seeding the shipped config documents, the account's owned items (guid -> count) and whatever else seed does.
        public static async Task<PlatformRainierClient> SetUpPlatformAsync(string installId, Dictionary<string, int> owned = null, Action<string> seed = null,
            Action<SharedLogicUtils.DataTypes.ErrorResponse> onError = null)
        {
            SeedShippedDocuments();
            InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json => "{\"error\":0}");
            InProcessPlatform.RegisterQueryHandler("update-parameters", json => "{\"error\":0}");
            string accountId = InProcessPlatform.RegisterAccount(installId);
            foreach (KeyValuePair<string, int> item in owned ?? new Dictionary<string, int>())
            {
                InProcessPlatform.GrantItem(accountId, item.Key, item.Value);
            }
            seed?.Invoke(accountId);

            var rainier = new PlatformRainierClient();
            await new ClientHandler(rainier).Setup(false, installId, null, null, null, null, null,
                new ClientSetupContext("tests", "1.0", "1.0", ""), new InProcessStage(), "local", NewTempDirectory(),
                InventoryConfig.AllTrue(), "idfv", "en", 0, "sku", "device", "type", "os", "session", new MatchMakerTimerSettings(), new NullLogger(),
                onError: onError ?? (error => { }));
            return rainier;
        }

        // The shipped local documents, served by the stand-in platform.
        private static void SeedShippedDocuments()
        {
            foreach (string id in ShippedDocuments)
            {
                JObject document = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, id + ".json")));
                InProcessPlatform.SetConfigDocument(id, document["values"].ToDictionary(
                    value => (string)value["keyName"],
                    value => new ConfigDocumentValue { contentType = "application/json", contentString = value["content"].ToString(Formatting.None) }));
            }
        }
    }
}
