/*
 * Provides an IClient whose every method returns at once without contacting any service. Each
 * Task-returning method is async with no awaits, so it runs synchronously and returns an already
 * completed task. Apart from GetServiceInfoAsync, none of them invokes its success or failure
 * callback. Get-only properties are never assigned and keep their type defaults, while settable
 * handler properties just store what they are given. No state is shared between methods and no
 * call order is required.
 */
using ClientNetworking;
using ClientNetworking.Models;
using ClientNetworking.Models.Inventory;
using ClientNetworking.Models.Account;
using ClientNetworking.Models.Profile;
using ClientNetworking.Models.Query;
using ClientNetworking.Models.Migration;
using ClientNetworking.Models.WebSocket;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Matchmaking;
using ClientNetworking.Models.Client;
using ClientNetworking.Models.Leaderboard;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using ClientNetworking.Models.Config;

namespace RainierClientSDK
{
    /// <summary>
    /// Every member exists to meet IClient; there is no declared constructor, so the implicit one
    /// leaves each property at its default except CurrentGameId.
    /// </summary>
    public class LocalClient : IClient
    {
        /// <summary>
        /// Produces no TokenResponse, so no token is stored and StudioAccessToken stays null
        /// afterwards.
        /// </summary>
        public async Task RegisterAsync(ResponseHandler<TokenResponse> success = null, ErrorHandler failure = null)
        {
        }
        
