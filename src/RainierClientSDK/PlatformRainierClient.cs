/*
 * Builds and owns the client-side service graph for one player session. Setup can register,
 * authenticate and connect a networked client when a stage is given, and can log into a mock
 * client. It then picks mock or platform implementations for each query and service, downloads
 * data in two parallel batches, and hands the results to static feature entry points. Disconnect
 * clears the static matchmaker, inventory and friend state and starts an asynchronous stage
 * disconnect, which the next Setup awaits. After Setup, SwitchOffline moves the matchmaking back
 * end, and the client it uses, between offline, mock and platform modes.
 */
using ClientNetworking;
using ClientNetworking.Models.Account;
using ClientNetworking.Models.GameServer;
using MockPlatformSDK;
using RainierClientSDK.Inventory;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.Query;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.TimeProviderImplementation;
using SharedLogicUtils.Config;
using SharedLogicUtils.CompendiumLoader;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.DataTypes.ClientAnalytics;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Permissions;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.Utils;
using SharedSDKUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using MatchLogic;
using System.Collections.ObjectModel;
using SharedLogicUtils.source.DataTypes;
using RainierClientSDK.source.Commerce;
using RainierClientSDK.source.Commerce.Implementations;
using RainierClientSDK.source.Wallet;
using RainierClientSDK.source.Wallet.Implementations;
using LANNOLIX.RainierSDK.BuildAndBattleFeature.Service;
using RainierClientSDK.source.SeasonRank;
using RainierClientSDK.source.Gift;
using RainierClientSDK.source.Quest;
using RainierClientSDK.source.Prestige;
using RainierClientSDK.source.ExpansionChallenge;
using RainierClientSDK.source.Friend;
using RainierClientSDK.source.Friend.Implementations;
using RainierClientSDK.source.CodeCardRedemption;
using RainierClientSDK.source.CodeCardRedemption.Implementations;
using RainierClientSDK.source.PlayerStats;
using RainierClientSDK.source.Consent;
using RainierClientSDK.source.ClientAnalytics;
using RainierClientSDK.source.LocalizationDebug;
using RainierClientSDK.source.EndGameStats;
using RainierClientSDK.source.News;
using RainierClientSDK.source.Leaderboard;
using RainierClientSDK.source.CardDex;
using RainierClientSDK.source.FTUEReset;
using RainierClientSDK.source.Player;
using RainierClientSDK.source.CardInfo;
using RainierClientSDK.source.Game;
using RainierClientSDK.source.OfflineMatch;
using TimeProvider.source;

namespace RainierClientSDK
{
    /// <summary>
    /// A platform specific wrapper for all the PlatformSDK.
    /// </summary>
    /// <remarks>Setup, setup setup.</remarks>
    public class PlatformRainierClient : IRainierClient
    {
        /// <summary>
        /// Game callback for network status changes. OnNetworkChange forwards to it, and
        /// DisconnectFromStageAsync clears it after the stage client disconnects.
        /// </summary>
        Action<NetworkStatus> networkStatusChange = null;
        /// <summary>
        /// Matchmaking back end handed to MatchMaker.Setup. It is assigned by the mock login step,
        /// by the platform branch when not mocking, or by SwitchOffline and
        /// StartOfflineMessageHandler. SwitchOffline destroys the old one before replacing it.
        /// </summary>
        IMatchMakerService matchMakerService;
        /// <summary>
        /// Set from the Setup argument; methods that call logger without a null check depend on
        /// Setup having run first.
        /// </summary>
        ILogger logger;
        /// <summary>
        /// Pending stage disconnect started by Disconnect. It starts completed so the first Setup
        /// does not wait, and each Setup awaits it before building a new client.
        /// </summary>
        Task disconnecting = Task.CompletedTask;

        /// <summary>
        /// Get the IClient for direct access to the PlatformSDK IClient.
        /// </summary>
        public IClient Client { get; private set; }

        /// <summary>
        /// Get the Mock Client for direct access to the MockPlatformSDK IClient.
        /// </summary>
        public MockPlatformSDK.MockPlatformClient MockClient { get; private set; }

        /// <summary>
        /// Get the Offline Client for direct access to the OfflineClient client.
        /// </summary>
        public OfflineClient OfflineClient { get; private set; }

        /// <summary>
        /// Gets the config loader.
        /// </summary>
        /// <value>The config loader.</value>
        public IConfigLoader ConfigLoader { get; private set; }

        /// <summary>
        /// Gets the feature flag service.
        /// </summary>
        /// <value>The feature flag service.</value>
        public FeatureFlagService FeatureFlagService { get; private set; }

        /// <summary>
        /// Gets the permissions service.
        /// </summary>
        /// <value>The permissions service.</value>
        public PermissionsService PermissionsService { get; private set; }

