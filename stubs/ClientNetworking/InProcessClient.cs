// Stand-in for the platform client library (ClientNetworking): the client ClientBuilder.Build returns; it answers every call from InProcessPlatform.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using ClientNetworking.Models;
using ClientNetworking.Models.Account;
using ClientNetworking.Models.Client;
using ClientNetworking.Models.Commerce;
using ClientNetworking.Models.Commerce.Coupon;
using ClientNetworking.Models.Config;
using ClientNetworking.Models.Friend;
using ClientNetworking.Models.GameServer;
using ClientNetworking.Models.Inventory;
using ClientNetworking.Models.Leaderboard;
using ClientNetworking.Models.Matchmaking;
using ClientNetworking.Models.Profile;
using ClientNetworking.Models.Query;
using ClientNetworking.Models.WebSocket;
using Newtonsoft.Json;

namespace ClientNetworking
{
    internal sealed class InProcessClient : IClient
    {
        private readonly string installId;

        internal InProcessClient(string installId)
        {
            this.installId = installId;
            ClientId = Guid.NewGuid().ToString();
        }

        public string AccountId { get; private set; }
        public StudioJwt StudioAccessToken { get; private set; }
        public bool IsConnected => Status == NetworkStatus.Connected;
        public string ClientId { get; }
        public NetworkStatus Status { get; private set; } = NetworkStatus.Disconnected;
        public TimeSpan TimeTravelOffset => InProcessPlatform.TimeTravelOffset;
        // the platform runs on this machine's clock
        public DateTime? CurrentServerTime => IsConnected ? DateTime.UtcNow : (DateTime?)null;
        public string PlatformSessionId { get; private set; }
        public GameIdProvider CurrentGameId { get; set; }
        public ServerTimeAvailable serverTimeAvailable { get; set; }

        public NetworkStatusChangeHandler OnNetworkStatusChange { get; set; }
        public MessageHandler<GlobalMessage> OnGlobalMessage { get; set; }
        public MessageHandler<ErrorMessage> OnErrorMessage { get; set; }
        public MessageHandler<FriendRequestReceivedNotification> OnFriendRequestReceived { get; set; }
        public MessageHandler<FriendRequestAcceptedNotification> OnFriendRequestAccepted { get; set; }
        public MessageHandler<FriendRequestRejectedNotification> OnFriendRequestRejected { get; set; }
        public MessageHandler<GetAllFriendsResponse> OnGetAllFriendsResponse { get; set; }
        public MessageHandler<FriendRemovedNotification> OnFriendRemoved { get; set; }
        public MessageHandler<FriendOnlineStatusNotification> OnFriendOnlineStatus { get; set; }
        public MessageHandler<PlayerMessage> OnPlayerMessage { get; set; }
        public MessageHandler<MatchmakingCancelled> OnMatchmakingCancelled { get; set; }
        public MessageHandler<MatchmakingDenied> OnMatchmakingDenied { get; set; }
        public MessageHandler<JoinGame> OnJoinGame { get; set; }
        public MessageHandler<DirectMatchInvitation> OnDirectMatchInvitation { get; set; }
        public MessageHandler<SignedMatchContext> OnSignedMatchContext { get; set; }
        public MessageHandler<CancellationToken> OnCancellationToken { get; set; }

        // Account and session