        /// <summary>
        /// authToken and authType are ignored; any values, null included, give the same completed
        /// task and no callback.
        /// </summary>
        public async Task AuthAsync(string authToken, string authType, ResponseHandler<TokenResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task RefreshAsync(ResponseHandler<TokenResponse> success = null, ErrorHandler failure = null)
        {
        }
        
        /// <summary>
        /// Behaves like AuthAsync: no login is recorded, so AccountId remains null.
        /// </summary>
        public async Task LoginAsync(string authToken, string authType, ResponseHandler<TokenResponse> success = null, ErrorHandler failure = null)
        {
        }
        
        /// <summary>
        /// The purchase list and idempotencyKey are not read; no purchase is made and neither
        /// callback fires.
        /// </summary>
        public async Task PurchaseCatalogAsync(List<PurchaseRequestDatum> purchaseRequestDetails, string idempotencyKey, ResponseHandler<PurchaseShopOfferingsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Byte-array game context overload; the array is not read, so a null or empty array
        /// behaves like any other.
        /// </summary>
        public async Task PurchaseCatalogAsync(List<PurchaseRequestDatum> purchaseRequestDetails, string idempotencyKey, byte[] gameContext, ResponseHandler<PurchaseShopOfferingsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Generic overload: T may be any type because gameContext is never serialized or
        /// inspected.
        /// </summary>
        public async Task PurchaseCatalogAsync<T>(List<PurchaseRequestDatum> purchaseRequestDetails, string idempotencyKey, T gameContext, ResponseHandler<PurchaseShopOfferingsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetPurchaseCountsAsync(BatchPurchaseCountsRequest request, ResponseHandler<BatchPurchaseCountsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetActiveShopOfferingsAsync(ResponseHandler<GetActiveShopOfferingsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// invoiceId is unused; no status lookup happens for any value.
        /// </summary>
        public async Task GetInvoiceStatusAsync(string invoiceId, ResponseHandler<GetInvoiceStatusResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetWalletAsync(ResponseHandler<GetWalletResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Coupon verification and redemption both complete silently, leaving any coupon unverified
        /// and unredeemed.
        /// </summary>
        public async Task VerifyCouponsAsync(VerifyCouponsRequest request, ResponseHandler<VerifyCouponsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task RedeemCouponsAsync(RedeemCouponsRequest request, ResponseHandler<RedeemCouponsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// ifNewerThanVersion is ignored and neither callback fires, so a caller gets no document
        /// whether or not its cached copy is current.
        /// </summary>
        public async Task GetConfigDocumentAsync(string docId, string ifNewerThanVersion, ResponseHandler<ConfigDocumentGetResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetConfigDocumentsAsync(IEnumerable<ConfigDocumentGetRequest> docRequests, ResponseHandler<ConfigDocumentGetMultipleResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task ListClientVersionsResponseAsync(ResponseHandler<ListClientVersionsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Neither connectionCallback nor failure is called, and IsConnected and Status keep their
        /// defaults afterwards.
        /// </summary>
        public async Task ConnectAsync(ConnectedHandler connectionCallback, ConnectionErrorHandler failure)
        {
        }

        /// <summary>
        /// Nothing is open, so disconnecting completes at once and may be called any number of
        /// times.
        /// </summary>
        public async Task DisconnectAsync()
        {
        }

        /// <summary>
        /// The region is discarded; CurrentRegion stays null whatever is passed.
        /// </summary>
        public void SetRegion(string region)
        {
        }

        /// <summary>
        /// Neither stores the region nor fires either optional handler.
        /// </summary>
        public async Task EnterRegionAsync(string region, ConnectedHandler connectionCallback = null, ConnectionErrorHandler failure = null)
        {
        }

        /// <summary>
        /// The ping message is dropped and OnPing is never raised in reply.
        /// </summary>
        public void SendPing(string message)
        {
        }

        /// <summary>
        /// consumer is never invoked, so it receives no events.
        /// </summary>
        public void DumpWebsocketEvents(Action<string> consumer)
        {
        }

        /// <summary>
        /// The _Debug_ offline and instability toggles change nothing because this class holds no
        /// connection to disturb.
        /// </summary>
        public void _Debug_BeginOffline()
        {
        }

        public void _Debug_EndOffline()
        {
        }

        /// <summary>
        /// The three loss rates default to 0 and are neither validated nor stored.
        /// </summary>
        public void _Debug_BeginInstability(float inboundLossRate = 0, float receiptSendLossRate = 0, float sendLossRate = 0)
        {
        }

        public void _Debug_EndInstability()
        {
        }

        /// <summary>
        /// The injected event type is ignored; no status change or handler call follows.
        /// </summary>
        public void _Debug_InjectNetworkEvent(InjectedNetworkEvent type)
        {
        }

        /// <summary>
        /// untilCompleted is neither called nor kept.
        /// </summary>
        public void _Debug_DelayNextReconnect(Action untilCompleted)
        {
        }

        public void InjectNetworkEvent(InjectedNetworkEvent type)
        {
        }

        public void DelayNextReconnect(Action untilCompleted)
        {
        }

        /// <summary>
        /// externalToken and profileKeys are unused; no friend list is fetched.
        /// </summary>
        public async Task GetAllFriendsAsync(string externalToken, List<string> profileKeys, ResponseHandler <GetAllFriendsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Both GetFriendOnlineStatus overloads return at once, and OnFriendOnlineStatus is never
        /// raised.
        /// </summary>
        public void GetFriendOnlineStatus(string friendPtcsGuid)
        {
        }

        public void GetFriendOnlineStatus(string friendPtcsGuid, string externalToken)
        {
        }

        /// <summary>
        /// Friend changes here and below (remove, accept, block, reject, send, unblock) all
        /// complete with no request made and no callback.
        /// </summary>
        public async Task RemoveFriendAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<RemoveFriendResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetAllFriendRequestsAsync(string externalToken, ResponseHandler<GetAllFriendRequestsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetAllFriendRequestsAsync(string externalToken, List<string> profileKeys, ResponseHandler<GetAllFriendRequestsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Synchronous counterpart of GetAllFriendsAsync that also does nothing;
        /// OnGetAllFriendsResponse is never raised.
        /// </summary>
        public void GetAllFriends(string externalToken, List<string> profileKeys)
        {
        }

        public async Task AcceptFriendRequestAsync(string externalToken, string ptcsAccountGuid, List<string> profileKeys, ResponseHandler<FriendOperationResponse> success = null,
            ErrorHandler failure = null)
        {
        }

        public async Task BlockFriendRequestAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<FriendOperationResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task RejectFriendRequestAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<FriendOperationResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task SendFriendRequestAsync(string externalToken, string ptcsAccountGuid, string ptcsScreenName, List<string> profileKeys, ResponseHandler <FriendOperationResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetAllBlockedAsync(string externalToken, ResponseHandler<GetAllBlockedResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task UnblockUserAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<UnblockUserResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// The ticket string is ignored, so no game is joined and OnJoinGame is not raised.
        /// </summary>
        public async Task JoinGameAsync(string ticket, ResponseHandler<JoinGameResponse> success = null, ErrorHandler failure = null)
        {
        }
        
        /// <summary>
        /// Request-object overload with the same outcome as the ticket overload.
        /// </summary>
        public async Task JoinGameAsync(JoinGameRequest request, ResponseHandler<JoinGameResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// The one method here that reports success: it calls success, when given, before
        /// returning, so awaiting it finishes after the callback has run.
        /// </summary>
        public async Task GetServiceInfoAsync(ResponseHandler<ServiceInfoResponse> success = null, ErrorHandler failure = null)
        {
            // The first callback argument is null and the response is a new ServiceInfoResponse
            // with no properties set; failure is never called.
            success?.Invoke(null, new ServiceInfoResponse { });
        }

        /// <summary>
        /// Game messages are discarded.
        /// </summary>
        public void SendGameMessage(GameMessage message)
        {
        }

        public async Task GetProgressionsAsync(GetProgressionsRequest request, ResponseHandler<GetProgressionsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetInventoryAsync(ResponseHandler<GetInventoryResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task ListCollectionsAsync(ResponseHandler<ListCollectionsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetCollectionDetailsAsync(ResponseHandler<CollectionDetailsResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// collectionIdsAndVersions is not read, so the versions in it are never compared.
        /// </summary>
        public async Task GetUpdatedCollectionDetailsAsync(Dictionary<string, long> collectionIdsAndVersions, ResponseHandler<CollectionDetailsResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetCollectionAsync(string collectionId, ResponseHandler<GetCollectionResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// Unlike its neighbours, success has no default value here and must be passed, yet it is
        /// never invoked.
        /// </summary>
        public async Task GetCollectionsAsync(IList<string> collectionIds, ResponseHandler<CollectionDetailsResponse> success, ErrorHandler failure = null)
        {
        }

        public async Task DeleteCollectionAsync(string collectionId, ResponseHandler<CollectionResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task CreateCollectionAsync(CreateCollectionRequest request, ResponseHandler<CollectionResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task UpdateCollectionAsync(UpdateCollectionRequest request, ResponseHandler<CollectionResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// transactionId defaults to 0 and context to null; neither is used, no matchmaking starts,
        /// and OnMatchmakingCancelled and OnJoinGame are never raised.
        /// </summary>
        public void SendBeginMatchmaking(long transactionId = 0, byte[] context = null)
        {
        }

        public void SendCancelMatchmaking(long transactionId = 0)
        {
        }

        /// <summary>
        /// Propose, accept and cancel direct-match messages are all dropped, and
        /// OnDirectMatchInvitation is never raised.
        /// </summary>
        public void SendProposeDirectMatch(ProposeDirectMatch message)
        {
        }

        public void SendAcceptDirectMatch(AcceptDirectMatch message)
        {
        }

        public void SendCancelDirectMatch(CancelDirectMatch message)
        {
        }

        public async Task GetTCGOMigrationStatusAsync(ResponseHandler<TCGOMigrationStatusResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// dryRun has no effect because no migration runs in either mode.
        /// </summary>
        public async Task StartTCGOMigrationAsync(bool dryRun, ResponseHandler<TCGOMigrationResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetProfileDataAsync(string key, ResponseHandler<ProfileDataGetResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetProfileDataAsync(List<string> keys, ResponseHandler<ProfileDataGetResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task GetAllProfileDataAsync(ResponseHandler<ProfileDataGetResponse> success = null, ErrorHandler failure = null)
        {
        }
        
        /// <summary>
        /// queryId and gameContext are ignored, and OnQueryMessage is not raised.
        /// </summary>
        public async Task QueryAsync(string queryId, byte[] gameContext, ResponseHandler<QueryResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// JSON-context overload; T is unconstrained and gameContext is never serialized.
        /// </summary>
        public async Task QueryAsyncWithJsonContext<T>(string queryId, T gameContext, ResponseHandler<QueryResponse> success = null, ErrorHandler failure = null)
        {
        }

        /// <summary>
        /// No user data is kept, so GetUserDataAsync cannot return an item saved earlier through
        /// SaveUserDataAsync or OverWriteUserData.
        /// </summary>
        public async Task GetUserDataAsync(string key, ResponseHandler<DataStoreItem> success = null, ErrorHandler failure = null)
        {
        }
        public async Task SaveUserDataAsync(DataStoreItem item, ResponseHandler<DataStoreItem> success = null, ErrorHandler failure = null)
        {
        }
        public async Task OverWriteUserData(DataStoreItem item, ResponseHandler<DataStoreItem> success = null, ErrorHandler failure = null)
        {
        }
        
        
        public async Task GetCardDexDataAsync(ResponseHandler<CardDexResponse> success = null, ErrorHandler failure = null)
        {
        }

        public async Task SetCardDexViewedAsync(CardDexViewedRequest request, ResponseHandler<CardDexViewedResponse> success = null, ErrorHandler failure = null)
        {
        }
        
        /// <summary>
        /// Leaderboard reads return no entries and fire no callbacks.
        /// </summary>
        public async Task ReadScoresAsync(ReadScores request, ResponseHandler<LeaderboardEntries> success = null,
            ErrorHandler failure = null)
        {
        }
        public async Task ReadPlayerScoresAsync(ReadScoresForPlayers request, ResponseHandler<LeaderboardEntries> success = null,
            ErrorHandler failure = null)
        {
        }
        public async Task ReadScoresByRangeAsync(ReadScoresByRange request, ResponseHandler<LeaderboardEntries> success = null,
            ErrorHandler failure = null)
        {
        }
        /// <summary>
        /// Takes the same range request as ReadScoresByRangeAsync, but its callback expects a
        /// single LeaderboardEntry; that callback is never called.
        /// </summary>
        public async Task ReadArchivedScoreAsync(ReadScoresByRange request, ResponseHandler<LeaderboardEntry> success = null,
            ErrorHandler failure = null)
        {
        }

        public void IncrementMetric(string name, string info)
        {
        }

        /// <summary>
        /// IncrementMetric records nothing, so there is nothing to emit and the task completes at
        /// once.
        /// </summary>
        public async Task EmitMetrics()
        {
        }

        /// <summary>
        /// This and each handler setter below store the delegate, but nothing in this class ever
        /// invokes one.
        /// </summary>
        public MessageHandler<ConfigDocNotification> OnConfigDocNotification { get; set; }

        /// <summary>
        /// AccountId, App, ClientId and ClientVersion have no setter or initializer and are always
        /// null.
        /// </summary>
        public string AccountId { get; }

        public string App { get; }

        /// <summary>
        /// Always null, since no auth or login call assigns a token.
        /// </summary>
        public StudioJwt StudioAccessToken { get; }

        public string CurrentRegion { get; }

        /// <summary>
        /// DeviceInfo returns whatever was last assigned, and null until then.
        /// </summary>
        public DeviceInfo DeviceInfo { get; set; }

        /// <summary>
        /// SessionFields is never created, so it is null, and enumerating it throws
        /// NullReferenceException.
        /// </summary>
        public Dictionary<string, string> SessionFields { get; }

        /// <summary>
        /// Always false, whatever ConnectAsync or EnterRegionAsync is called with.
        /// </summary>
        public bool IsConnected { get; }

        public string ClientId { get; }

        public string ClientVersion { get; }

        public IClientLogger Logger { get; }
        
        /// <summary>
        /// Status holds default(NetworkStatus) for good, and OnNetworkStatusChange is never raised
        /// to report a change.
        /// </summary>
        public NetworkStatus Status { get; }

        public DisconnectRationale ClosedReason { get; }

        public MessageHandler<ErrorMessage> OnErrorMessage { get; set; }

        public NetworkStatusChangeHandler OnNetworkStatusChange { get; set; }

        public DisconnectRationaleHandler OnDisconnect { get; set; }

        public MessageHandler<GlobalMessage> OnGlobalMessage { get; set; }

        public MessageHandler<PingPayload> OnPing { get; set; }

        public MessageHandler<SessionUpdatePayload> OnSessionUpdate { get; set; }

        /// <summary>
        /// Always TimeSpan.Zero, so no time offset applies; OnTimeOffsetChange is never raised.
        /// </summary>
        public TimeSpan TimeTravelOffset { get; }
        public string ServiceGroup { get; }

        /// <summary>
        /// serverTimeAvailable is stored but never invoked, since no server time ever arrives.
        /// </summary>
        public ServerTimeAvailable serverTimeAvailable { get; set; }

        /// <summary>
        /// Always null because no server time is ever received.
        /// </summary>
        public DateTime? CurrentServerTime { get; }

        public string PlatformSessionId { get; }

        /// <summary>
        /// The discipline, role, screen-name and time-offset claim handlers are only stored.
        /// </summary>
        public ClaimChangeHandler<SessionFlag> OnDisciplineAdded { get; set; }

        public ClaimChangeHandler<SessionFlag> OnDisciplineRemoved { get; set; }

        public ClaimChangeHandler<SessionFlag> OnRoleAdded { get; set; }

        public ClaimChangeHandler<SessionFlag> OnRoleRemoved { get; set; }

        public ClaimChangeHandler<string> OnScreenNameChange { get; set; }

        public ClaimChangeHandler<TimeSpan> OnTimeOffsetChange { get; set; }

        public MessageHandler<FriendRequestReceivedNotification> OnFriendRequestReceived { get; set; }

        public MessageHandler<FriendRequestAcceptedNotification> OnFriendRequestAccepted { get; set; }

        public MessageHandler<FriendRequestRejectedNotification> OnFriendRequestRejected { get; set; }

        public MessageHandler<GetAllFriendsResponse> OnGetAllFriendsResponse { get; set; }

        public MessageHandler<FriendRemovedNotification> OnFriendRemoved { get; set; }

        public MessageHandler<FriendOnlineStatusNotification> OnFriendOnlineStatus { get; set; }

        public MessageHandler<PlayerMessage> OnPlayerMessage { get; set; }

        public MessageHandler<MatchmakingCancelled> OnMatchmakingCancelled { get; set; }

        public MessageHandler<MatchmakingDenied> OnMatchmakingDenied { get; set; }

        public MessageHandler<ClientNetworking.Models.Matchmaking.JoinGame> OnJoinGame { get; set; }

        public MessageHandler<DirectMatchInvitation> OnDirectMatchInvitation { get; set; }

        public MessageHandler<SignedMatchContext> OnSignedMatchContext { get; set; }

        public MessageHandler<CancellationToken> OnCancellationToken { get; set; }

        public MessageHandler<QueryMessage> OnQueryMessage { get; set; }

        /// <summary>
        /// The only property with an initializer: CurrentGameId starts as a provider built from a
        /// function that returns "local", and its setter can replace it.
        /// </summary>
        public GameIdProvider CurrentGameId { get; set; } = new(() => "local");
        
        /// <summary>
        /// Dispose releases nothing and can be called repeatedly with no effect.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
