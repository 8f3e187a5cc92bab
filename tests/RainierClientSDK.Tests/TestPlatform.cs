using System;
using System.IO;
using System.Threading.Tasks;
using ClientNetworking;
using RainierClientSDK.CompendiumLoader;
using RainierClientSDK.Config;
using RainierClientSDK.Inventory;
using RainierClientSDK.Query;
using RainierClientSDK.source.ClientAnalytics;
using RainierClientSDK.source.CodeCardRedemption;
using RainierClientSDK.source.CodeCardRedemption.Implementations;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Commerce.Implementations;
using RainierClientSDK.source.Inventory.Deck;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.source.Wallet.Implementations;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Logging.Implementations;

namespace RainierClientSDK.Tests
{
    // Joins a platform client to the in-process stand-in platform the way PlatformRainierClient.Setup does.
    public static class TestPlatform
    {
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
    }
}
