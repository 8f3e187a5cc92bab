/*
 * Runs the client's game services in-process against local, mock or offline back ends rather than
 * a remote server. Setup builds a read-only config loader and mock flag and permission services,
 * then logs into the offline client. With useMock it also logs into a mock platform; otherwise it
 * wires offline query adapters and starts the offline message loop. The chosen matchmaking service
 * goes to MatchMaker after MatchService.Setup, and local inventory, rank, player, profile, wallet,
 * commerce, news and content services are registered before Status becomes READY. Disconnect shuts
 * down matchmaking and the offline client.
 */
using ClientNetworking;
using System;
using System.Threading.Tasks;
using RainierClientSDK.CompendiumLoader;
using RainierClientSDK.source.ContentLoader;
using MockPlatformSDK;
using RainierClientSDK.source.Game;
using RainierClientSDK.source.OfflineMatch;
using RainierClientSDK.Inventory;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Commerce.Implementations;
using RainierClientSDK.source.CardInfo;
using RainierClientSDK.Query;
using SharedLogicUtils;
using SharedLogicUtils.Config;
using SharedLogicUtils.Utils;
using MatchLogic;
using RainierClientSDK.Config;
using SharedLogicUtils.source.Permissions;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Logging;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.News;
using RainierClientSDK.source.Player;
using RainierClientSDK.source.Player.Implementations;
using RainierClientSDK.source.SeasonRank;
using System.IO;
using RainierClientSDK.source.TimeProviderImplementation;
using System.Collections.Generic;

using RainierClientSDK.source.LocalizationDebug;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.source.Wallet.Implementations;

namespace RainierClientSDK
{
    public class LocalRainierClient : IRainierClient
    {
        /// <summary>
        /// Default AccountID and the name Setup always gives the profile; it also names the
        /// inventory folder unless a mock login replaces AccountID.
        /// </summary>
        private const string LocalPlayer = "LocalPlayer";
        
        public IClient Client { get; private set; }
        public MockPlatformClient MockClient { get; private set; }
        public OfflineClient OfflineClient { get; private set; }
        public IConfigLoader ConfigLoader { get; private set; }
        public FeatureFlagService FeatureFlagService { get; private set; }
        public PermissionsService PermissionsService { get; private set; }
        public ClientTimeProvider ClientTimeProvider { get; private set; }
        public string InstallID { get; private set; }
        public bool IsConnected { get; private set; }
        public bool UseMock { get; private set; }
		public bool UseOffline { get; private set; }
        public ClientHandler.ClientStatus Status { get; private set; }
        /// <summary>
        /// Setup reads this for the offline login and the inventory path, so set it before Setup to
        /// use another account; a successful mock login overwrites it.
        /// </summary>
        public string AccountID { get; set; } = LocalPlayer;

        private ILogger logger;
        /// <summary>
        /// Kept by Setup and called from OnNetworkChange, so it must be set before the local client
        /// can report status.
        /// </summary>
        private System.Action<NetworkStatus> _networkStatusChange;
        