        /// <summary>
        /// Gets the inbox query that the game's inbox service hands its reward claims to.
        /// </summary>
        /// <value>The inbox query.</value>
        public source.Inbox.InboxQuery InboxQuery { get; private set; }

        /// <summary>
        /// Get the ClientTimeProvider for direct access to the ClientNetworking ClientTimeProvider.
        /// </summary>
        public ClientTimeProvider ClientTimeProvider { get; private set; }

        /// <summary>
        /// Get or set the account (player ID).
        /// </summary>
        public string AccountID { get; set; }

        /// <summary>
        /// Get the install (device ID).
        /// </summary>
        public string InstallID { get; private set; }

        /// <summary>
        /// Indicates whether this instance is connected.
        /// </summary>
        public bool IsConnected { get; private set; } = false;

        /// <summary>
        /// Indicates whether or not to use the mock env.
        /// </summary>
        public bool UseMock { get; private set; }

        /// <summary>
        /// Indicates whether or not to use the offline env.
        /// </summary>
        public bool UseOffline { get; private set; }

        /// <summary>
        /// Gets the status.
        /// </summary>
        public ClientHandler.ClientStatus Status { get; private set; }


        /// <summary>
        /// Sets up the SDK.
        /// </summary>
        /// <param name="useMock">Whether or not to use the mock SDK</param>
        /// <param name="installID">The install ID</param>
        /// <param name="ptcsAccessToken">The PTCS access token</param>
        /// <param name="loginCallback">The login callback.</param>
        /// <param name="networkStatusChange">A callback for whenever the network status changes.</param>
        /// <param name="rainierSDKLogCallback">A callback for platform game to receive log messages.</param>
        /// <param name="clientMessageHandler">The client message handler</param>
        /// <param name="clientSetupContext">The client setup context</param>
        /// <param name="stage">The Stage to connect to for live playing, null for mock services.</param>
        /// <param name="region">The region set by platform.</param>
        /// <param name="localStorageDirectory">The directory to use for local storage.</param>
        /// <param name="inventoryConfig">The inventory config to use.</param>
        /// <param name="idfv">The identifier for vendors.</param>
        /// <param name="locale">The players locale as a string.</param>
        /// <param name="ppID">The pp identifier.</param>
        /// <param name="appSku">The application sku.</param>
        /// <param name="deviceID">The device identifier.</param>
        /// <param name="deviceType">Type of the device.</param>
        /// <param name="deviceOS">The device os.</param>
        /// <param name="clientSessionID">The client session identifier.</param>
        /// <param name="platformLogger">The platform logger.</param>
        /// <param name="onError">Callback to notify the game of setup errors</param>
        /// <returns>True if initialized successfully</returns>
        public async Task<bool> Setup(bool useMock, string installID, string ptcsAccessToken, Action<bool, string> loginCallback, Action<NetworkStatus> networkStatusChange, Action<string> rainierSDKLogCallback, ClientMessageHandler clientMessageHandler, ClientSetupContext clientSetupContext, IStage stage, string region, string localStorageDirectory, InventoryConfig inventoryConfig, string idfv, string locale, int ppID, string appSku, string deviceID, string deviceType, string deviceOS, string clientSessionID, MatchMakerTimerSettings matchMakerTimerSettings, ILogger iLogger, IClientLogger platformLogger = null, Action<ErrorResponse> onError = null)
        {
            // Returns false early when registration, authentication, connection or mock login
            // fails; otherwise it returns the inventory-driven success flag. Status moves through
            // CONNECTING_TO_SERVICE, then CONNECTING_TO_MOCK when mocking, then
            // INITIALIZING_SERVICES. It ends READY only if inventory setup and client analytics
            // both succeed, and FAILED otherwise. The return value ignores the analytics result,
            // so Setup can return true while Status is FAILED. The stopwatch times the whole run
            // for the closing performance log.
            Stopwatch stopwatch = Stopwatch.StartNew();
            logger = iLogger;
            logger.Log("[ClientHandler] Begin ClientHandler.Setup", LogFlag.PERFORMANCE);

            // The logger is registered with the static content loader first, so content loads
            // during the rest of Setup can log.
            source.ContentLoader.ContentLoader.RegisterLogger(logger);

            //clean out any existing state
            if (IsConnected)
            {
                logger.Log("Attempting setup when client is already connected. Disconnecting first.", LogFlag.SDK);
                Disconnect();
            }
            // Waits for the disconnect started just above or by an earlier Disconnect call, so the
            // old client has finished before a new one is built; it completes at once when nothing
            // is pending.
            await disconnecting;

            Status = ClientHandler.ClientStatus.CONNECTING_TO_SERVICE;

            RainierServiceLogger.InitClientLogging(RainierServiceLogger.LogLevel.INFO, rainierSDKLogCallback);

            // Stored before the client is built so OnNetworkChange, wired below, already has a
            // target.
            this.networkStatusChange = networkStatusChange;
            RainierServiceLogger.Flush();

            UseMock = useMock;
            InstallID = installID;

            // A non-null stage means a live networked client. With null, Client is not assigned
            // here and every service below gets a mock implementation.
            if (stage != null)
            {
                WebSocketSettings websocketSettings = new()
                {
                    InactivityHeartbeat = TimeSpan.FromSeconds(10),
                    HeartbeatTimeout = TimeSpan.FromSeconds(10),
                    ReconnectTimeout = TimeSpan.FromSeconds(15)
                };

                // Falls back to a console logger when the game passes no platform logger. The
                // version and user-agent values come from clientSetupContext, so it must not be
                // null on this path.
                ClientBuilder clientBuilder = new ClientBuilder()
                    .WithStage(stage)
                    .WithLogger(platformLogger ?? new ClientConsoleLogger())
                    .WithAccessKey("YOUR_ACCESS_KEY")
                    .WithDeviceInfo(deviceID, deviceType, deviceOS)
                    .WithClientVersion(clientSetupContext.clientVersion)
                    .WithUserAgentVersion(clientSetupContext.userAgentVersion)
                    .WithUserAgentComment(clientSetupContext.userAgentComment)
                    .WithWebSocketSettings(websocketSettings);
                // Session fields attached to the client. pp_id is sent as its decimal string; for
                // example, 7 becomes "7".
                clientBuilder.WithSessionField("sku_id", appSku);
                clientBuilder.WithSessionField("locale", locale);
                clientBuilder.WithSessionField("client_session_id", clientSessionID);
                clientBuilder.WithSessionField("pp_id", ppID.ToString());
                // The vendor identifier is sent only as its SHA-256 hash, the same hash given to
                // client analytics at the end of Setup.
                clientBuilder.WithSessionField("idfv", Hashing.GetSHA256(idfv));
                clientBuilder.WithSessionField("product_id", "Rainier");
                Client = clientBuilder.Build(installID);

                // Routes network status changes to OnNetworkChange and global messages to the
                // handler. A null clientMessageHandler leaves OnGlobalMessage null.
                Client.OnNetworkStatusChange = OnNetworkChange;
                Client.OnGlobalMessage = clientMessageHandler?.OnGlobalMessage;
                logger.Log($"{typeof(ClientHandler)} - _client.serverTimeAvailable callback set: {TimeProvider.source.DateTimeProvider.LocalNowTimeForLogs}");
                // When server time becomes available, the global DateTimeProvider switches to a
                // provider backed by this client; until then ClientTimeProvider stays null.
                // DisconnectFromStageAsync later resets the global implementation to null.
                Client.serverTimeAvailable = () =>
                {
                    ClientTimeProvider = new ClientTimeProvider(Client);
                    DateTimeProvider.Implementation = ClientTimeProvider;
                    logger.Log($"{typeof(ClientHandler)} - _client.serverTimeAvailable callback called: {TimeProvider.source.DateTimeProvider.LocalNowTimeForLogs}");
                    return;
                };

                // Set true before the three network steps so each failure callback can flip it to
                // false. The flag is checked after every awaited step to stop the sequence.
                IsConnected = true;

                // On success, registration records the account ID the client reports. On failure,
                // it reports code 42022 with the formatted HTTP response through onError.
                await Client.RegisterAsync(
                    (sdk, message) =>
                    {
                        AccountID = sdk.AccountId;
                        logger.Log($"registered as accountID '{sdk.AccountId}'");
                    },
                    (sdk, response, error) =>
                    {
                        IsConnected = false;
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, $"failed to register to service: {error}\n{SharedLogicUtils.source.Utils.LogFormat.FormatHttpResponse(response)}"));
                    }
                );

