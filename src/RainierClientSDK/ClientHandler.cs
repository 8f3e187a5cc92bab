using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Account;
using ClientNetworking.Models.WebSocket;
using MockPlatformSDK;
using RainierClientSDK.Inventory.Models;
using RainierClientSDK.source.Matchmaking;
using RainierClientSDK.source.Query;
using RainierClientSDK.source.TimeProviderImplementation;
using RainierClientSDK.source.Commerce;
using SharedLogicUtils.Config;
using SharedLogicUtils.DataTypes;
using SharedLogicUtils.source.Config;
using SharedLogicUtils.source.FeatureFlags;
using SharedLogicUtils.source.Logging;
using SharedLogicUtils.source.Permissions;
using SharedLogicUtils.source.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SharedLogicUtils.source;
using ErrorResponse = SharedLogicUtils.DataTypes.ErrorResponse;

namespace RainierClientSDK
{
    /// <summary>
    /// Thin facade over an injected IRainierClient. Every property and operation forwards to that
    /// client, so the behavior depends entirely on which implementation is passed in.
    /// </summary>
    public class ClientHandler
    {
        public enum ClientStatus
        {
            NONE,
            READY,
            FAILED,
            CONNECTING_TO_SERVICE,
            CONNECTING_TO_MOCK,
            INITIALIZING_SERVICES
        }

        /// <summary>
        /// Each constructor call overwrites this, so it always refers to the most recently built
        /// handler. The static metric and exception paths read client state only through it.
        /// </summary>
        public static ClientHandler instance { get; private set; }

        private readonly IRainierClient _rainierClient;

        public IRainierClient RainierClient => _rainierClient;

        public string accountID
        {
            get => _rainierClient.AccountID;
            set => _rainierClient.AccountID = value;
        }

        public string installID => _rainierClient.InstallID;

        public bool IsConnected => _rainierClient.IsConnected;

        public ClientStatus status => _rainierClient.Status;

        public IClient PlatformClient => _rainierClient.Client;
        /// <summary>
        /// Reads through Client without a null check, so the platform client must already exist
        /// when this is read.
        /// </summary>
        public StudioJwt PlatformToken => _rainierClient.Client.StudioAccessToken;


        public MockPlatformClient MockClient => _rainierClient.MockClient;
        internal OfflineClient OfflineClient => _rainierClient.OfflineClient;

        internal bool useMock => _rainierClient.UseMock;
        internal bool useOffline => _rainierClient.UseOffline;

        public IConfigLoader ConfigLoader => _rainierClient.ConfigLoader;

        public FeatureFlagService FeatureFlagService => _rainierClient.FeatureFlagService;

        public PermissionsService PermissionsService => _rainierClient.PermissionsService;

        internal ClientTimeProvider ClientTimeProvider => _rainierClient.ClientTimeProvider;

        /// <summary>
        /// Prefix that marks a stack trace as coming from ClientNetworking. OnException reports
        /// only traces that start with it.
        /// </summary>
        private const string Sourced_From_ClientNetworking_Dll = "ClientNetworking.";
        private const string Exception_Missing_Message = "unknown";

        public ClientHandler(IRainierClient rainierClient)
        {
            ClientHandler.instance = this;

            // A null client is rejected here, so the instance members can rely on _rainierClient
            // being set.
            this._rainierClient = rainierClient ?? throw new ArgumentNullException();
        }