        public async Task<bool> Setup(bool useMock,
            string installID,
            string ptcsAccessToken,
            System.Action<bool, string> loginCallback, 
            System.Action<NetworkStatus> networkStatusChange,
            System.Action<string> rainierSDKLogCallback,
            ClientMessageHandler clientMessageHandler, 
            ClientSetupContext clientSetupContext,
            IStage stage,
            string region,
            string localStorageDirectory,
            InventoryConfig inventoryConfig,
            string idfv,
            string locale,
            int ppID,
            string appSku,
            string deviceID,
            string deviceType,
            string deviceOS,
            string clientSessionID,
            MatchMakerTimerSettings matchMakerTimerSettings,
            ILogger iLogger,
            IClientLogger platformLogger = null,
            Action<ErrorResponse> onError = null)
        {
            var startTime = DateTime.Now;
            logger = iLogger;
            logger?.Log($"[{nameof(ClientHandler)}][{startTime}] Begin ClientHandler.Setup", LogFlag.ClientRainier);

            // A second Setup first shuts down MatchMaker and the current offline client, so the
            // old services are not left running beside their replacements.
            if (IsConnected)
            {
                logger?.Log("Attempting setup when client is already connected. Disconnecting first.", LogFlag.Production);
                Disconnect();
            }

            Status = ClientHandler.ClientStatus.CONNECTING_TO_SERVICE;

            RainierServiceLogger.InitClientLogging(RainierServiceLogger.LogLevel.Debug, rainierSDKLogCallback);

            _networkStatusChange = networkStatusChange;
            RainierServiceLogger.Flush();
            InstallID = installID;
            
            // Give clients chance to update UI/render when calling setup
            Status = ClientHandler.ClientStatus.INITIALIZING_SERVICES;


            // Create read-only ConfigLoader
            ConfigLoader =
                LocalRainierConfigLoader.CreateWithoutTimeTraveling();

            FeatureFlagService = new MockFeatureFlagService(null);
            PermissionsService = new MockPermissionsService(null);
            
            // Initialize connection
            UseMock = useMock;
            // UseOffline is always the inverse of useMock, matching the branch below that runs.
            UseOffline = !useMock;
            // Cleared so that only the login callbacks below can set the connected state.
            IsConnected = false;

            logger?.Log("ClientHandler Setup Offline", LogFlag.Production);

            Client = new LocalClient();

            // Status events pass through OnNetworkChange, which logs them and then calls the
            // caller's callback.
            Client.OnNetworkStatusChange = OnNetworkChange;
            Client.OnGlobalMessage = clientMessageHandler?.OnGlobalMessage;
			
			OfflineClient = new OfflineClient(logger);
            // Login is not awaited; a non-empty id marks the client connected.
            OfflineClient.Login(AccountID, (client, id) =>
            {
                if (!string.IsNullOrEmpty(id))
                {
                    IsConnected = true;
                    logger?.Log($"connected to offline as '{id}'", LogFlag.Production);
				}
            });
            
            IMatchMakerService matchMakerService;
            if (useMock)
            {
                Status = ClientHandler.ClientStatus.CONNECTING_TO_MOCK;
                // Reset so the check after the mock login reflects only that login and not the
                // offline login above.
                IsConnected = false;

                logger?.Log("ClientHandler Setup Mock Env", LogFlag.Production);

                MockClient = new MockPlatformClient();

                await MockClient.Login(installID, (client, id) =>
                {
                    if (!string.IsNullOrEmpty(id))
                    {
                        IsConnected = true;
                        logger?.Log($"connected to mock as '{id}'", LogFlag.Production);
                        // From here on the mock id replaces LocalPlayer, so the inventory folder
                        // below is named after it.
                        AccountID = id;
                    }
                });

                if (!IsConnected)
                {
                    // On a failed mock login Setup stops here and returns false, with Status left
                    // at CONNECTING_TO_MOCK and no later services registered.
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, 
                        "failed to connect to mock. Please retry.", null));
                    return false;
                }
                matchMakerService = new MockMatchMakerService(MockClient);
            }
            else
            {
                matchMakerService = new OfflineMatchMakerService(OfflineClient);

                // The adapter gets its local query objects before the offline message loop starts
                // polling.
                OfflineAdapter.Setup(
                    new LocalCardInfoQueries(),
                    new LocalGameDataQueries(),
                    new LocalOfflineMatchQueries());

                OfflineMessageHandler.StartUpdate(OfflineMessageHandler.DefaultUpdateLoopSleepMs);
            }

            // setup MatchMaker
            // Note MatchService setup needs to be before MatchMaker setup
            MatchService.Setup();
            // matchMakerService is the mock or offline one chosen by the branch above.
            MatchMaker.Setup(matchMakerService);

            // Inventory
            var playerInventoryDir = Path.Combine(localStorageDirectory, AccountID);
            // Inventory lives in a per-account folder: localStorageDirectory "/data" with
            // AccountID "LocalPlayer" gives "/data/LocalPlayer".
            var mockInventoryService = new MockInventoryService();
            ICollectionService mockCollectionService = new MockCollectionService();
            var localInventoryQuery = new LocalInventoryQueries(mockInventoryService, mockCollectionService, playerInventoryDir,
                logger);
            InventoryService.Setup(localInventoryQuery);

            // Season Rank
            SeasonRank.Setup(new LocalSeasonRankQuery());

