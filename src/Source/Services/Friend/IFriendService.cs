using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using ClientNetworking.Models.Friend;
using SharedLogicUtils.DataTypes;

namespace RainierClientSDK.source.Friend {
    /// <summary>
    /// Notification events use EventHandler, so handlers receive the sender and a notification;
    /// FriendsCacheUpdated is a plain Action with no payload. SendFriendRequestAsync returns an
    /// HttpStatusCode, while the other request calls return bool. GetAllRequestsAsync has two
    /// overloads, one of which adds profile keys.
    /// </summary>
    public interface IFriendService {
        /// <summary>
        /// Do not modify. Fired when friend online status changes. Send RequestIsFriendOnlineOverWebsocket
        /// to request status changes for at least one friend. The friend data field contains
        /// the online status for the friends whose status was requested.
        /// </summary>
        event EventHandler<FriendOnlineStatusNotification> FriendOnlineStatusChanged;
        /// <summary>
        /// Do not modify. Fired when a friend request is received.
        /// </summary>
        event EventHandler<FriendRequestReceivedNotification> FriendRequestReceived;
        /// <summary>
        /// Do not modify. Fired when friend request is accpeted.
        /// </summary>
        event EventHandler<FriendRequestAcceptedNotification> FriendRequestAccepted;
        /// <summary>
        /// Do not modify. Fired when friend request is rejected.
        /// </summary>
        event EventHandler<FriendRequestRejectedNotification> FriendRequestRejected;
        
        /// <summary>
        /// Do not modify. Fired when there is a websocket update that affects friends. This update
        /// can include a request update, a friends updated or new friend added or removed.
        /// </summary>
        event Action FriendsCacheUpdated;
        
        /// <summary>
        ///  Gets fetched when the player account is initialized
        /// </summary>
        IReadOnlyDictionary<string, FriendInfo> blockedFriends { get; }
        /// <summary>
        /// Read-only views keyed by string, so callers cannot edit them through this interface.
        /// </summary>
        IReadOnlyDictionary<string, FriendInfo> friends { get; }
        /// <summary>
        /// Has the same shape as friends and blockedFriends.
        /// </summary>
        IReadOnlyDictionary<string, FriendInfo> requests { get; }

        /// <summary>
        /// Setup and TearDown take no arguments and return nothing, so they give the caller no
        /// result.
        /// </summary>
        void Setup();
        void TearDown();

        /// <summary>
        /// Send a Block request to the server.
        /// </summary>
        /// <param name="onError">Called if something goes wrong</param>
        Task<bool> BlockFriendRequestAsync(string accountId, Action<ErrorResponse> onError);
        /// <summary>
        /// Send an Unblock request to the server.
        /// </summary>
        /// <param name="onError">Called if something goes wrong</param>
        Task<bool> UnblockUserAsync(string accountId, Action<ErrorResponse> onError);
        /// <summary>
        /// Send a Get Blocked request to the server.
        /// </summary>
        /// <param name="onError">Called if something goes wrong</param>
        Task<IReadOnlyDictionary<string, FriendInfo>> GetBlockedAsync(Action<ErrorResponse> onError);
        
        /// <summary>
        ///     Send a Get All of Request Async request to server.
        /// </summary>
        /// <param name="onError">Called if something goes wrong</param>
        Task<IReadOnlyDictionary<string, FriendInfo>> GetAllRequestsAsync(Action<ErrorResponse> onError);
        /// <summary>
        ///     Send a Get All of Request Async request with Profile Keys to server.
        /// </summary>
        /// <param name="profileKeys">List of keys to Profile data to include in retrieval</param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<IReadOnlyDictionary<string, FriendInfo>> GetAllRequestsAsync(List<string> profileKeys, Action<ErrorResponse> onError);
        /// <summary>
        ///     Send a Friend Request request to the server.
        /// </summary>
        /// <param name="accountId">Account Id of the player to send friend request to</param>
        /// <param name="screenName">Screen name of the player of friend request</param>
        /// <param name="profileKeys">List of keys to Profile data to include in retrieval </param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<HttpStatusCode> SendFriendRequestAsync(string accountId, string screenName, List<string> profileKeys, Action<ErrorResponse> onError);
        /// <summary>
        ///     Send a Reject Friend Request request to the server
        /// </summary>
        /// <param name="accountId">Account Id of the player who rejected</param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<bool> RejectFriendRequestAsync(string accountId, Action<ErrorResponse> onError); 
        /// <summary>
        ///     Send a Accept Friend Request request to the server
        /// </summary>
        /// <param name="accountId">Account Id of the player who accepted</param>
        /// <param name="profileKeys">List of keys to Profile Keys to retrieve</param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<bool> AcceptFriendRequestAsync(string accountId, List<string> profileKeys, Action<ErrorResponse> onError);
        
        /// <summary>
        /// Sends a request to check if a friend is online
        /// </summary>
        /// <param name="friendPtcsId">PlayerToCloudSession Id of friend</param>
        void RequestIsFriendOnlineOverWebsocket(string friendPtcsId);
        /// <summary>
        /// Sends a request to get all friends/requests/blocked associated with the websocket's player
        /// </summary>
        /// <param name="profileKeys">List of keys to Profile data to include in retrieval</param>
        void RequestGetAllFriendsOverWebsocket(List<string> profileKeys);

        /// <summary>
        /// Send a Remove Friend request to the server
        /// </summary>
        /// <param name="accountId">Account Id of the player to remove usable in Get All of Request Async</param>
        /// <param name="onError">Called if something goes wrong</param>
        Task<bool> RemoveFriendAsync(string accountId, Action<ErrorResponse> onError);

        /// <summary>
        /// The token is set apart from Setup, as a plain string.
        /// </summary>
        void SetAuthToken(string token);
        /// <summary>
        /// Synchronous bool lookup, keyed by the same friendPtcsId that
        /// RequestIsFriendOnlineOverWebsocket takes.
        /// </summary>
        bool GetFriendOnlineStatus(string friendPtcsId);
    }
}
