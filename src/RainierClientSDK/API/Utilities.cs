using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking;
using MatchLogic;
using MockPlatformSDK;
using Newtonsoft.Json;
using RainierClientSDK.source.TimeProviderImplementation;
using RainierCompendium;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Permissions;
using SharedSDKUtils;

namespace RainierClientSDK {
    /// <summary>
    /// Setup takes every dependency in one call. Only platformLogger and onError are optional, and
    /// both default to null.
    /// </summary>
    public interface IRainierClient {
        /// <summary>
        /// Setup Rainier Client
        /// This function will setup the networking protocols, get the latest player data and prepare for matchmaking
        /// </summary>
        /// <param name="installID">Unique install ID. For EU users, if GDPR has not been filled, an empty string should be passed.</param>
        /// <param name="idfv">iOS only. An iOS-specific globally unique identifier optionally returned for Apple Search Ads campaigns only</param>
        public Task<bool> Setup(bool useMock, string installID, string ptcsAccessToken, Action<bool, string> loginCallback, Action<NetworkStatus> networkStatusChange, Action<string> rainierSDKLogCallback, ClientMessageHandler clientMessageHandler, ClientSetupContext clientSetupContext, IStage stage, string region, string localStorageDirectory, Inventory.Models.InventoryConfig inventoryConfig,
            string idfv, string locale, int ppID, string appSku, string deviceID, string deviceType, string deviceOS, string clientSessionID, source.Matchmaking.MatchMakerTimerSettings matchMakerTimerSettings, ILogger iLogger, IClientLogger platformLogger = null, Action<ErrorResponse> onError = null);

        /// <summary>
        /// Replaces the access token; onError is optional here.
        /// </summary>
        public Task RefreshAccessToken(string accessToken, Action<ErrorResponse> onError = null);
        void Disconnect();
        bool IsConnected { get; }
        /// <summary>
        /// AccountID has a public setter, so any holder of the interface can change it.
        /// </summary>
        string AccountID { get; set; }
        bool UseMock { get; }
        bool UseOffline { get; }
        ClientHandler.ClientStatus Status { get; }
        IClient Client { get; }
        /// <summary>
        /// MockClient and OfflineClient are concrete types, unlike Client, which is an interface.
        /// </summary>
        MockPlatformClient MockClient { get; }
        OfflineClient OfflineClient { get; }
        IConfigLoader ConfigLoader { get; }
        FeatureFlagService FeatureFlagService { get; }
        PermissionsService PermissionsService { get; }
        string InstallID { get; }
        ClientTimeProvider ClientTimeProvider { get; }

        /// <summary>
        /// Takes the offline choice along with matchmaker timer settings.
        /// </summary>
        Task<bool> SwitchOffline(bool useOffline, source.Matchmaking.MatchMakerTimerSettings matchMakerTimerSettings);

        /// <summary>
        /// Feature flags arrive as a read-only map from string to bool.
        /// </summary>
        void StartOfflineMessageHandler(OfflineClient offlineClient, IReadOnlyDictionary<string, bool> featureFlags);

        void ClearOnPlayerMessage();

        void IncrementMetric(string name, string info);
    }
}