                if (!IsConnected)
                {
                    return false;
                }

                // Authentication runs only when a PTCS token was supplied, after a 100 ms pause.
                // On success it replaces AccountID with the authenticated account; otherwise the
                // ID from registration is kept.
                if (!string.IsNullOrEmpty(ptcsAccessToken))
                {
                    await Task.Delay(100);
                    await Client.AuthAsync(ptcsAccessToken, "PTOK",
                        (sdk, message) =>
                        {
                            AccountID = sdk.AccountId;
                            logger.Log($"authorized as accountID '{sdk.AccountId}'");
                        },
                        (sdk, response, error) =>
                        {
                            IsConnected = false;
                            onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, $"failed to authenticate to service: {error}\n{SharedLogicUtils.source.Utils.LogFormat.FormatHttpResponse(response)}"));
                        }
                    );
                }

                if (!IsConnected)
                {
                    return false;
                }

                // Connect is the last network step. Its success callback sets IsConnected true
                // again and reads the account ID once more; its failure message includes the
                // stage.
                await Client.ConnectAsync(
                    (sdk) =>
                    {
                        IsConnected = true;
                        AccountID = sdk.AccountId;
                        logger.Log($"connected as accountID '{sdk.AccountId}'");
                    },
                    (sdk, error) =>
                    {
                        IsConnected = false;
                        onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, $"failed to connect to stage {stage} :{error}"));
                    }
                );

                if (!IsConnected)
                {
                    return false;
                }
            }

            // Per-player storage folder under localStorageDirectory, named by AccountID, or by
            // InstallID when AccountID is null. For example, Path.Combine("cache", "abc") for
            // account "abc". It is computed before the mock login, so a mock-only session uses the
            // install ID unless AccountID already held a value.
            string localStorageDirectoryForPlayer = Path.Combine(localStorageDirectory, AccountID ?? InstallID);

            // Mock login can run even after a live connect when both useMock and a stage are
            // given. It resets IsConnected, which stays false unless the login callback reports a
            // non-empty ID; in that case Setup fails with code 42022.
            if (useMock)
            {
                Status = ClientHandler.ClientStatus.CONNECTING_TO_MOCK;
                IsConnected = false;
                logger.Log($"ClientHandler Setup Mock Env", LogFlag.SDK);

                // The mock client logs in with the install ID, and the ID it returns becomes
                // AccountID.
                MockClient = new MockPlatformClient();

                await MockClient.Login(installID,
                    (client, id) =>
                    {
                        if (!string.IsNullOrEmpty(id))
                        {
                            IsConnected = true;
                            logger.Log($"connected to mock as '{id}'");
                            AccountID = id;
                        }
                    }
                );

                if (!IsConnected)
                {
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, "failed to connect to mock. Please retry."));
                    return false;
                }

                // Mock matchmaking is set here. The platform branch below keeps it, because it
                // skips PlatformMatchMakerService when useMock is true.
                matchMakerService = new MockMatchMakerService(MockClient);
            }

            Status = ClientHandler.ClientStatus.INITIALIZING_SERVICES;

            // The implementations chosen below are mock when stage is null and platform otherwise.
            // Single instances of the wallet, owned-items helper and deck queries are shared by
            // commerce, inventory, season rank, inbox and other features.
            IInventoryService inventoryService;
            IServiceQuery serviceQuery;
            ICompendiumLoader compendiumLoader;
            IClientAnalyticsQuery analyticsQuery;
            ILocalizationDebugQuery localizationDebugQuery;
            ICollectionService collectionService;
            IFriendService friendService;
            ILeaderboardService leaderboardService;
            ICodeCardRedemptionService codeCardRedemptionService;
            CommerceService commerceService;
            WalletService wallet;
            OwnedItemsHelper ownedItemsHelper;
            source.Inventory.Deck.DeckQueries deckQueries;
            IPlayerQuery playerQuery;

            if (stage == null)
            {
                inventoryService = new MockInventoryService();

                codeCardRedemptionService = new MockCodeCardRedemptionService(MockClient);

                // Mock config is cached in a "config-cache-mock" folder, kept apart from the
                // platform "config-cache" folder.
                ConfigLoader = new Config.LocalConfigLoader(Path.Combine(localStorageDirectory, "config-cache-mock"), useCache: true);
                compendiumLoader = new CompendiumLoader.RainierCompendiumLoader(ConfigLoader);
                serviceQuery = new MockQuery();
                analyticsQuery = new ClientAnalyticsQuery(serviceQuery);
                collectionService = new MockCollectionService();
                wallet = new WalletService(new MockWallet());
                ownedItemsHelper = new OwnedItemsHelper(compendiumLoader, wallet, logger);
                deckQueries = new source.Inventory.Deck.DeckQueries(inventoryService, collectionService, ownedItemsHelper, localStorageDirectoryForPlayer, logger);

                commerceService = new CommerceService(new MockCommerceService());

                playerQuery = new source.Player.Implementations.MockPlayerQuery(localStorageDirectoryForPlayer);

                friendService = new MockFriendsQuery();

                localizationDebugQuery = new LocalizationDebugQuery(serviceQuery);

                leaderboardService = new MockLeaderboardService();

                // The mock flag and permission services are built without any download step,
                // unlike the platform branch.
                FeatureFlagService = new MockFeatureFlagService();

                PermissionsService = new MockPermissionsService();
            }
            else
            {
                // Platform config is fetched through the client and cached under "config-cache".
                // Feature flags and permissions are downloaded and awaited before the rest is
                // built; PlatformWallet and Quest setup later receive the flag service.
                ConfigLoader = new Config.PlatformConfigLoader(Client, Path.Combine(localStorageDirectory, "config-cache"), logger);

                FeatureFlagService = new ConfigFeatureFlagService(ConfigLoader, logger);
                // Download errors are reported through onError.
                await FeatureFlagService.DownloadFeatureFlagsAsync(onError);

                PermissionsService = new ConfigPermissionsService(ConfigLoader, logger, ConfigPermissionsService.DefaultPermissionMaps);
                await PermissionsService.DownloadPermissionsAsync(onError);

                compendiumLoader = new CompendiumLoader.RainierCompendiumLoader(ConfigLoader);

                inventoryService = new PlatformInventoryService(Client, compendiumLoader);
                serviceQuery = new PlatformQuery(Client);
                analyticsQuery = new ClientAnalyticsQuery(serviceQuery);
                // The platform collection service gets a compendium mismatch loader and the
                // analytics query, neither of which the mock collection service takes.
                ICompendiumMismatchLoader compendiumMismatchDataLoader = new CompendiumLoader.RainierCompendiumMismatchLoader(ConfigLoader);
                collectionService = new PlatformCollectionService(logger, compendiumMismatchDataLoader, analyticsQuery);

                // Commerce keeps idempotency keys in a folder directly under
                // localStorageDirectory, not inside the per-player folder.
                commerceService = new CommerceService(new PlatformCommerceService(Client, Path.Combine(localStorageDirectory, "idempotency-keys")));

                wallet = new WalletService(new PlatformWallet(serviceQuery, FeatureFlagService));
                ownedItemsHelper = new OwnedItemsHelper(compendiumLoader, wallet, logger);
                deckQueries = new source.Inventory.Deck.DeckQueries(inventoryService, collectionService, ownedItemsHelper, localStorageDirectoryForPlayer, logger);

                // Code-card redemption needs the deck from deckQueries, so it is built after them.
                codeCardRedemptionService = new PlatformCodeCardRedemptionService(Client, compendiumLoader, ownedItemsHelper, wallet, deckQueries.deck, logger);

                playerQuery = new source.Player.Implementations.PlatformPlayerQuery(Client, serviceQuery);

                // The friend service receives the PTCS token as given, which may be null or empty
                // when none was supplied.
                friendService = new PlatformFriendService(Client, ptcsAccessToken);

                leaderboardService = new LeaderboardService(Client);

                if (!useMock)
                {
                    matchMakerService = new PlatformMatchMakerService(Client, logger, matchMakerTimerSettings);
                }

                localizationDebugQuery = new LocalizationDebugQuery(serviceQuery);
            }

            // The static match, matchmaker and profile entry points are set up before data
            // downloads. MatchMaker receives whichever matchmaker was chosen above.
            MatchService.Setup();

            MatchMaker.Setup(matchMakerService);

            ProfileService.Setup();

            // Only the inventory error callback below can set it to false.
            bool success = true; //hardcoding to true, so the inventory service setup can continue while player service is erroring
            // Replaced by the failing inventory response; its text is what loginCallback receives.
            ErrorResponse errorResponse = new ErrorResponse();

            //player
            source.Player.Player.Setup(playerQuery); // setup the interface for player reading and writing data
            // The preferred locale update is awaited before any download starts, and its errors go
            // to onError.
            await playerQuery.SetPreferredLocale(locale, onError); //update the player preferred locale

            #region Downloads Data Items (slow)
            // Any slow call downloading old data to the client should be started at this point.

            // Downloading shop details
            List<Task> tasks = new List<Task>();
            // Commerce setup runs on the thread pool alongside inventory, season rank and gift
            // setup. All four are awaited together before shop offerings are fetched from the same
            // static Commerce.
            tasks.Add(Task.Run(() => RainierClientSDK.source.Commerce.Commerce.Setup(commerceService, wallet, ownedItemsHelper)));

            // Inventory error codes that do not fail Setup. They are still passed to onError but
            // leave success true.
            HashSet<int> nonBlockingInventorySetupErrorCodes = new HashSet<int>(){
                42004,
                42025,
                32001
            };

            // The Build & Battle query is created now but handed to its feature only after the
            // downloads finish.
            RainierClientSDK.source.BuildAndBattle.Implementations.PlatformBuildAndBattleQuery bnbQuery = new RainierClientSDK.source.BuildAndBattle.Implementations.PlatformBuildAndBattleQuery(serviceQuery, deckQueries.deck);

            // This InventoryQueries instance is later given to InventoryService.Setup, so the
            // instance set up here is the one the inventory feature uses.
            InventoryQueries inventoryQueries = new InventoryQueries(inventoryService, ConfigLoader, compendiumLoader, serviceQuery, collectionService, wallet, ownedItemsHelper, deckQueries, logger, localStorageDirectoryForPlayer);

            // Downloading Collection, Deck, Cosmetics, etc
            tasks.Add(Task.Run(async () => await inventoryQueries.Setup(inventoryConfig, logger, (ErrorResponse response) =>
            {
                // Any error whose code is outside the tolerated set marks Setup failed and stores
                // this response. For example, a response holding only 42004 and 32001 leaves
                // success true, while adding any other code sets it false. onError gets the whole
                // response in both cases.
                foreach (var error in response.errors)
                {
                    // setting response failed to true causes a failed response from ClientHandler.setup(), which causes client-to-game to throw a game exception
                    // while other errors are tolerated and resolvable by the player retrying, those mentioned in  nonBlockingInventorySetupErrorCodes are better treated as a warning and then post this setup accommodated by the app logic.
                    if (nonBlockingInventorySetupErrorCodes.Contains(error.code)) continue;

                    errorResponse = response;
                    success = false;
                    break;
                }
                onError?.Invoke(response);
            })));

            // Download SeasonRank data
            tasks.Add(Task.Run(async () => await RainierClientSDK.source.SeasonRank.SeasonRank.Setup(serviceQuery, ConfigLoader, compendiumLoader, ownedItemsHelper, deckQueries.deck)));

            // Download Gifts
            tasks.Add(Task.Run(async () => await RainierClientSDK.source.Gift.Gift.Setup(serviceQuery, ownedItemsHelper)));
            
            // All slow tasks must finish before shop offerings are read and before the features
            // sharing their data are set up.
            await Task.WhenAll(tasks);
            tasks.Clear();
            #endregion

            #region Downloads Data Items (fast)
            // Downloading shop details
            List<Task> tasks2 = new List<Task>();
            // Shop offering failures only log a warning and never change success.
            tasks2.Add(Task.Run(() => RainierClientSDK.source.Commerce.Commerce.GetShopOfferingsAsync((ErrorResponse response) =>
            {
                logger.Log(response.ToString(), LogFlag.WARNING);
            })));
            await Task.WhenAll(tasks2);
            tasks2.Clear();
            #endregion

            source.FTUEReset.FTUEReset.Setup(new FTUEResetQuery(serviceQuery));

            // Setting up Build & Battle through the shared logic interface.
            LANNOLIX.RainierSDK.BuildAndBattleFeature.Service.BuildAndBattle.Setup(bnbQuery, wallet.UpdateCachedCurrency, ownedItemsHelper.AddItemsToCacheByItemData);

            // Publishes the inventory queries prepared above to the static inventory feature.
            Inventory.InventoryService.Setup(inventoryQueries);

            source.Friend.Friend.Setup(friendService);
            // Quest setup takes the feature flag service, which on the platform path holds the
            // flags downloaded earlier.
            source.Quest.Quest.Setup(serviceQuery, wallet, FeatureFlagService);
            source.Prestige.Prestige.Setup(serviceQuery, wallet);
            source.ExpansionChallenge.ExpansionChallenge.Setup(serviceQuery, ConfigLoader, compendiumLoader, commerceService, ownedItemsHelper);
            source.PlayerStats.PlayerStats.Setup(serviceQuery, wallet);
            source.CodeCardRedemption.CodeCardRedemption.Setup(codeCardRedemptionService, wallet, ConfigLoader, compendiumLoader);
            source.Consent.Consent.Setup(serviceQuery);
            source.ClientAnalytics.ClientAnalytics.Setup(analyticsQuery);
            // EndGameStats reads the static helpers created by Prestige.Setup and
            // SeasonRank.Setup, so it must stay after both.
            source.EndGameStats.EndGameStats.Setup(serviceQuery, RainierClientSDK.source.Prestige.Prestige.helper, RainierClientSDK.source.SeasonRank.SeasonRank.helper);
            source.News.ReadNews.Setup(serviceQuery);
            source.LocalizationDebug.LocalizationDebug.Setup(localizationDebugQuery);

            source.Leaderboard.Leaderboard.Setup(leaderboardService);

            // The inbox query is exposed as a property rather than set up as a static feature. It
            // shares the wallet, owned-items helper and deck with the other features.
            InboxQuery = new source.Inbox.InboxQuery(serviceQuery, ConfigLoader, ownedItemsHelper, wallet, compendiumLoader, deckQueries.deck, logger);

            // Research missions are hosted with a server-backed progress service built on the same
            // query, wallet and owned-items helper.
            ResearchMissionsServiceHost.Host(new ServerBackedResearchMissionProgressService(serviceQuery, wallet, ownedItemsHelper, ConfigLoader, logger));

            //Offline Setup
            SetupOfflineAdapter(serviceQuery);

            // Client analytics are sent once all features exist. platformSessionID is null when no
            // stage client exists, and ptcsGuid carries the install ID only when a PTCS token was
            // supplied.
            bool clientAnalyticsResult = await source.ClientAnalytics.ClientAnalytics.SetClientAnalyticsAsync(new ClientAnalyticsData
            {
                ppID = ppID,
                clientSessionID = clientSessionID,
                platformSessionID = Client?.PlatformSessionId,
                deviceID = deviceID,
                deviceOS = deviceOS,
                deviceType = deviceType,
                idfv = Hashing.GetSHA256(idfv),
                locale = locale,
                skuID = appSku,
                ptcsGuid = !string.IsNullOrEmpty(ptcsAccessToken) ? InstallID : ""
            });

            // The game's login callback gets the inventory success flag and the stored error text
            // before Status is finalized.
            loginCallback?.Invoke(success, $"{errorResponse}");


            if (success && clientAnalyticsResult)
            {
                Status = ClientHandler.ClientStatus.READY;
            }
            else
            {
                Status = ClientHandler.ClientStatus.FAILED;
            }

            logger.Log($"[ClientHandler] End ClientHandler.setup after " + $"'{stopwatch.Elapsed.TotalSeconds}' seconds", LogFlag.PERFORMANCE);

            return success;
        }


        /// <summary>
        /// Re-authenticates the existing stage client with a new PTCS token, so it needs a Client
        /// from a Setup run with a stage. On success it updates AccountID. On failure it sets
        /// IsConnected false and reports code 42022 through onError, but does not reconnect.
        /// </summary>
        public async Task RefreshAccessToken(string accessToken, Action<ErrorResponse> onError = null)
        {
            await Client.AuthAsync(accessToken, "PTOK",
                (sdk, message) =>
                {
                    AccountID = sdk.AccountId;
                    logger.Log($"authorized as accountID '{sdk.AccountId}'");
                },
                (sdk, response, error) =>
                {
                    IsConnected = false;
                    onError?.Invoke(ErrorResponseUtils.GetErrorResponse(42022, $"failed to authenticate to service: {error}\n{SharedLogicUtils.source.Utils.LogFormat.FormatHttpResponse(response)}"));
                }
            );
        }

        /// <summary>
        /// Disconnect this instance.
        /// </summary>
        public void Disconnect()
        {
            //clean up all statics 
            InventoryService.Disconnect();
            // Inventory, matchmaker and friend statics are reset before any client disconnects.
            MatchMaker.Disconnect();
            source.Friend.Friend.Disconnect();

            IsConnected = false;

            RainierServiceLogger.Flush();

            if (UseMock)
            {
                // The mock client is disconnected but not cleared, so SwitchOffline can reuse it.
                MockClient.Disconnect();
            }

            if (UseOffline)
            {
                // The offline session is closed and UseOffline reset, so a later
                // SwitchOffline(true) is not treated as a no-op.
                OfflineClient?.Disconnect();
                UseOffline = false;
            }

            // The stage disconnect is not awaited here; the task is stored so Setup can await it.
            disconnecting = DisconnectFromStageAsync();
        }
        
        /// <summary>
        /// Disconnects the stage client if one exists, then drops the game's network callback. It
        /// also resets the global time provider that serverTimeAvailable installed.
        /// </summary>
        private async Task DisconnectFromStageAsync()
        {
            if (Client != null)
            {
                await Client.DisconnectAsync();
                networkStatusChange = null;
            }
            // Runs even without a stage client, so DateTimeProvider.Implementation is null once
            // this task completes after any Disconnect.
            DateTimeProvider.Implementation = null;
        }

        /// <summary>
        /// Switches to the offline environment
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SwitchOffline(bool useOffline, MatchMakerTimerSettings matchMakerTimerSettings)
        {
            // Asking for the current mode returns true without touching any state.
            if (useOffline == UseOffline)
            {
                return true;
            }

            //clean up existing state
            MatchMaker.Disconnect();
            // The old matchmaker is destroyed before a replacement is chosen, which needs Setup to
            // have assigned one.
            matchMakerService.Destroy();
            IsConnected = false;

            RainierServiceLogger.Flush();
            // Status passes through CONNECTING_TO_SERVICE and ends at INITIALIZING_SERVICES;
            // SwitchOffline never sets READY.
            Status = ClientHandler.ClientStatus.CONNECTING_TO_SERVICE;
            UseOffline = useOffline;

            if (useOffline)
            {
                // The offline client is created and logged in only once, then reused on later
                // switches. Login is not awaited, and a non-empty ID sets IsConnected without
                // changing AccountID.
                if (OfflineClient == null)
                {
                    Status = ClientHandler.ClientStatus.CONNECTING_TO_MOCK;
                    IsConnected = false;
                    logger?.Log($"ClientHandler Setup Offline", LogFlag.SDK);

                    OfflineClient = new OfflineClient(logger);

                    OfflineClient.Login(AccountID,
                        (client, id) =>
                        {
                            if (!string.IsNullOrEmpty(id))
                            {
                                IsConnected = true;
                                logger?.Log($"connected to offline as '{id}'");
                            }
                        }
                    );
                }
                // Installs the offline matchmaker and copies the current feature flags into the
                // offline handler on every switch to offline, including when the client is reused.
                StartOfflineMessageHandler(OfflineClient, FeatureFlagService.FeatureMap);
            }
            else if (UseMock)
            {
                // Leaving offline for mock disconnects the offline client but keeps it for reuse.
                // A mock client is created only if none exists yet.
                OfflineClient?.Disconnect();

                if (MockClient == null)
                {
                    Status = ClientHandler.ClientStatus.CONNECTING_TO_MOCK;
                    IsConnected = false;
                    logger?.Log($"ClientHandler Setup Mock Env", LogFlag.SDK);
                    MockClient = new MockPlatformClient();

                    await MockClient.Login(InstallID,
                        (client, id) =>
                        {
                            if (!string.IsNullOrEmpty(id))
                            {
                                IsConnected = true;
                                logger?.Log($"connected to mock as '{id}'");
                                AccountID = id;
                            }
                        }
                    );
                }

                matchMakerService = new MockMatchMakerService(MockClient);
            }
            else
            {
                OfflineClient?.Disconnect();

                // Platform matchmaking is rebuilt on the Client from Setup, with a null logger and
                // the supplied timer settings.
                matchMakerService = new PlatformMatchMakerService(Client, new SharedLogicUtils.source.Logging.Implementations.NullLogger(), matchMakerTimerSettings);
            }

            Status = ClientHandler.ClientStatus.INITIALIZING_SERVICES;

            // Re-registers the static match and matchmaker entry points with whichever matchmaker
            // the branch chose, including the offline one from StartOfflineMessageHandler.
            MatchService.Setup();

            MatchMaker.Setup(matchMakerService);

            return true;
        }

        /// <summary>
        /// Replaces the matchmaker with an offline one on the given client, pushes each feature
        /// flag into the static offline handler, and starts its update loop at the default sleep
        /// interval. Callers must still pass the new matchmaker to MatchMaker.Setup, as
        /// SwitchOffline does.
        /// </summary>
        public void StartOfflineMessageHandler(OfflineClient offlineClient, IReadOnlyDictionary<string, bool> featureFlags)
        {
            matchMakerService = new OfflineMatchMakerService(offlineClient);

            foreach (KeyValuePair<string, bool> pair in featureFlags)
            {
                OfflineMessageHandler.SetFeature(pair.Key, pair.Value);
            }

            OfflineMessageHandler.StartUpdate(OfflineMessageHandler.DefaultUpdateLoopSleepMs);
        }

        /// <summary>
        /// Drops the player message handler on every client that exists; clients never created are
        /// skipped.
        /// </summary>
        public void ClearOnPlayerMessage()
        {
            if (Client != null)
            {
                Client.OnPlayerMessage = null;
            }

            if (MockClient != null)
            {
                MockClient.OnPlayerMessage = null;
            }

            if (OfflineClient != null)
            {
                OfflineClient.OnPlayerMessage = null;
            }
        }

        /// <summary>
        /// Increments the metric.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="info">The information for the metric to be tracked, such as data.</param>
        public void IncrementMetric(string name, string info)
        {
            try
            {
                // A null Client, as in a mock-only session, makes this a no-op. Exceptions from
                // the client are logged, not rethrown.
                Client?.IncrementMetric(name, info);
            }
            catch (Exception e)
            {
                logger.Log($"Exception when attempting to increment metric: {e.Message}", LogFlag.ERROR);
            }
        }
        /// <summary>
        /// Assigned to Client.OnNetworkStatusChange in Setup. It logs every status and forwards it
        /// to the game callback while one is set.
        /// </summary>
        private void OnNetworkChange(NetworkStatus status)
        {
            logger.Log($"PlatformRainierClient: Network status change: {status}");
            networkStatusChange?.Invoke(status);
        }

        /// <summary>
        /// Registers the offline adapter's queries: mock card-info and game-data queries when
        /// UseMock is set, otherwise ones backed by serviceQuery. Offline match queries always use
        /// serviceQuery, which is a MockQuery when no stage was given.
        /// </summary>
        private void SetupOfflineAdapter(RainierClientSDK.Query.IServiceQuery serviceQuery)
        {
            ICardInfoQueries cardInfoQueries;
            IGameDataQueries gameDataQueries;

            if (UseMock)
            {
                cardInfoQueries = new RainierClientSDK.source.CardInfo.MockCardInfoQueries();
                gameDataQueries = new RainierClientSDK.source.Game.MockGameDataQueries();
            }
            else
            {
                cardInfoQueries = new RainierClientSDK.source.CardInfo.CardInfoQueries(serviceQuery);
                gameDataQueries = new RainierClientSDK.source.Game.GameQueries(serviceQuery);
            }

            IOfflineMatchQueries offlineMatchQueries = new RainierClientSDK.source.OfflineMatch.OfflineMatchQueries(serviceQuery);
            OfflineAdapter.Setup(cardInfoQueries, gameDataQueries, offlineMatchQueries);
        }
    }
}