            // Player
            Player.Setup(new LocalPlayerQuery());

            // Profile
            ProfileService.Setup();
            
            // Uses the LocalPlayer constant, not AccountID, so a mock login does not change the
            // profile name; the response is only logged.
            ProfileService.SetPlayerName(LocalPlayer, response => 
            {
                logger?.Log(response.ToString(), LogFlag.Production);
            });
            
            // Localization Debug
            LocalizationDebug.Setup(new MockLocalizationDebugQuery());
			
			// Compendium
            var compendiumLoader = new RainierCompendiumLoader(ConfigLoader);
            
            // One wallet instance is handed to both OwnedItemsHelper and Commerce.
            var wallet = new WalletService(new MockWallet());

            OwnedItemsHelper ownedItemsHelper =
                new OwnedItemsHelper(
                    compendiumLoader,
                    wallet,
                    logger);

            // Commerce
            await Commerce.Setup(
                new CommerceService(new MockCommerceService()),
                wallet,
                ownedItemsHelper);
            // Shop offerings are fetched once during setup, and the response is logged with the
            // Error flag whatever it holds.
            await Commerce.GetShopOfferingsAsync(
                (response) => { logger?.Log(response.ToString(), LogFlag.Error); });
            
				
            // ReadNews
            ReadNews.Setup(new MockQuery());
            
            // LoadContent
            LocalContentLoaderConfigurationProfile localContentLoaderConfigurationProfile = new LocalContentLoaderConfigurationProfile(logger);
            // Rules are registered before deserializers.
            localContentLoaderConfigurationProfile.RegisterContentLoaderRules();
            localContentLoaderConfigurationProfile.RegisterContentLoaderDeserializers();
            
            ErrorResponse errorResponse = new ErrorResponse();
            // On this path loginCallback always gets true and the text of a freshly constructed
            // ErrorResponse, just before Status turns READY.
            loginCallback?.Invoke(true, errorResponse.ToString());
            Status = ClientHandler.ClientStatus.READY;

            // Elapsed time is measured from startTime, taken at the top of Setup.
            logger?.Log($"[{nameof(ClientHandler)}][{DateTime.Now}] End ClientHandler.setup after " + $"'{(DateTime.Now - startTime).TotalSeconds}' seconds", LogFlag.ClientRainier);
            return true;
        }

        public async Task RefreshAccessToken(string accessToken, Action<ErrorResponse> onError = null)
        {
            // Do nothing since local server does not use authentication.
        }

        /// <summary>
        /// Stops matchmaking, clears the connected flag, flushes logs and disconnects the offline
        /// client; UseOffline is cleared, UseMock and MockClient are left as they are.
        /// </summary>
        public void Disconnect()
        {
            MatchMaker.Disconnect();
            IsConnected = false;
            RainierServiceLogger.Flush();
			
			OfflineClient?.Disconnect();
			
			UseOffline = false;
        }

        /// <summary>
        /// Always reports success without changing the client's state.
        /// </summary>
        public async Task<bool> SwitchOffline(bool useOffline, MatchMakerTimerSettings matchMakerTimerSettings)
        {
            return true;
        }

        public void StartOfflineMessageHandler(OfflineClient offlineClient, IReadOnlyDictionary<string, bool> featureFlags)
        {
        }

        public void ClearOnPlayerMessage()
        {
            // Does nothing before Setup has created the offline client.
            if (OfflineClient != null) OfflineClient.OnPlayerMessage = null;
        }

        public void IncrementMetric(string name, string info)
        {
            // Metric names get a ".local" suffix: "match.start" becomes "match.start.local", and
            // null becomes "unknown.local"; info is prefixed with "LocalClient: ", with null sent
            // as "LocalClient: unknown". Nothing is sent before Setup creates Client.
            Client?.IncrementMetric(name == null ? "unknown.local" : name + ".local",
                "LocalClient: " + (info ?? "unknown"));
        }

        private void OnNetworkChange(NetworkStatus status)
        {
            // Writes to the console before forwarding, so status changes show even when no
            // callback was supplied.
            Console.WriteLine("-> Network status change: " + status.ToString());
            _networkStatusChange?.Invoke(status);
        }
    }
}
