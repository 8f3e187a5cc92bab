/*
 * Shared helpers for the SDK tests. The set-up helpers seed InProcessPlatform with the shipped
 * config documents, success answers for the two set-up queries, an account and its items, and then
 * call ClientHandler.Setup with fixed device arguments. ConnectAsync, CreateWalletAsync and
 * RegisterLocalContent build single pieces the way the set-ups build them. Every wait is bounded
 * by Patience: Within waits for one completion, and Until polls a condition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ClientNetworking;
using ClientNetworking.Models.Config;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RainierClientSDK.Config;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.Query;
using RainierClientSDK.source.ContentLoader;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.source.Wallet.Implementations;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Logging.Implementations;
using Xunit;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK.Tests
{
    // What the tests share: the game's set-ups over the in-process stand-in platform, the shipped catalogue, waiting.
    public static class TestPlatform
    {
        // guids of the shipped compendiums
        public const string Card111Guid = "00000001-0000-0000-0000-000000000111";
        public const string Ec4Guid = "00000001-0000-0000-0000-000000000004";
        public const string Sv1002Guid = "00000001-0000-0000-0001-000000000002";
        public const string HairRedFemaleGuid = "00000002-0000-0000-0000-000000000001";
        public const string HairBlueMaleGuid = "00000002-0000-0000-0000-000000000002";
        public const string BoosterGuid = "00000003-0000-0000-0000-000000000001";
        public const string BattleBoxGuid = "00000004-0000-0000-0000-000000000001";
        public const string SleeveGuid = "00000005-0000-0000-0000-000000000001";

        /// <summary>
        /// Each id is read from AppContext.BaseDirectory as id + ".json", so every file must be in
        /// the test output folder or the seeding throws.
        /// </summary>
        private static readonly string[] ShippedDocuments =
        {
            "set-manifest_0.0", "swsh12-5-compendium_0.0", "sv1-compendium_0.0", "avatar-compendium_0.0", "booster-compendium_0.0",
            "battle-box-compendium_0.0", "deck-customization-compendium_0.0", "bst_swsh12-5_0.0", "bb_swsh12-5_0.0",
            "deck-definition-manifest_0.0", "starter-decks_0.0", "feature-flags_0.0", "permissions_0.0", "compendium-mismatches_0.0",
        };

        /// <summary>
        /// The longest Within or Until waits before failing the test.
        /// </summary>
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(10);

        /// <summary>
        /// There are two overloads because the SDK and the networking layer each have an
        /// ErrorResponse type, and Fail is passed as a callback for either.
        /// </summary>
        public static void Fail(ErrorResponse error) => Assert.Fail(error.ToString());

        public static void Fail(ClientNetworking.Models.ErrorResponse error) => Assert.Fail(error.ToString());

        /// <summary>
        /// RunContinuationsAsynchronously keeps a platform callback that completes the source from
        /// running the test's awaiting code inline on its own thread.
        /// </summary>
        public static TaskCompletionSource<T> NewSource<T>() => new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);

        // Callbacks and notifications arrive on the thread pool: wait for one, a few seconds at most.
        public static Task<T> Within<T>(TaskCompletionSource<T> source) => source.Task.WaitAsync(Patience);

        public static async Task Until(Func<bool> condition)
        {
            // Polls every 20 ms until the condition holds or the deadline passes.
            DateTime deadline = DateTime.UtcNow + Patience;
            while (!condition() && DateTime.UtcNow < deadline)
            {
                await Task.Delay(20);
            }
            // The condition is checked once more after the loop, so one that becomes true at the
            // deadline still passes.
            Assert.True(condition(), "not reached in time");
        }

        /// <summary>
        /// Matches the game's GetCached... methods, which fill a dictionary passed by ref.
        /// </summary>
        public delegate void CacheReader(ref Dictionary<string, int> items);

        // What one of the game's GetCached... calls fills in.
        public static Dictionary<string, int> Cached(CacheReader read)
        {
            var items = new Dictionary<string, int>();
            // read may fill the empty dictionary or replace it through the ref, and whichever one
            // it leaves is returned.
            read(ref items);
            return items;
        }

        public static void SetDocument(string docId, string key, string json)
        {
            // The document gets a single JSON value under key.
            InProcessPlatform.SetConfigDocument(docId, new Dictionary<string, ConfigDocumentValue>
            {
                [key] = new ConfigDocumentValue { contentType = "application/json", contentString = json }
            });
        }

        // A connected IClient on the stand-in platform, joined as PlatformRainierClient.Setup joins its own.
        public static async Task<IClient> ConnectAsync(string installId)
        {
            IClient client = new ClientBuilder().WithStage(new InProcessStage()).Build(installId);
            // Registers before connecting; either failure throws from its callback with the error
            // in the message.
            await client.RegisterAsync((sdk, message) => { }, (sdk, response, error) => throw new Exception($"register failed: {error}"));
            await client.ConnectAsync(sdk => { }, (sdk, error) => throw new Exception($"connect failed: {error}"));
            return client;
        }

        public static string NewTempDirectory()
        {
            // Each call makes a new folder named by a guid without hyphens, so runs never share a
            // cache.
            string path = Path.Combine(Path.GetTempPath(), "rainier-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // ClientHandler.Setup as the game calls it; ClientHandler.instance is the handler.
        public static Task<bool> SetUpAsync(IRainierClient rainier, string installId, bool useMock, IStage stage = null, string localStorageDirectory = null,
            Action<ErrorResponse> onError = null, Action<NetworkStatus> networkStatusChange = null)
        {
            // Arguments are positional. Unless a folder is given, each set-up gets a new temporary
            // storage folder, and every inventory option is turned on.
            return new ClientHandler(rainier).Setup(useMock, installId, null, null, networkStatusChange, null, null, new ClientSetupContext("tests", "1.0", "1.0", ""),
                stage, "local", localStorageDirectory ?? NewTempDirectory(), InventoryConfig.AllTrue(), "idfv", "en", 0, "sku", "device", "type", "os",
                "session", new MatchMakerTimerSettings(), new NullLogger(), null, onError);
        }

        // The game's set-up with PlatformRainierClient on the stand-in platform, after seeding the shipped config documents,
        // the account's owned items (guid -> count) and whatever else seed does with the account id.
        public static async Task<PlatformRainierClient> SetUpPlatformAsync(string installId, Dictionary<string, int> owned = null, Action<string> seed = null,
            string localStorageDirectory = null, Action<ErrorResponse> onError = null)
        {
            // The order is: documents, default query answers, account, items, then seed. seed runs
            // last so that it can replace any of the earlier ones.
            SeedShippedDocuments();
            // Both set-up queries answer with error 0 unless seed registers another handler.
            InProcessPlatform.RegisterQueryHandler("account-setup-grant-new-account-items", json => "{\"error\":0}");
            InProcessPlatform.RegisterQueryHandler("update-parameters", json => "{\"error\":0}");
            // The tests call RegisterAccount again for the same install id and expect this same
            // account id.
            string accountId = InProcessPlatform.RegisterAccount(installId);
            foreach (KeyValuePair<string, int> item in owned ?? new Dictionary<string, int>())
            {
                InProcessPlatform.GrantItem(accountId, item.Key, item.Value);
            }
            seed?.Invoke(accountId);

            var rainier = new PlatformRainierClient();
            // Errors are ignored unless onError is given; the tests check the outcome through the
            // client's Status instead.
            await SetUpAsync(rainier, installId, false, new InProcessStage(), localStorageDirectory, onError ?? (error => { }));
            return rainier;
        }

        // The wallet PlatformRainierClient.Setup makes on a stage over the shipped documents (and what seed adds), read on its own:
        // in the set-up the inventory set-up runs alongside its first read.
        public static async Task<WalletService> CreateWalletAsync(string installId, Action<string> seed = null)
        {
            SeedShippedDocuments();
            // The account is registered, and seed applied, before the client connects, so the
            // client logs into the seeded account.
            seed?.Invoke(InProcessPlatform.RegisterAccount(installId));
            IClient client = await ConnectAsync(installId);
            // Feature flags load through a PlatformConfigLoader over a fresh config-cache folder.
            var featureFlags = new ConfigFeatureFlagService(new PlatformConfigLoader(client, Path.Combine(NewTempDirectory(), "config-cache"), null), null);
            // The flags are downloaded before the wallet is built on top of them.
            await featureFlags.DownloadFeatureFlagsAsync(null);
            return new WalletService(new PlatformWallet(new PlatformQuery(client), featureFlags));
        }

        // The content rules LocalRainierClient.Setup registers.
        public static void RegisterLocalContent()
        {
            var profile = new LocalContentLoaderConfigurationProfile(null);
            // Rules are registered before deserializers, as written here.
            profile.RegisterContentLoaderRules();
            profile.RegisterContentLoaderDeserializers();
        }

        // The shipped local documents, served by the stand-in platform.
        private static void SeedShippedDocuments()
        {
            foreach (string id in ShippedDocuments)
            {
                // Each file holds a "values" array. keyName becomes the key, and content is stored
                // as compact JSON text; a missing file or a missing values field throws.
                JObject document = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, id + ".json")));
                InProcessPlatform.SetConfigDocument(id, document["values"].ToDictionary(
                    value => (string)value["keyName"],
                    value => new ConfigDocumentValue { contentType = "application/json", contentString = value["content"].ToString(Formatting.None) }));
            }
        }
    }
}