        /// <summary>
        /// Sets up Platform Client
        /// </summary>
        /// <param name="useMock">True if client will use Mock instead of Platform. False otherwise.</param>
        /// <param name="installID">Installation ID</param>
        /// <param name="ptcsAccessToken">Access Token</param>
        /// <param name="loginCallback">Callback to trigger on successful login</param>
        /// <param name="rainierSDKLogCallback">Callback to trigger for SDK Log Output</param>
        /// <param name="clientMessageHandler">Handles client messages</param>
        /// <param name="stage">Platform stage to call into</param>
        /// <param name="region">Platform region to call into</param>
        /// <param name="localStorageDirectory">Directory used to load and save local assets for caching</param>
        /// <param name="inventoryConfig">Configuration options for retrieving inventory</param>
        /// <param name="idfv">Device ID available on iOS devices</param>
        /// <param name="locale">Device locale identifier</param>
        /// <param name="ppID">Publisher ID</param>
        /// <param name="appSku">App SKU</param>
        /// <param name="deviceID">Device ID</param>
        /// <param name="deviceType">Client Device Type</param>
        /// <param name="deviceOS">Client Device OS Type</param>
        /// <param name="clientSessionID">Device Session ID</param>
        /// <param name="matchMakerTimerSettings">Settings for controlling the offline ai matchmaking timer</param>
        /// <param name="onError">Callback for SDK errors</param>
        /// <param name="iLogger">Logger object to log to either console or file.</param>
        /// <param name="platformLogger">(Optional) Alternative platform client logger to use if desired.</param>
        public async Task<bool> Setup(bool useMock, string installID, string ptcsAccessToken, Action<bool, string> loginCallback,
            Action<NetworkStatus> networkStatusChange, Action<string> rainierSDKLogCallback,
            ClientMessageHandler clientMessageHandler, ClientSetupContext clientSetupContext, IStage stage, string region, string localStorageDirectory,
            InventoryConfig inventoryConfig,
            string idfv, string locale, int ppID, string appSku, string deviceID,
            string deviceType, string deviceOS, string clientSessionID, MatchMakerTimerSettings matchMakerTimerSettings, ILogger iLogger,
            IClientLogger platformLogger = null,
            Action<ErrorResponse> onError = null)
        {
            // Routes every Metrics.Increment call through IncrementMetric, which tags each metric
            // with network and client state. It is assigned before delegating, so increments
            // raised while setup runs are tagged too.
            Metrics.Increment = IncrementMetric;          
            
            return await _rainierClient.Setup(useMock, installID, ptcsAccessToken, loginCallback,
                networkStatusChange, rainierSDKLogCallback,
                clientMessageHandler, clientSetupContext, stage, region, localStorageDirectory,
                inventoryConfig,
                idfv, locale, ppID, appSku, deviceID, deviceType, deviceOS, clientSessionID, matchMakerTimerSettings, iLogger,
                platformLogger,
                onError);
        }

        public async Task RefreshAccessToken(string accessToken, Action<ErrorResponse> onError = null)
        {
            await _rainierClient.RefreshAccessToken(accessToken, onError);
        }

        /// <summary>
        /// Disconnects from websocket
        /// </summary>
        public void Disconnect()
        {
            _rainierClient?.Disconnect();
        }

        public async Task<bool> SwitchOffline(bool useOffline, MatchMakerTimerSettings matchMakerTimerSettings)
        {
            return await _rainierClient.SwitchOffline(useOffline, matchMakerTimerSettings);
        }

        public void StartOfflineMessageHandler(OfflineClient offlineClient, IReadOnlyDictionary<string, bool> featureFlags)
        {
            _rainierClient?.StartOfflineMessageHandler(offlineClient, featureFlags);
        }

        public void ClearOnPlayerMessage()
        {
            _rainierClient?.ClearOnPlayerMessage();
        }

        private static void IncrementMetric(string name, string info)
        {
            // With no handler or no platform client, the state reads as CLOSED and NONE, so the
            // metric is tagged as fully disconnected.
            var network = instance?.PlatformClient?.Status ?? NetworkStatus.CLOSED;
            var state   = instance?.status                 ?? ClientStatus.NONE;

            // Only deviations from the normal case are appended. Example: info "login" with
            // network CLOSED and status CONNECTING_TO_SERVICE becomes
            // "login;net:CLOSED,cs:CONNECTING_TO_SERVICE". With CONNECTED and READY it stays
            // "login".
            if (network != NetworkStatus.CONNECTED || state != ClientStatus.READY) // Missing Network and State info in standard case
            {
                if (network != NetworkStatus.CONNECTED && state != ClientStatus.READY)
                {
                    info = $"{info};net:{network},cs:{state}";
                }
                else if (network != NetworkStatus.CONNECTED)
                {
                    info = $"{info};net:{network}";
                }
                else
                {
                    info = $"{info};cs:{state}";
                }
            }

            // With no handler instance the metric is dropped silently.
            instance?._rainierClient?.IncrementMetric(name, info);
        }

        /// <summary>
        /// Log a message and stacktrace via the client metrics system as a <see cref="Metrics">metric increment</see>.
        /// This helps ensure the full exception stack is visible by associating it with client/network state information.
        /// </summary>
        /// <param name="message">Controlling exception message.</param>
        /// <param name="stacktrace">Full stacktrace of exception.</param>
        public static void OnException(string message, string stacktrace)
        {
            // Traces from other sources are ignored. A null trace gives null, which is not true,
            // so it is ignored as well.
            if (stacktrace?.StartsWith(Sourced_From_ClientNetworking_Dll) == true)
            {
                // Keeps the frame text before the argument list and also cuts the character just
                // before '('. Example: "ClientNetworking.Socket.Send (System.String m)" yields
                // "ClientNetworking.Socket.Send".
                var traceTag = stacktrace.Substring(0, stacktrace.IndexOf('(') - 1);
                // A null message is reported as "unknown", for example "unknown
                // @ClientNetworking.Socket.Send".
                message = (message ?? Exception_Missing_Message) + " @" + traceTag;
                IncrementMetric("net.exception", message);
            }
        }
    }
}