        public Task RegisterAsync(ResponseHandler<TokenResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(SignIn, responseHandler, errorHandler);

        public Task AuthAsync(string authToken, string authType, ResponseHandler<TokenResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(SignIn, responseHandler, errorHandler);

        // The sign-in stand-in accepts every install and token: the install's account is created on first use.
        private TokenResponse SignIn()
        {
            AccountId = InProcessPlatform.RegisterAccount(installId);
            StudioAccessToken = new StudioJwt();
            return new TokenResponse();
        }

        public async Task ConnectAsync(ConnectedHandler connectionCallback, ConnectionErrorHandler failure)
        {
            await Task.Yield();
            try
            {
                InProcessPlatform.Connect(this);
            }
            catch (PlatformException e)
            {
                failure?.Invoke(this, e.Message);
                return;
            }
            PlatformSessionId = Guid.NewGuid().ToString();
            SetStatus(NetworkStatus.Connected);
            serverTimeAvailable?.Invoke();
            connectionCallback?.Invoke(this);
        }

        public async Task DisconnectAsync()
        {
            await Task.Yield();
            InProcessPlatform.Disconnect(this);
            SetStatus(NetworkStatus.Disconnected);
        }

        private void SetStatus(NetworkStatus status)
        {
            Status = status;
            OnNetworkStatusChange?.Invoke(status);
        }

        public void IncrementMetric(string name, string info) => InProcessPlatform.RecordMetric(name, info);

        public Task GetServiceInfoAsync(ResponseHandler<ServiceInfoResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => new ServiceInfoResponse { timeTravelOffset = (int)InProcessPlatform.TimeTravelOffset.TotalSeconds }, responseHandler, errorHandler);

        // Config, profile, user data and queries

        public Task GetConfigDocumentAsync(string docId, string ifNewerThanVersion, ResponseHandler<ConfigDocumentGetResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetConfigDocument(docId, ifNewerThanVersion), responseHandler, errorHandler);

        public Task GetConfigDocumentsAsync(IEnumerable<ConfigDocumentGetRequest> docRequests, ResponseHandler<ConfigDocumentGetMultipleResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetConfigDocuments(docRequests), responseHandler, errorHandler);

        public Task GetProfileDataAsync(string key, ResponseHandler<ProfileDataGetResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetProfileData(AccountId, new List<string> { key }), responseHandler, errorHandler);

        public Task GetProfileDataAsync(List<string> keys, ResponseHandler<ProfileDataGetResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetProfileData(AccountId, keys), responseHandler, errorHandler);

        public Task GetUserDataAsync(string key, ResponseHandler<DataStoreItem> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetUserData(AccountId, key), responseHandler, errorHandler);

        public Task OverWriteUserData(DataStoreItem item, ResponseHandler<DataStoreItem> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.OverwriteUserData(AccountId, item), responseHandler, errorHandler);

        public Task QueryAsyncWithJsonContext<T>(string queryId, T gameContext, ResponseHandler<QueryResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.Query(AccountId, queryId, JsonConvert.SerializeObject(gameContext)), responseHandler, errorHandler);

        // Commerce

        public Task GetWalletAsync(ResponseHandler<GetWalletResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetWallet(AccountId), responseHandler, errorHandler);

        public Task GetActiveShopOfferingsAsync(ResponseHandler<GetActiveShopOfferingsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetActiveShopOfferings(AccountId), responseHandler, errorHandler);

        // The game context goes to the game's purchase hook, which the in-process platform does not run.
        public Task PurchaseCatalogAsync<T>(List<PurchaseRequestDatum> purchaseRequestDetails, string idempotencyKey, T gameContext, ResponseHandler<PurchaseShopOfferingsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.Purchase(AccountId, purchaseRequestDetails, idempotencyKey), responseHandler, errorHandler);

        public Task GetPurchaseCountsAsync(BatchPurchaseCountsRequest request, ResponseHandler<BatchPurchaseCountsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetPurchaseCounts(AccountId, request), responseHandler, errorHandler);

        public Task GetInvoiceStatusAsync(string invoiceId, ResponseHandler<GetInvoiceStatusResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetInvoiceStatus(AccountId, invoiceId), responseHandler, errorHandler);

        public Task VerifyCouponsAsync(VerifyCouponsRequest request, ResponseHandler<VerifyCouponsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.VerifyCoupons(AccountId, request), responseHandler, errorHandler);

        public Task RedeemCouponsAsync(RedeemCouponsRequest request, ResponseHandler<RedeemCouponsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.RedeemCoupons(AccountId, request), responseHandler, errorHandler);

        // Inventory

        public Task GetInventoryAsync(ResponseHandler<GetInventoryResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetInventory(AccountId), responseHandler, errorHandler);

        public Task ListCollectionsAsync(ResponseHandler<ListCollectionsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.ListCollections(AccountId), responseHandler, errorHandler);

        public Task GetCollectionDetailsAsync(ResponseHandler<CollectionDetailsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetCollections(AccountId, c => true), responseHandler, errorHandler);

        // Collections the caller does not know, or knows at another version.
        public Task GetUpdatedCollectionDetailsAsync(Dictionary<string, long> collectionIdsAndVersions, ResponseHandler<CollectionDetailsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetCollections(AccountId, c => !collectionIdsAndVersions.TryGetValue(c.collectionId, out long version) || version != c.version), responseHandler, errorHandler);

        public Task GetCollectionsAsync(IList<string> collectionIds, ResponseHandler<CollectionDetailsResponse> responseHandler, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetCollections(AccountId, c => collectionIds.Contains(c.collectionId)), responseHandler, errorHandler);

        public Task GetCollectionAsync(string collectionId, ResponseHandler<GetCollectionResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetCollection(AccountId, collectionId), responseHandler, errorHandler);

        public Task CreateCollectionAsync(CreateCollectionRequest request, ResponseHandler<CollectionResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.CreateCollection(AccountId, request), responseHandler, errorHandler);

        public Task UpdateCollectionAsync(UpdateCollectionRequest request, ResponseHandler<CollectionResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.UpdateCollection(AccountId, request), responseHandler, errorHandler);

        public Task DeleteCollectionAsync(string collectionId, ResponseHandler<CollectionResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.DeleteCollection(AccountId, collectionId), responseHandler, errorHandler);

        public Task GetCardDexDataAsync(ResponseHandler<CardDexResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetCardDex(AccountId), responseHandler, errorHandler);

        public Task SetCardDexViewedAsync(CardDexViewedRequest request, ResponseHandler<CardDexViewedResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.SetCardDexViewed(AccountId, request), responseHandler, errorHandler);

        // Friends (the external sign-in token is not checked by the stand-in)

        public Task SendFriendRequestAsync(string externalToken, string ptcsAccountGuid, string ptcsScreenName, List<string> profileKeys, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.SendFriendRequest(AccountId, ptcsAccountGuid), responseHandler, errorHandler);

        public Task AcceptFriendRequestAsync(string externalToken, string ptcsAccountGuid, List<string> profileKeys, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.AnswerFriendRequest(AccountId, ptcsAccountGuid, true), responseHandler, errorHandler);

        public Task RejectFriendRequestAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.AnswerFriendRequest(AccountId, ptcsAccountGuid, false), responseHandler, errorHandler);

        public Task BlockFriendRequestAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.BlockFriendRequest(AccountId, ptcsAccountGuid), responseHandler, errorHandler);

