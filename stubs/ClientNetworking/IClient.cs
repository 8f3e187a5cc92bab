// Stand-in for the platform client library (ClientNetworking): the client interface, as far as the SDK calls it.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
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

namespace ClientNetworking
{
    public interface IClient
    {
        string AccountId { get; }
        StudioJwt StudioAccessToken { get; }
        bool IsConnected { get; }
        string ClientId { get; }
        NetworkStatus Status { get; }
        TimeSpan TimeTravelOffset { get; }
        DateTime? CurrentServerTime { get; }
        string PlatformSessionId { get; }
        GameIdProvider CurrentGameId { get; set; }
        ServerTimeAvailable serverTimeAvailable { get; set; }

        NetworkStatusChangeHandler OnNetworkStatusChange { get; set; }
        MessageHandler<GlobalMessage> OnGlobalMessage { get; set; }
        MessageHandler<ErrorMessage> OnErrorMessage { get; set; }
        MessageHandler<FriendRequestReceivedNotification> OnFriendRequestReceived { get; set; }
        MessageHandler<FriendRequestAcceptedNotification> OnFriendRequestAccepted { get; set; }
        MessageHandler<FriendRequestRejectedNotification> OnFriendRequestRejected { get; set; }
        MessageHandler<GetAllFriendsResponse> OnGetAllFriendsResponse { get; set; }
        MessageHandler<FriendRemovedNotification> OnFriendRemoved { get; set; }
        MessageHandler<FriendOnlineStatusNotification> OnFriendOnlineStatus { get; set; }
        MessageHandler<PlayerMessage> OnPlayerMessage { get; set; }
        MessageHandler<MatchmakingCancelled> OnMatchmakingCancelled { get; set; }
        MessageHandler<MatchmakingDenied> OnMatchmakingDenied { get; set; }
        MessageHandler<JoinGame> OnJoinGame { get; set; }
        MessageHandler<DirectMatchInvitation> OnDirectMatchInvitation { get; set; }
        MessageHandler<SignedMatchContext> OnSignedMatchContext { get; set; }
        MessageHandler<CancellationToken> OnCancellationToken { get; set; }

        Task RegisterAsync(ResponseHandler<TokenResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task AuthAsync(string authToken, string authType, ResponseHandler<TokenResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task ConnectAsync(ConnectedHandler connectionCallback, ConnectionErrorHandler failure);
        Task DisconnectAsync();
        void IncrementMetric(string name, string info);
        Task GetServiceInfoAsync(ResponseHandler<ServiceInfoResponse> responseHandler = null, ErrorHandler errorHandler = null);

        Task GetConfigDocumentAsync(string docId, string ifNewerThanVersion, ResponseHandler<ConfigDocumentGetResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetConfigDocumentsAsync(IEnumerable<ConfigDocumentGetRequest> docRequests, ResponseHandler<ConfigDocumentGetMultipleResponse> responseHandler = null, ErrorHandler errorHandler = null);

        Task GetProfileDataAsync(string key, ResponseHandler<ProfileDataGetResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetProfileDataAsync(List<string> keys, ResponseHandler<ProfileDataGetResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetUserDataAsync(string key, ResponseHandler<DataStoreItem> responseHandler = null, ErrorHandler errorHandler = null);
        Task OverWriteUserData(DataStoreItem item, ResponseHandler<DataStoreItem> responseHandler = null, ErrorHandler errorHandler = null);
        Task QueryAsyncWithJsonContext<T>(string queryId, T gameContext, ResponseHandler<QueryResponse> responseHandler = null, ErrorHandler errorHandler = null);

        Task GetWalletAsync(ResponseHandler<GetWalletResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetActiveShopOfferingsAsync(ResponseHandler<GetActiveShopOfferingsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task PurchaseCatalogAsync<T>(List<PurchaseRequestDatum> purchaseRequestDetails, string idempotencyKey, T gameContext, ResponseHandler<PurchaseShopOfferingsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetPurchaseCountsAsync(BatchPurchaseCountsRequest request, ResponseHandler<BatchPurchaseCountsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetInvoiceStatusAsync(string invoiceId, ResponseHandler<GetInvoiceStatusResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task VerifyCouponsAsync(VerifyCouponsRequest request, ResponseHandler<VerifyCouponsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task RedeemCouponsAsync(RedeemCouponsRequest request, ResponseHandler<RedeemCouponsResponse> responseHandler = null, ErrorHandler errorHandler = null);

        Task GetInventoryAsync(ResponseHandler<GetInventoryResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task ListCollectionsAsync(ResponseHandler<ListCollectionsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetCollectionDetailsAsync(ResponseHandler<CollectionDetailsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetUpdatedCollectionDetailsAsync(Dictionary<string, long> collectionIdsAndVersions, ResponseHandler<CollectionDetailsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetCollectionAsync(string collectionId, ResponseHandler<GetCollectionResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetCollectionsAsync(IList<string> collectionIds, ResponseHandler<CollectionDetailsResponse> responseHandler, ErrorHandler errorHandler = null);
        Task CreateCollectionAsync(CreateCollectionRequest request, ResponseHandler<CollectionResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task UpdateCollectionAsync(UpdateCollectionRequest request, ResponseHandler<CollectionResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task DeleteCollectionAsync(string collectionId, ResponseHandler<CollectionResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetCardDexDataAsync(ResponseHandler<CardDexResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task SetCardDexViewedAsync(CardDexViewedRequest request, ResponseHandler<CardDexViewedResponse> responseHandler = null, ErrorHandler errorHandler = null);

        Task SendFriendRequestAsync(string externalToken, string ptcsAccountGuid, string ptcsScreenName, List<string> profileKeys, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task AcceptFriendRequestAsync(string externalToken, string ptcsAccountGuid, List<string> profileKeys, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task RejectFriendRequestAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task BlockFriendRequestAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<FriendOperationResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task UnblockUserAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<UnblockUserResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task RemoveFriendAsync(string externalToken, string ptcsAccountGuid, ResponseHandler<RemoveFriendResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetAllFriendRequestsAsync(string externalToken, List<string> profileKeys, ResponseHandler<GetAllFriendRequestsResponse> responseHandler = null, ErrorHandler errorHandler = null);
        Task GetAllBlockedAsync(string externalToken, ResponseHandler<GetAllBlockedResponse> responseHandler = null, ErrorHandler errorHandler = null);
        void GetAllFriends(string externalToken, List<string> profileKeys);
        void GetFriendOnlineStatus(string friendPtcsGuid, string externalToken);

        Task ReadScoresAsync(ReadScores request, ResponseHandler<LeaderboardEntries> responseHandler = null, ErrorHandler errorHandler = null);
        Task ReadPlayerScoresAsync(ReadScoresForPlayers request, ResponseHandler<LeaderboardEntries> responseHandler = null, ErrorHandler errorHandler = null);
        Task ReadScoresByRangeAsync(ReadScoresByRange request, ResponseHandler<LeaderboardEntries> responseHandler = null, ErrorHandler errorHandler = null);

        void SendBeginMatchmaking(long transactionId = 0, byte[] context = null);
        void SendCancelMatchmaking(long transactionId = 0);
        void SendProposeDirectMatch(ProposeDirectMatch message);
        void SendAcceptDirectMatch(AcceptDirectMatch message);
        void SendCancelDirectMatch(CancelDirectMatch message);
        Task JoinGameAsync(JoinGameRequest request, ResponseHandler<JoinGameResponse> responseHandler = null, ErrorHandler errorHandler = null);
        void SendGameMessage(GameMessage message);
    }
}