        public Task UnblockUserAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<UnblockUserResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.Unblock(AccountId, ptcsAccountGuid), responseHandler, errorHandler);

        public Task RemoveFriendAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<RemoveFriendResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.RemoveFriend(AccountId, ptcsAccountGuid), responseHandler, errorHandler);

        public Task GetAllFriendRequestsAsync(string externalToken, List<string> profileKeys, ResponseHandler<GetAllFriendRequestsResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetFriendRequests(AccountId, profileKeys), responseHandler, errorHandler);

        public Task GetAllBlockedAsync(string externalToken, ResponseHandler<GetAllBlockedResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.GetBlocked(AccountId), responseHandler, errorHandler);

        public void GetAllFriends(string externalToken, List<string> profileKeys) =>
            Send(() => InProcessPlatform.SendFriends(this, profileKeys));

        public void GetFriendOnlineStatus(string friendPtcsGuid, string externalToken) =>
            Send(() => InProcessPlatform.SendOnlineStatus(this, friendPtcsGuid));

        // Leaderboards

        public Task ReadScoresAsync(ReadScores request, ResponseHandler<LeaderboardEntries> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.ReadScores(AccountId, request), responseHandler, errorHandler);

        public Task ReadPlayerScoresAsync(ReadScoresForPlayers request, ResponseHandler<LeaderboardEntries> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.ReadPlayerScores(AccountId, request), responseHandler, errorHandler);

        public Task ReadScoresByRangeAsync(ReadScoresByRange request, ResponseHandler<LeaderboardEntries> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.ReadScoresByRange(AccountId, request), responseHandler, errorHandler);

        // Matchmaking and games

        public void SendBeginMatchmaking(long transactionId = 0, byte[] context = null) =>
            Send(() => InProcessPlatform.BeginMatchmaking(this, transactionId));

        public void SendCancelMatchmaking(long transactionId = 0) =>
            Send(() => InProcessPlatform.CancelMatchmaking(this, transactionId));

        public void SendProposeDirectMatch(ProposeDirectMatch message) =>
            Send(() => InProcessPlatform.ProposeDirectMatch(this, message));

        public void SendAcceptDirectMatch(AcceptDirectMatch message) =>
            Send(() => InProcessPlatform.AcceptDirectMatch(this, message));

        public void SendCancelDirectMatch(CancelDirectMatch message) =>
            Send(() => InProcessPlatform.CancelDirectMatch(this, message));

        public Task JoinGameAsync(JoinGameRequest request, ResponseHandler<JoinGameResponse> responseHandler = null, ErrorHandler errorHandler = null) =>
            Call(() => InProcessPlatform.JoinGame(AccountId, request), responseHandler, errorHandler);

        public void SendGameMessage(GameMessage message) =>
            Send(() => InProcessPlatform.RelayGameMessage(this, message));

        // A request answers through its handlers once the caller has yielded; a failure carries the HTTP status and its code.
        private async Task Call<T>(Func<T> request, ResponseHandler<T> responseHandler, ErrorHandler errorHandler)
        {
            await Task.Yield();
            T response;
            try
            {
                response = request();
            }
            catch (PlatformException e)
            {
                errorHandler?.Invoke(this, new HttpResponseMessage(e.Status), new ErrorResponse((int)e.Status, e.Message));
                return;
            }
            responseHandler?.Invoke(this, response);
        }

        // A message sent over the connection has no reply of its own: a failure comes back as an ErrorMessage.
        private void Send(Action message)
        {
            try
            {
                message();
            }
            catch (PlatformException e)
            {
                var error = new ErrorMessage { errorCode = (int)e.Status, message = e.Message };
                Task.Run(() => OnErrorMessage?.Invoke(this, error));
            }
        }
    }
}
